// A stand-in for the anonymizer web service, which cannot be had here: it serves the paths of
// src/anonymizer.yaml under /anonymizer and keeps each tenant's transactions, documents and files
// in memory. It takes the Token as given and does not anonymize: at commit each document's
// original is kept again as its Anonymized blob.
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Anonymizer.Client;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options =>
{
    options.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
    options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
    // AdditionalProperties is the client's Newtonsoft extension data, not a member of the service's JSON.
    options.SerializerOptions.TypeInfoResolver = new DefaultJsonTypeInfoResolver
    {
        Modifiers = { type => { foreach (var extra in type.Properties.Where(p => p.Name == "additionalProperties")) extra.ShouldSerialize = (_, _) => false; } }
    };
});
var app = builder.Build();

// each tenant's transactions, and the bytes of every blob by its id.
var tenants = new Dictionary<Guid, List<Transaction>>();
var files = new Dictionary<Guid, byte[]>();
var gate = new SemaphoreSlim(1);

List<Transaction> TransactionsOf(Guid tenantId, string? installationName = null)
{
    if (!tenants.TryGetValue(tenantId, out var transactions)) tenants[tenantId] = transactions = new List<Transaction>();
    return installationName == null ? transactions : transactions.FindAll(t => t.InstallationName == installationName);
}

Transaction? FindTransaction(Guid tenantId, Guid transactionId) => TransactionsOf(tenantId).Find(t => t.Id == transactionId);
Document? FindDocument(Guid tenantId, Guid transactionId, Guid documentId) =>
    FindTransaction(tenantId, transactionId)?.Documents.FirstOrDefault(d => d.Id == documentId);

void AddBlob(Document document, BlobType type, byte[] bytes)
{
    var blob = new Blob { Id = Guid.NewGuid(), Type = type, Length = bytes.Length };
    files[blob.Id] = bytes;
    document.Blobs.Add(blob);
}

IResult Found(object? value) => value == null ? Results.NotFound() : Results.Ok(value);
IResult FileOf(Blob? blob) => blob == null ? Results.NotFound() : Results.File(files[blob.Id], "application/octet-stream");

var tenant = app.MapGroup("/anonymizer/tenants/{tenantId:guid}");
// one request at a time, as the lists above are shared.
tenant.AddEndpointFilter(async (context, next) =>
{
    await gate.WaitAsync();
    try { return await next(context); }
    finally { gate.Release(); }
});

tenant.MapGet("/installations/{installationName}/transactions", (Guid tenantId, string installationName) =>
    TransactionsOf(tenantId, installationName));
tenant.MapPost("/installations/{installationName}/transactions", (Guid tenantId, string installationName) =>
{
    var transaction = new Transaction { Id = Guid.NewGuid(), InstallationName = installationName, Documents = new List<Document>() };
    TransactionsOf(tenantId).Add(transaction);
    return transaction;
});
tenant.MapGet("/installations/{installationName}", (Guid tenantId, string installationName) =>
    new Tenant { Id = tenantId, InstallationName = installationName, TransactionCount = TransactionsOf(tenantId, installationName).Count });

tenant.MapPut("/transactions", (Guid tenantId, Transaction committing) =>
{
    var transaction = FindTransaction(tenantId, committing.Id);
    if (transaction == null) return Results.NotFound();
    transaction.Committed = committing.Committed;
    transaction.TimeZoneOffsetMinutes = committing.TimeZoneOffsetMinutes;
    foreach (var document in transaction.Documents)
    {
        var original = document.Blobs.LastOrDefault(b => b.Type == BlobType.Original);
        if (original != null) AddBlob(document, BlobType.Anonymized, files[original.Id]);
    }
    return Results.Ok(transaction);
});
tenant.MapGet("/transactions/{transactionId:guid}", (Guid tenantId, Guid transactionId) =>
    Found(FindTransaction(tenantId, transactionId)));

tenant.MapPost("/transactions/{transactionId:guid}/documents", (Guid tenantId, Guid transactionId, List<Document> documents) =>
{
    var transaction = FindTransaction(tenantId, transactionId);
    if (transaction == null) return Results.NotFound();
    foreach (var document in documents)
    {
        if (document.Id == Guid.Empty) document.Id = Guid.NewGuid();
        document.Blobs = new List<Blob>();
        transaction.Documents.Add(document);
    }
    return Results.Ok(documents);
});

var document = tenant.MapGroup("/transactions/{transactionId:guid}/documents/{documentId:guid}");
document.MapGet("", (Guid tenantId, Guid transactionId, Guid documentId) =>
    Found(FindDocument(tenantId, transactionId, documentId)));
document.MapPut("", async (Guid tenantId, Guid transactionId, Guid documentId, IFormFile file) =>
{
    var found = FindDocument(tenantId, transactionId, documentId);
    if (found == null) return Results.NotFound();
    using var bytes = new MemoryStream();
    await file.CopyToAsync(bytes);
    AddBlob(found, BlobType.Original, bytes.ToArray());
    return Results.Ok(found);
}).DisableAntiforgery();
document.MapGet("/file", (Guid tenantId, Guid transactionId, Guid documentId) =>
    FileOf(FindDocument(tenantId, transactionId, documentId)?.Blobs.LastOrDefault()));
document.MapGet("/blobs", (Guid tenantId, Guid transactionId, Guid documentId) =>
    Found(FindDocument(tenantId, transactionId, documentId)?.Blobs));
document.MapGet("/blobs/{blob}", (Guid tenantId, Guid transactionId, Guid documentId, string blob) =>
    FileOf(FindDocument(tenantId, transactionId, documentId)?.Blobs.LastOrDefault(b => b.Id.ToString() == blob || b.Type.ToString() == blob)));

app.Run();
