/*
 * End-to-end tests for signing and submission. They sign on the SoftHSM2 token from the class
 * fixture, drive the local signer HTTP API and the hot-folder watcher, and submit to the ETA stub
 * started by the "stubs" collection fixture. Each test builds its own SignerEnv: a temp folder
 * with a SQLite database holding one branch that carries the stub credentials and the token PIN.
 * It later opens a second context on that database to check what was stored. AssertEtaSignature is
 * the signature check the tests use; it verifies a detached CMS over the given bytes plus the
 * signer-certificate attributes, and returns the signer's certificate.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
using Eta.Core.Canonicalization;
using Eta.Core.Chaining;
using Eta.Domain.Models;
using Eta.Infrastructure.Http;
using Eta.Infrastructure.Integrations.HotFolder;
using Eta.Infrastructure.Integrations.LocalApi;
using Eta.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Net.Pkcs11Interop.Common;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ess;
using Xunit;

namespace Eta.Tests.Signing;

/// <summary>Signing on the SoftHSM2 token, the local signer HTTP API and the hot folder, against the ETA stub.</summary>
[Collection("stubs")]
public class TokenSigningTests : IClassFixture<SoftHsmToken>
{
    // ETA stub credentials (stubs/EtaStubServers/seed.json, "eta")
    private const string ClientId = "3f1d7c52-8a40-4b8e-9d6e-2c5a1e7b9f01", ClientSecret = "b7e2c9a4-61d3-4f58-8e0b-5a9c3d2f7e16";
    /// <summary>
    /// The second pair is stored on the branch as ClientIdPos and ClientSecretPos by SignerEnv,
    /// next to the first pair.
    /// </summary>
    private const string PosClientId = "pos-7c41e0b2-5d9a-4e37-a1f8-0b6d2c9e4a53", PosClientSecret = "e9a05b7d-3c2f-41e8-9b6a-7d1c4f0e2a98";
    private readonly SoftHsmToken _token;

    /// <summary>
    /// xUnit creates one SoftHsmToken for all tests in this class, so a test that removes its
    /// certificate from the store must put it back.
    /// </summary>
    public TokenSigningTests(SoftHsmToken token) => _token = token;

    // ---------- Pkcs11TokenSigner ----------

    [Fact]
    public void Sign_on_token_gives_detached_cms_with_signing_time_and_signing_certificate_v2()
    {
        // Any bytes work here because the signature is detached and is verified against these same
        // bytes.
        var data = Encoding.UTF8.GetBytes("\"ISSUER\"\"ID\"\"123456789\"");
        AssertEtaSignature(_token.Signer().Sign(data, SoftHsmToken.Pin), data);
    }

    [Fact]
    public void Sign_refuses_wrong_pin_and_missing_certificate()
    {
        var data = Encoding.UTF8.GetBytes("x");
        // A wrong PIN comes back as the raw PKCS#11 error code rather than a wrapped exception.
        var wrongPin = Assert.Throws<Pkcs11Exception>(() => _token.Signer().Sign(data, "0000"));
        Assert.Equal(CKR.CKR_PIN_INCORRECT, wrongPin.RV);

        // With the certificate gone from the store, the signer fails with
        // InvalidOperationException. The finally block restores the certificate for the other
        // tests that share the fixture.
        _token.RemoveFromStore();
        try { Assert.Throws<InvalidOperationException>(() => _token.Signer().Sign(data, SoftHsmToken.Pin)); }
        finally { _token.AddToStore(); }
    }

    [Fact]
    public void Sign_uses_current_certificate_when_last_years_one_is_still_in_the_store()
    {
        var data = Encoding.UTF8.GetBytes("x");
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        X509Certificate2 old;
        // Adds a fresh expired certificate with the same subject and retries until the store lists
        // it before the fixture's certificate. After 50 tries it keeps the last one anyway, so the
        // test still runs even if that ordering never came up.
        for (int tries = 1; ; tries++) // the expired certificate, listed before the current one (the store keeps no fixed order)
        {
            using var key = RSA.Create(2048);
            var req = new CertificateRequest("CN=ETA Test Taxpayer, O=Test Co, C=EG", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The issuer name matches the fixture CA, but the certificate is signed with its own
            // key and its validity ended a year ago.
            using var cert = req.Create(new X500DistinguishedName("CN=Egypt Trust Sealing CA, O=Egypt Trust, C=EG"), X509SignatureGenerator.CreateForRSA(key, RSASignaturePadding.Pkcs1),
                DateTimeOffset.UtcNow.AddYears(-2), DateTimeOffset.UtcNow.AddYears(-1), RandomNumberGenerator.GetBytes(8));
            using var withKey = cert.CopyWithPrivateKey(key);
            old = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            store.Add(old);
            var order = store.Certificates.Select(c => c.Thumbprint).ToList();
            if (tries == 50 || order.IndexOf(old.Thumbprint) < order.IndexOf(_token.Certificate.Thumbprint)) break;
            store.Remove(old);
            old.Dispose();
        }
        // Passes only if the signer chose the fixture's current certificate. The expired one is
        // removed in finally even when the assertion fails.
        try { Assert.Equal(_token.Certificate.Thumbprint, AssertEtaSignature(_token.Signer().Sign(data, SoftHsmToken.Pin), data).Thumbprint); }
        finally { store.Remove(old); old.Dispose(); }
    }

    // ---------- LocalSignerMicroservice ----------

    [Fact]
    public async Task Local_api_reports_status_signs_and_submits_invoice_and_receipt_to_eta()
    {
        // The service gets SignerEnv's context; env.Open later gives a separate context for
        // reading what the service stored.
        using var env = new SignerEnv();
        using var api = new LocalSignerMicroservice(env.Db, _token.Signer()) { RequireApiKey = true, ApiKey = "erp-key" };
        api.Start(FreePort());
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{api.Port}") };
        // The header value equals ApiKey, which RequireApiKey makes mandatory on these requests.
        http.DefaultRequestHeaders.Add("X-API-KEY", "erp-key");

        var status = JsonNode.Parse(await http.GetStringAsync("/api/v1/status"))!;
        Assert.Equal(("online", true, true), ((string?)status["Status"], (bool)status["TokenPinConfigured"]!, (bool)status["TokenDriverDetected"]!));

        var (code, signed) = await Post(http, "/api/v1/sign-invoice", new { document = Invoice("API-SIGN") });
        Assert.Equal(HttpStatusCode.OK, code);
        var signedDoc = signed["SignedDocument"].Deserialize<Document>()!;
        // The returned signature must verify over the canonical form of the returned document,
        // which already carries that signature. So this test requires canonicalizing the signed
        // document to yield the bytes that were signed.
        AssertEtaSignature((string)signed["Signature"]!, Encoding.UTF8.GetBytes(new EtaCanonicalizer().Canonicalize(signedDoc)));
        Assert.Equal((string?)signed["Signature"], signedDoc.Signatures.Single().Value);

        var (invCode, inv) = await Post(http, "/api/v1/submit-invoice", Invoice("API-INV"));
        Assert.True(invCode == HttpStatusCode.OK, inv.ToJsonString());

        var receipt = Receipt("R-API-1");
        // Sets the receipt uuid by chaining with an empty previous-uuid argument; the stored
        // receipt must keep this uuid.
        new ReceiptChainingService().ComputeAndChainUuid(receipt, "");
        var (rctCode, rct) = await Post(http, "/api/v1/submit-receipt", receipt);
        Assert.True(rctCode == HttpStatusCode.OK, rct.ToJsonString());

        using var db = env.Open();
        // Single also proves that sign-invoice stored nothing; only the submit-invoice call adds a
        // document row.
        var stored = db.Documents.Single();
        Assert.Equal(("API-INV", "Submitted", (string?)inv["Uuid"], (string?)inv["SubmissionId"]), (stored.InternalId, stored.Status, stored.Uuid, stored.SubmissionId));
        Assert.False(string.IsNullOrEmpty(stored.SubmissionId));
        var storedReceipt = db.Receipts.Single();
        Assert.Equal(("R-API-1", "Submitted", receipt.Header.Uuid), (storedReceipt.ReceiptNumber, storedReceipt.Status, storedReceipt.Uuid));
        Assert.False(string.IsNullOrEmpty((string?)rct["SubmissionId"]));

        var (againCode, again) = await Post(http, "/api/v1/submit-receipt", receipt); // sent twice: the ETA rejects the repeated uuid
        Assert.Equal((HttpStatusCode.BadRequest, false, "Invalid"), (againCode, (bool)again["Success"]!, (string?)again["Status"]));
        // The rejected second attempt is a separate row with the same uuid, so Receipts holds
        // exactly two rows at this point.
        var rejectedReceipt = db.Receipts.Single(r => r.Id != storedReceipt.Id);
        Assert.Equal(("Invalid", receipt.Header.Uuid), (rejectedReceipt.Status, rejectedReceipt.Uuid));
    }

    [Fact]
    public async Task Local_api_submits_invoices_sent_at_the_same_time()
    {
        using var env = new SignerEnv();
        // RequireApiKey is not set here, so the requests carry no key header.
        using var api = new LocalSignerMicroservice(env.Db, _token.Signer());
        api.Start(FreePort());
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{api.Port}") };

        var ids = Enumerable.Range(1, 5).Select(i => $"API-PAR-{i}").ToArray();
        // Five submissions run concurrently against one service and one SQLite file; each must
        // return 200, and all five rows must exist afterwards.
        var results = await Task.WhenAll(ids.Select(id => Post(http, "/api/v1/submit-invoice", Invoice(id))));
        Assert.All(results, r => Assert.True(r.Code == HttpStatusCode.OK, r.Body.ToJsonString()));
        using var db = env.Open();
        Assert.Equal(ids, db.Documents.Select(d => d.InternalId).OrderBy(x => x).ToArray());
    }

    [Fact]
    public async Task Local_api_refuses_missing_api_key_and_invalid_invoice()
    {
        using var env = new SignerEnv();
        using var api = new LocalSignerMicroservice(env.Db, _token.Signer()) { RequireApiKey = true, ApiKey = "erp-key" };
        api.Start(FreePort());
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{api.Port}") };

        // Sent before the header is added, so the key check rejects it; Post still needs a JSON
        // body to parse on the 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(http, "/api/v1/submit-invoice", Invoice("NO-KEY"))).Code);

        http.DefaultRequestHeaders.Add("X-API-KEY", "erp-key");
        var invalid = Invoice("NO-LINES");
        // An invoice with no lines fails validation, giving 422 with status ValidationFailed, and
        // nothing reaches the database.
        invalid.InvoiceLines.Clear();
        var (code, body) = await Post(http, "/api/v1/submit-invoice", invalid);
        Assert.Equal((HttpStatusCode)422, code);
        Assert.Equal("ValidationFailed", (string?)body["Status"]);

        using var db = env.Open();
        Assert.Empty(db.Documents);
    }

    // ---------- HotFolderWatcherService ----------

    [Fact]
    public async Task Hot_folder_validates_signs_submits_dropped_excel_and_moves_it_to_processed()
    {
        using var env = new SignerEnv();
        var file = Path.Combine(env.Folder, "batch.xlsx");
        // A header row, then two invoice rows. HF-2 has a zero unit price and is the row expected
        // to fail, so the file still succeeds with only HF-1 submitted.
        using (var wb = new XLWorkbook())
        {
            var ws = wb.Worksheets.Add("Invoices");
            ws.Cell(1, 1).InsertData(new[]
            {
                new object[] { "InvoiceNumber", "Date", "ReceiverName", "ReceiverTaxID", "ItemCode", "ItemName", "Quantity", "UnitPrice", "VATRate", "DiscountAmount" },
                new object[] { "HF-1", DateTime.UtcNow.ToString("yyyy-MM-dd"), "Nile Trading", "987654321", "EG-123456789-1", "Item", 2, 50, 14, 0 },
                new object[] { "HF-2", DateTime.UtcNow.ToString("yyyy-MM-dd"), "Nile Trading", "987654321", "EG-123456789-1", "Free item", 1, 0, 14, 0 }, // fails validation
            });
            wb.SaveAs(file);
        }

        var (name, ok, message, hot) = await DropIntoHotFolder(env, file);
        Assert.True((name, ok) == ("batch.xlsx", true), message);
        // Expects the count 1 as a separate word in the result message.
        Assert.Contains(" 1 ", message);
        // Processed files go under a subfolder named for the local date, and the in folder must be
        // empty afterwards.
        Assert.True(File.Exists(Path.Combine(hot.ProcessedFolder, DateTime.Now.ToString("yyyy-MM-dd"), "batch.xlsx")));
        Assert.Empty(Directory.GetFiles(hot.InFolder));

        using var db = env.Open();
        var stored = db.Documents.Single();
        Assert.Equal(("HF-1", "Submitted"), (stored.InternalId, stored.Status));
        Assert.False(string.IsNullOrEmpty(stored.SubmissionId));
        // RawJson holds the signed document; its single signature must verify over the document's
        // canonical form.
        var doc = JsonSerializer.Deserialize<Document>(stored.RawJson!)!;
        AssertEtaSignature(doc.Signatures.Single().Value, Encoding.UTF8.GetBytes(new EtaCanonicalizer().Canonicalize(doc)));
    }

    [Fact]
    public async Task Hot_folder_moves_unreadable_workbook_to_failed()
    {
        using var env = new SignerEnv();
        var file = Path.Combine(env.Folder, "broken.xlsx");
        // Not a valid xlsx, so reading fails. The file goes to the failed folder together with a
        // sibling .error.txt.
        File.WriteAllText(file, "not a workbook");

        var (name, ok, _, hot) = await DropIntoHotFolder(env, file);
        Assert.Equal(("broken.xlsx", false), (name, ok));
        Assert.True(File.Exists(Path.Combine(hot.FailedFolder, "broken.xlsx")));
        Assert.True(File.Exists(Path.Combine(hot.FailedFolder, "broken.xlsx.error.txt")));
        using var db = env.Open();
        Assert.Empty(db.Documents);
    }

    [Fact]
    public async Task Hot_folder_moves_file_whose_invoices_all_fail_validation_to_failed()
    {
        using var env = new SignerEnv();
        var file = Path.Combine(env.Folder, "invalid.json");
        var invalid = Invoice("HF-NO-LINES");
        invalid.InvoiceLines.Clear();
        // A single Document serialized as JSON is also accepted by the hot folder; this one has no
        // lines.
        File.WriteAllText(file, JsonSerializer.Serialize(invalid));

        var (name, ok, _, hot) = await DropIntoHotFolder(env, file);
        Assert.Equal(("invalid.json", false), (name, ok));
        Assert.True(File.Exists(Path.Combine(hot.FailedFolder, "invalid.json")));
        using var db = env.Open();
        Assert.Empty(db.Documents);
    }

    [Fact]
    public async Task Hot_folder_stores_invoice_rejected_by_eta_as_invalid_and_moves_file_to_failed()
    {
        using var env = new SignerEnv();
        var file = Path.Combine(env.Folder, "rejected.json");
        File.WriteAllText(file, JsonSerializer.Serialize(Invoice("HF-REJ")));

        // This EtaApiClient's handler fakes a rejection only for the submission call, so all other
        // calls still reach the stub.
        var (name, ok, _, hot) = await DropIntoHotFolder(env, file, new EtaApiClient(new HttpClient(new RejectingEta())));
        Assert.Equal(("rejected.json", false), (name, ok));
        Assert.True(File.Exists(Path.Combine(hot.FailedFolder, "rejected.json")));
        using var db = env.Open();
        var stored = db.Documents.Single();
        // A document the ETA rejects is still stored, with status Invalid.
        Assert.Equal(("HF-REJ", "Invalid"), (stored.InternalId, stored.Status));
    }

    [Fact]
    public async Task Hot_folder_processes_files_dropped_at_the_same_time()
    {
        using var env = new SignerEnv();
        var results = new List<(string Name, bool Ok, string Message)>();
        // RunContinuationsAsynchronously keeps the awaiting test from resuming on the watcher
        // thread that raised the event, while it still holds the lock.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var hot = new HotFolderWatcherService(env.Db, _token.Signer());
        // The event can fire from several threads at once, so results are collected under a lock;
        // the third result completes the wait.
        hot.OnFileProcessed += (n, ok, msg) => { lock (results) { results.Add((n, ok, msg)); if (results.Count == 3) done.TrySetResult(); } };
        hot.Start(Path.Combine(env.Folder, "hot"));
        var ids = new[] { "HF-PAR-1", "HF-PAR-2", "HF-PAR-3" };
        // Files are written outside the watched folder and then moved in, so the watcher only sees
        // complete files.
        foreach (var id in ids) File.WriteAllText(Path.Combine(env.Folder, id + ".json"), JsonSerializer.Serialize(Invoice(id)));
        foreach (var id in ids) File.Move(Path.Combine(env.Folder, id + ".json"), Path.Combine(hot.InFolder, id + ".json"));

        // Fails with a timeout after 120 seconds instead of hanging if fewer than three events
        // arrive.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(120));
        Assert.All(results, r => Assert.True(r.Ok, r.Message));
        using var db = env.Open();
        Assert.Equal(ids, db.Documents.Select(d => d.InternalId).OrderBy(x => x).ToArray());
    }

    // ---------- helpers ----------

    private async Task<(string Name, bool Ok, string Message, HotFolderWatcherService Hot)> DropIntoHotFolder(SignerEnv env, string file, EtaApiClient? etaApi = null)
    {
        // Starts a watcher on env.Folder/hot, moves the file into its InFolder, and waits up to 60
        // seconds for the first OnFileProcessed; TrySetResult ignores any later events.
        var done = new TaskCompletionSource<(string, bool, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var hot = new HotFolderWatcherService(env.Db, _token.Signer(), etaApi);
        hot.OnFileProcessed += (n, ok, msg) => done.TrySetResult((n, ok, msg));
        hot.Start(Path.Combine(env.Folder, "hot"));
        File.Move(file, Path.Combine(hot.InFolder, Path.GetFileName(file)));
        var (name, ok, message) = await done.Task.WaitAsync(TimeSpan.FromSeconds(60));
        // The watcher is disposed before returning but is still returned, so callers can read its
        // folder paths.
        hot.Dispose();
        return (name, ok, message, hot);
    }

    private static X509Certificate2 AssertEtaSignature(string base64, byte[] data)
    {
        // Because the signature is detached, the signed data is supplied up front.
        // verifySignatureOnly checks the signature without building a chain, since the test CA is
        // not a trusted root.
        var cms = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.7.5"), data), detached: true);
        cms.Decode(Convert.FromBase64String(base64));
        cms.CheckSignature(verifySignatureOnly: true);
        var signer = cms.SignerInfos[0];
        // Requires the signing-time attribute among the signed attributes.
        Assert.Contains(signer.SignedAttributes.Cast<CryptographicAttributeObject>(), a => a.Oid.Value == "1.2.840.113549.1.9.5");
        var certV2 = signer.SignedAttributes.Cast<CryptographicAttributeObject>().Single(a => a.Oid.Value == "1.2.840.113549.1.9.16.2.47");
        // Parses the signing-certificate-v2 attribute with BouncyCastle. It must name exactly one
        // certificate, and that certificate's hash must equal the SHA-256 of the signer
        // certificate.
        var essCert = SigningCertificateV2.GetInstance(Asn1Object.FromByteArray(certV2.Values[0].RawData)).GetCerts().Single();
        Assert.Equal(SHA256.HashData(signer.Certificate!.RawData), essCert.GetCertHash());
        Assert.Contains("Egypt Trust", signer.Certificate.Issuer);
        return signer.Certificate;
    }

    /// <summary>The ETA stub, except that it rejects every submitted document, as the ETA does one it finds not valid.</summary>
    private sealed class RejectingEta() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Forwards every path not ending in /documentsubmissions to the stub through a new
        /// HttpClientHandler. For submissions it answers 202 with HF-REJ in rejectedDocuments,
        /// which matches only the invoice the rejection test submits.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            !request.RequestUri!.AbsolutePath.EndsWith("/documentsubmissions") ? await base.SendAsync(request, ct)
            : new HttpResponseMessage(HttpStatusCode.Accepted) { Content = new StringContent("{\"submissionId\":\"S-REJ\",\"acceptedDocuments\":[],\"rejectedDocuments\":[{\"internalId\":\"HF-REJ\",\"error\":{\"code\":\"CF321\",\"message\":\"Document structure is not valid\"}}]}") };
    }

    private static async Task<(HttpStatusCode Code, JsonNode Body)> Post(HttpClient http, string path, object payload)
    {
        // Serializes the anonymous or model payload as JSON and parses the response body as JSON
        // whatever the status code.
        using var res = await http.PostAsync(path, new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"));
        return (res.StatusCode, JsonNode.Parse(await res.Content.ReadAsStringAsync())!);
    }

    /// <summary>
    /// Binds a listener to loopback port 0 so the OS assigns a free port, reads that port, then
    /// releases it for the service to bind.
    /// </summary>
    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// This address repeats the branch's governate, city, street and building number set in
    /// SignerEnv.
    /// </summary>
    private static Address Cairo() => new() { Country = "EG", Governate = "Cairo", RegionCity = "Nasr City", Street = "Abbas El Akkad", BuildingNumber = "10" };

    /// <summary>
    /// Quantity 2 at 50 gives sales and net totals of 100, and 14% of that is a tax of 14, so both
    /// the line total and the document total are 114.
    /// </summary>
    private static Document Invoice(string internalId) => new()
    {
        InternalId = internalId,
        DateTimeIssued = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
        TaxpayerActivityCode = "4620",
        Receiver = new Receiver { Type = "B", Id = "987654321", Name = "Nile Trading", Address = Cairo() },
        InvoiceLines =
        {
            new InvoiceLine
            {
                Description = "Item", ItemType = "EGS", ItemCode = "EG-123456789-1", UnitType = "EA", Quantity = 2,
                UnitValue = new UnitValue { AmountEgp = 50 }, SalesTotal = 100, NetTotal = 100, Total = 114,
                TaxableItems = { new TaxableItem { TaxType = "T1", SubType = "V009", Rate = 14, Amount = 14 } },
            },
        },
        TotalSalesAmount = 100, NetAmount = 100, TotalAmount = 114,
        TaxTotals = { new TaxTotal { TaxType = "T1", Amount = 14 } },
    };

    /// <summary>
    /// One item at 100 with a 14 tax, totalling 114. The seller's tax number, device serial and
    /// activity code match the branch that SignerEnv stores.
    /// </summary>
    private static Receipt Receipt(string number) => new()
    {
        Header = new ReceiptHeader { DateTimeIssued = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), ReceiptNumber = number },
        Seller = new ReceiptSeller { Rin = "123456789", CompanyTradeName = "Test Co", BranchCode = "0", BranchAddress = Cairo(), DeviceSerialNumber = "POS-SN-1", ActivityCode = "4620" },
        Buyer = new ReceiptBuyer { Type = "P", Name = "Walk-in" },
        ItemData =
        {
            new ReceiptItemData
            {
                InternalCode = "1", Description = "Item", ItemType = "EGS", ItemCode = "EG-123456789-1", UnitType = "EA",
                Quantity = 1, UnitPrice = 100, NetSale = 100, TotalSale = 100, Total = 114,
                TaxableItems = { new TaxableItem { TaxType = "T1", SubType = "V009", Rate = 14, Amount = 14 } },
            },
        },
        TaxTotals = { new TaxTotal { TaxType = "T1", Amount = 14 } },
        TotalSales = 100, NetAmount = 100, TotalAmount = 114,
    };

    /// <summary>A temp folder with a SQLite store whose branch points at the ETA stub and the SoftHSM token PIN.</summary>
    private sealed class SignerEnv : IDisposable
    {
        public string Folder { get; } = Directory.CreateTempSubdirectory("eta-h6-").FullName;
        /// <summary>
        /// The database file lives inside Folder, so deleting the folder also removes it.
        /// </summary>
        private string DbPath => Path.Combine(Folder, "taxportal.db");
        public AppDbContext Db { get; }

        public SignerEnv()
        {
            // The schema is created on the new file before the branch row is added and saved.
            Db = Open();
            Db.EnsureAllTablesCreated();
            Db.Branches.Add(new Branch
            {
                Name = "Test Co", TaxNumber = "123456789", RegistrationNumber = "123456789", ActivityCode = "4620",
                Governate = "Cairo", RegionCity = "Nasr City", Street = "Abbas El Akkad", BuildingNumber = "10",
                ClientId = ClientId, ClientSecret = ClientSecret, TokenPin = SoftHsmToken.Pin,
                ClientIdPos = PosClientId, ClientSecretPos = PosClientSecret, SerialDevice = "POS-SN-1", SystemVersion = "os-1",
            });
            Db.SaveChanges();
        }

        /// <summary>
        /// Each call returns a new context on the same file; callers dispose the contexts they
        /// open.
        /// </summary>
        public AppDbContext Open() => new(DbPath);

        public void Dispose()
        {
            Db.Dispose();
            // Clears pooled SQLite connections so the database file is no longer held open when
            // the folder is deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
        }
    }
}
