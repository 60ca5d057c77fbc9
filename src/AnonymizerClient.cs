using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Anonymizer.Shared;
using Newtonsoft.Json;
using Environment = Anonymizer.Shared.Environment;

namespace Anonymizer.Client
{
    public class AnonymizerClient : IDisposable
    {
        // the HttpClientHandler if the connection needs to be configured.
        private readonly HttpClientHandler _hch;

        // the configured HttpClient.
        private readonly HttpClient _hc;

        // the client with the rest api calls
        private readonly _Client _client;
        private readonly Guid _tenantId;
        private readonly string _tenantInstallationName;
        private readonly string _tenantHash;
        private static bool _proxyMsgTraced;

        static AnonymizerClient()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public AnonymizerClient(Guid tenantId, string tenantInstallationName, string tenantHash,  DcpEnv? dcpEnvironment = null)
        {
            //determine the current environment
            if (dcpEnvironment != null) Environment.DcpEnvironment = dcpEnvironment.Value;

            // create a HttpClient as we need to set some headers for our authorization.
            _hch = new HttpClientHandler();

            var proxy = WebRequest.DefaultWebProxy;
            string proxyMsg;
            if (proxy != null)
            {
                if (!proxy.IsBypassed(new Uri(Environment.DcpWebHostUrl)))
                {
                    _hch.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
                    _hch.UseProxy = true;
                    _hch.Proxy = proxy;
#if TRACE
                    proxyMsg = @"AnonymizerClient: using web proxy.";
#endif
                }
                else
                {
#if TRACE
                    proxyMsg = @"AnonymizerClient: not using web proxy.";
#endif
                }
            }
            else
            {
#if TRACE
                proxyMsg = @"AnonymizerClient: no default proxy is set.";
#endif
            }

            // remember the tenant identifier and make sure the generated token is refresh when needed.
            _tenantId = tenantId;
            _tenantInstallationName = tenantInstallationName;
            _tenantHash = tenantHash;
            _hc = new HttpClient(_hch);
            _hc.Timeout = TimeSpan.FromMinutes(10);

            // create the Anonymizer client
            _client = new _Client(Environment.AnonymizerServiceUrl, _hc);
            _client.JsonSerializerSettings.TypeNameHandling = TypeNameHandling.None;

#if TRACE
            if (!_proxyMsgTraced)
            {
                _proxyMsgTraced = true;
                Trace.WriteLine(proxyMsg);
            }
#endif
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // to support DI. Will call the Dispose() method of dependencies if implemented.
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _hc?.Dispose();
            }
        }

        private string GenerateToken()
        {
            return Token.Generate(_tenantHash);
        }

        /// <summary>
        /// Used for testing purposes. If set, the client does not call the Anonymizer service,
        /// but simply returns the object set here.
        /// </summary>
        public static object MockResponseObject;

        /// <summary>
        /// Used for testing purposes. If set, the client does not call the Anonymizer service,
        /// but throws an ApiException using the values set here.
        /// </summary>
        public static ApiException MockApiException;

        public async Task<ICollection<Transaction>> GetAllTransactionsAsync(CancellationToken cancellationToken = new CancellationToken())
        {
            ICollection<Transaction> response;
            if (!ProcessMockResponse(out response))
                response = await _client.GetAllTransactionsAsync(
                    GenerateToken(), _tenantId, _tenantInstallationName,
                    cancellationToken
                );
            return response;
        }

        public async Task<Transaction> StartTransactionAsync(CancellationToken cancellationToken = new CancellationToken())
        {
            Transaction response;
            if (!ProcessMockResponse(out response))
                response = await _client.StartTransactionAsync(
                    GenerateToken(), _tenantId, _tenantInstallationName,
                    cancellationToken
                );
            return response;
        }

        public async Task<Transaction> CommitTransactionAsync(Transaction transaction, CancellationToken cancellationToken = new CancellationToken())
        {
            // add current timezone offset to transaction 
            transaction.Committed = DateTimeOffset.Now;
            transaction.TimeZoneOffsetMinutes = Convert.ToInt32(DateTimeOffset.Now.Offset.TotalMinutes);

            Transaction response;
            if (!ProcessMockResponse(out response))
                response = await _client.CommitTransactionAsync(
                    GenerateToken(), _tenantId, transaction,
                    cancellationToken
                );
            return response;
        }

        public async Task<Transaction> GetTransactionByIdAsync(Guid transactionId, CancellationToken cancellationToken = new CancellationToken())
        {
            Transaction response;
            if (!ProcessMockResponse(out response))
                response = await _client.GetTransactionByIdAsync(
                    GenerateToken(), _tenantId, transactionId,
                    cancellationToken
                );
            return response;
        }

        public async Task<Document> GetDocumentByIdAsync(Guid transactionId, Guid documentId, CancellationToken cancellationToken = new CancellationToken())
        {
            Document response;
            if (!ProcessMockResponse(out response))
                response = await _client.GetDocumentByIdAsync(GenerateToken(), _tenantId, transactionId, documentId, cancellationToken);
            return response;
        }

        public async Task<ICollection<Document>> AddDocumentsAsync(Guid transactionId, ICollection<Document> documents, CancellationToken cancellationToken = new CancellationToken())
        {
            ICollection<Document> response;
            if (!ProcessMockResponse(out response))
                response = await _client.AddDocumentsAsync(
                    GenerateToken(), _tenantId, transactionId, documents,
                    cancellationToken
                );
            return response;
        }

        public async Task<Document> UploadOriginalFileAsync(Guid transactionId, Guid documentId, FileParameter file, CancellationToken cancellationToken = new CancellationToken())
        {
            Document response;
            if (!ProcessMockResponse(out response))
                response = await _client.UploadOriginalFileAsync(
                    GenerateToken(), _tenantId, transactionId, documentId, file,
                    cancellationToken
                );
            return response;
        }

        public async Task<FileResponse> DownloadDefaultFileAsync(Guid transactionId, Guid documentId, CancellationToken cancellationToken = new CancellationToken())
        {
            FileResponse response;
            if (!ProcessMockResponse(out response))
                response = await _client.DownloadDefaultFileAsync(
                    GenerateToken(), _tenantId, transactionId, documentId,
                    cancellationToken
                );
            return response;
        }

		public async Task<FileResponse> DownloadFileAsync(Guid transactionId, Guid documentId, Guid blobId, CancellationToken cancellationToken = new CancellationToken())
        {
            FileResponse response;
            if (!ProcessMockResponse(out response))
                response = await _client.DownloadFileAsync(
                    GenerateToken(), _tenantId, transactionId, documentId, blobId.ToString(),
                    cancellationToken
                );
            return response;
        }

        public async Task<FileResponse> DownloadFileAsync(Guid transactionId, Guid documentId, BlobType blobType, CancellationToken cancellationToken = new CancellationToken())
        {
            FileResponse response;
            if (!ProcessMockResponse(out response))
                response = await _client.DownloadFileAsync(
                    GenerateToken(), _tenantId, transactionId, documentId, blobType.ToString(),
                    cancellationToken
                );
            return response;
        }

        public async Task<ICollection<Blob>> GetAllDocumentBlobsAsync(Guid transactionId, Guid documentId, CancellationToken cancellationToken = new CancellationToken())
        {
            ICollection<Blob> response;
            if (!ProcessMockResponse(out response))
                response = await _client.GetAllDocumentBlobsAsync(
                    GenerateToken(), _tenantId, transactionId, documentId,
                    cancellationToken
                );
            return response;
        }

        public async Task<Tenant> GetTenantInformationAsync(CancellationToken cancellationToken = new CancellationToken())
        {
            Tenant response;
            if (!ProcessMockResponse(out response))
            {
                var prevReadResponseAsString = _client.ReadResponseAsString;
                _client.ReadResponseAsString = true;

                response = await _client.GetTenantInformationAsync(
                    GenerateToken(), _tenantId, _tenantInstallationName,
                    cancellationToken
                );
                _client.ReadResponseAsString = prevReadResponseAsString;
            }

            return response;
        }

        /// <summary>
        /// Used for mocking, to setup a mock response object or mock exception for subsequent
        /// client calls (which are then answered the mocked values).
        /// </summary>
        /// <typeparam name="T">Type of the mock response object.</typeparam>
        /// <param name="mockResponseObject">Mock response object which is used for subsequent calls to the client.</param>
        /// <param name="httpErrorStatusCode">If set to other than 0 (which is the default),
        /// a (mock) ApiException with the status code specified is used for a subsequent client call.</param>
        /// <param name="httpErrorStatusMsg">Only used when the 'httpErrorStatus' parameter is 
        /// set to indicate a bad request (e.g., 400) from the server. It is used 
        /// in the ApiException."</param>
        public static void SetMockResponse<T>(T mockResponseObject, int httpErrorStatusCode = 0, string httpErrorStatusMsg = null)
        {
            if (httpErrorStatusCode == 0)
            {
                MockResponseObject = mockResponseObject;
            }
            else
            {
                MockResponseObject = null;
                MockApiException = new ApiException(httpErrorStatusMsg, httpErrorStatusCode, null, null, null);
            }
        }

        // If a mock response object is set (for testing) this method returns true
        // and sets "result" to the mock result (which can be null).
        // But if a mock api exception is set, then it is thrown.
        private bool ProcessMockResponse<T>(out T result)
        {
            result = (T)MockResponseObject;
            var exc = MockApiException;
            ResetMockResponse();
            if (exc != null)
                throw exc;
            return result != null;
        }

        // resets any mock response or mock exception previously set
        private static void ResetMockResponse()
        {
            MockResponseObject = null;
            MockApiException = null;
        }
    }
}
