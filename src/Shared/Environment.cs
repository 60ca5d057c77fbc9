namespace Anonymizer.Shared
{
    public enum DcpEnv
    {
        Production,
        Development
    }

    public static class Environment
    {
        // the environment the clients talk to, Production unless a caller sets another.
        public static DcpEnv DcpEnvironment { get; set; } = DcpEnv.Production;

        // Development is the service on this machine; the production host is a placeholder.
        public static string DcpWebHostUrl
        {
            get { return DcpEnvironment == DcpEnv.Development ? "http://localhost:5080" : "https://dcp.example.com"; }
        }

        public static string AnonymizerServiceUrl
        {
            get { return DcpWebHostUrl + "/anonymizer"; }
        }
    }
}
