using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Anonymizer.Client;
using Anonymizer.Shared;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

// the mock fields of AnonymizerClient are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Anonymizer.Client.Tests
{
    // starts the stand-in service on http://localhost:5080, where DcpEnv.Development points.
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Disposing the factory in Dispose stops the server after the class's tests have run.
        /// </summary>
        private readonly WebApplicationFactory<Program> _factory = new WebApplicationFactory<Program>();

        public ServiceFixture()
        {
            _factory.UseKestrel(5080);
            _factory.StartServer();
        }

        public void Dispose()
        {
            _factory.Dispose();
        }
    }

    public class AnonymizerClientTests : IClassFixture<ServiceFixture>
    {
        private readonly Guid _tenantId = Guid.NewGuid();
        private readonly AnonymizerClient _client;

        public AnonymizerClientTests(ServiceFixture service)
        {
            // _tenantId is new for each test instance, so counts and lists below see only what
            // that test created.
            _client = new AnonymizerClient(_tenantId, "installation", "tenant hash", DcpEnv.Development);
        }

        /// <summary>
        /// One transaction, one document named "a.txt" and one upload of the given bytes as its
        /// original, with no commit, so the document holds a single blob.
        /// </summary>
        private async Task<(Transaction Transaction, Document Document)> UploadAsync(byte[] bytes)
        {
            var transaction = await _client.StartTransactionAsync();
            var document = (await _client.AddDocumentsAsync(transaction.Id, new[] { new Document { FileName = "a.txt" } })).Single();
            await _client.UploadOriginalFileAsync(transaction.Id, document.Id, new FileParameter(new MemoryStream(bytes), "a.txt"));
            return (transaction, document);
        }

        /// <summary>
        /// Awaits the download, copies the whole response stream into memory and disposes the
        /// response before returning the bytes.
        /// </summary>
        private static async Task<byte[]> ReadAsync(Task<FileResponse> download)
        {
            using (var response = await download)
            using (var bytes = new MemoryStream())
            {
                await response.Stream.CopyToAsync(bytes);
                return bytes.ToArray();
            }
        }

        [Fact]
        public async Task TransactionsAreListedPerTenantAndReadById()
        {
            var first = await _client.StartTransactionAsync();
            var second = await _client.StartTransactionAsync();
            // A second tenant's transaction must not appear in this tenant's list, so the list
            // holds exactly the two started above.
            using (var other = new AnonymizerClient(Guid.NewGuid(), "installation", "other hash", DcpEnv.Development))
                await other.StartTransactionAsync();

            var all = await _client.GetAllTransactionsAsync();
            // Both sides are sorted by id, so the check does not depend on the order the service
            // returns.
            Assert.Equal(new[] { first.Id, second.Id }.OrderBy(id => id), all.Select(t => t.Id).OrderBy(id => id));
            Assert.Equal(second.Id, (await _client.GetTransactionByIdAsync(second.Id)).Id);
        }

        [Fact]
        public async Task AddedDocumentsGetIdsAndAreReadById()
        {
            var transaction = await _client.StartTransactionAsync();
            var added = await _client.AddDocumentsAsync(transaction.Id, new[] { new Document { FileName = "a.txt" }, new Document { FileName = "b.txt" } });

            // Two distinct non-empty ids prove that each added document got an id of its own.
            Assert.Equal(2, added.Select(d => d.Id).Where(id => id != Guid.Empty).Distinct().Count());
            foreach (var document in added)
                Assert.Equal(document.FileName, (await _client.GetDocumentByIdAsync(transaction.Id, document.Id)).FileName);
        }

        [Fact]
        public async Task UploadedFileIsTheOriginalBlob()
        {
            var bytes = Encoding.UTF8.GetBytes("original text");
            var (transaction, document) = await UploadAsync(bytes);

            // Before any commit, the only blob is the uploaded original.
            var blob = (await _client.GetAllDocumentBlobsAsync(transaction.Id, document.Id)).Single();
            Assert.Equal(BlobType.Original, blob.Type);
            Assert.Equal(bytes.Length, blob.Length);
            // The same bytes must come back whether the blob is asked for by its type or by its
            // id.
            Assert.Equal(bytes, await ReadAsync(_client.DownloadFileAsync(transaction.Id, document.Id, BlobType.Original)));
            Assert.Equal(bytes, await ReadAsync(_client.DownloadFileAsync(transaction.Id, document.Id, blob.Id)));
        }

        [Fact]
        public async Task CommitStoresTheTimeAndAddsTheAnonymizedBlob()
        {
            var bytes = Encoding.UTF8.GetBytes("committed text");
            var (transaction, document) = await UploadAsync(bytes);

            var committed = await _client.CommitTransactionAsync(transaction);
            Assert.NotNull(committed.Committed);
            // The stored offset must equal the local offset in whole minutes, e.g. UTC+2 gives 120
            // and UTC−5 gives −300.
            Assert.Equal((int)DateTimeOffset.Now.Offset.TotalMinutes, committed.TimeZoneOffsetMinutes);

            var blobs = await _client.GetAllDocumentBlobsAsync(transaction.Id, document.Id);
            // The original must come first and the blob added at commit after it; the default file
            // then returns the committed bytes.
            Assert.Equal(new[] { BlobType.Original, BlobType.Anonymized }, blobs.Select(b => b.Type));
            Assert.Equal(bytes, await ReadAsync(_client.DownloadDefaultFileAsync(transaction.Id, document.Id)));
        }

        [Fact]
        public async Task TenantInformationCountsItsTransactions()
        {
            await _client.StartTransactionAsync();

            var tenant = await _client.GetTenantInformationAsync();
            Assert.Equal(_tenantId, tenant.Id);
            Assert.Equal("installation", tenant.InstallationName);
            // The tenant is new to this test, so the one transaction started above is its only
            // one.
            Assert.Equal(1, tenant.TransactionCount);
        }

        [Fact]
        public async Task UnknownTransactionIsNotFound()
        {
            // An id that was never created gives an ApiException carrying status 404.
            var error = await Assert.ThrowsAsync<ApiException>(() => _client.GetTransactionByIdAsync(Guid.NewGuid()));
            Assert.Equal(404, error.StatusCode);
        }

        [Fact]
        public async Task MockResponseAnswersTheNextCallOnly()
        {
            var unknownId = Guid.NewGuid();
            var mock = new Transaction { Id = unknownId };
            // The mock answers with this very object, although the service has no transaction with
            // this id.
            AnonymizerClient.SetMockResponse(mock);
            Assert.Same(mock, await _client.GetTransactionByIdAsync(unknownId));

            // A null mock with status 400 turns the next call into an ApiException carrying that
            // status.
            AnonymizerClient.SetMockResponse<Transaction>(null, 400, "bad request");
            var error = await Assert.ThrowsAsync<ApiException>(() => _client.GetTransactionByIdAsync(unknownId));
            Assert.Equal(400, error.StatusCode);

            // With no mock set, the call reaches the service, which does not know the id and
            // answers 404, so each mock answered one call only.
            error = await Assert.ThrowsAsync<ApiException>(() => _client.GetTransactionByIdAsync(unknownId));
            Assert.Equal(404, error.StatusCode);
        }

        [Fact]
        public void TokenIsTheTimeAndItsSignature()
        {
            var token = Token.Generate("tenant hash");

            // Base64 output contains no '.', so splitting gives exactly the time part and the
            // signature part.
            var parts = token.Split('.');
            // Allows up to five seconds between generating the token and this check.
            Assert.InRange(long.Parse(parts[0]), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("tenant hash")))
                Assert.Equal(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(parts[0]))), parts[1]);
            // A different key gives a different signature, so the token depends on the tenant
            // hash.
            Assert.NotEqual(parts[1], Token.Generate("other hash").Split('.')[1]);
        }
    }
}
