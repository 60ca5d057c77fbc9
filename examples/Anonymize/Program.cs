/*
 * Sends each file on the command line through the anonymizer service in one transaction and writes
 * the service's default file for each beside it as FILE.anonymized. A single client creates the
 * transaction, registers one document per file, uploads each file's bytes as that document's
 * original and then commits. It then prints each document's blobs, downloads its default file, and
 * prints the tenant's details. The exit code is 1 when no file is given and 0 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Anonymizer.Client;
using Anonymizer.Shared;

namespace Anonymizer.Examples
{
    // sends the files given through the Anonymizer service and writes each one's default file beside it.
    public static class Program
    {
        public static async Task<int> Main(string[] files)
        {
            if (files.Length == 0)
            {
                Console.WriteLine("usage: dotnet run --project examples/Anonymize -- FILE...");
                return 1;
            }

            using (var client = new AnonymizerClient(Guid.NewGuid(), "example", "example tenant hash", DcpEnv.Development))
            {
                var transaction = await client.StartTransactionAsync();
                // Files and documents are paired by index, so this relies on the documents coming
                // back in the order they were sent.
                var documents = (await client.AddDocumentsAsync(transaction.Id,
                    files.Select(file => new Document { FileName = Path.GetFileName(file) }).ToList())).ToList();
                for (var i = 0; i < files.Length; i++)
                {
                    using (var stream = File.OpenRead(files[i]))
                        await client.UploadOriginalFileAsync(transaction.Id, documents[i].Id, new FileParameter(stream, documents[i].FileName));
                }
                await client.CommitTransactionAsync(transaction);

                for (var i = 0; i < files.Length; i++)
                {
                    Console.WriteLine(files[i]);
                    foreach (var blob in await client.GetAllDocumentBlobsAsync(transaction.Id, documents[i].Id))
                        Console.WriteLine($"  {blob.Type} {blob.Id} {blob.Length} bytes");
                    // File.Create overwrites any existing output, so "a.txt" always yields a fresh
                    // "a.txt.anonymized".
                    using (var response = await client.DownloadDefaultFileAsync(transaction.Id, documents[i].Id))
                    using (var output = File.Create(files[i] + ".anonymized"))
                        await response.Stream.CopyToAsync(output);
                }

                var tenant = await client.GetTenantInformationAsync();
                Console.WriteLine($"tenant {tenant.Id} {tenant.InstallationName}: {tenant.TransactionCount} transaction(s)");
            }
            return 0;
        }
    }
}
