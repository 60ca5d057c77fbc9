using System;
using System.Security.Cryptography;
using System.Text;

namespace Anonymizer.Shared
{
    public static class Token
    {
        // "<unix time in seconds>.<base64 of the HMAC-SHA256 of those digits, keyed with the tenant hash>"
        public static string Generate(string tenantHash)
        {
            var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(tenantHash)))
            {
                return time + "." + Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(time)));
            }
        }
    }
}
