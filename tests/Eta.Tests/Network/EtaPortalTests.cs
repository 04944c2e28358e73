using System.Net;
using System.Text;
using System.Text.Json;
using Eta.Core.Chaining;
using Eta.Domain.Enums;
using Eta.Domain.Models;
using Eta.Infrastructure.Http;
using Xunit;

namespace Eta.Tests.Network;

/// <summary>
/// Joins the "stubs" collection, so the stub servers are started once and the ETA base-URL
/// variables are set before any call here. xUnit runs tests in one collection one after another,
/// never in parallel.
/// </summary>
[Collection("stubs")]
public class EtaPortalTests
{
    // Clients from stubs/EtaStubServers/seed.json ("eta" section).
    private const string ClientId = "3f1d7c52-8a40-4b8e-9d6e-2c5a1e7b9f01", ClientSecret = "b7e2c9a4-61d3-4f58-8e0b-5a9c3d2f7e16";
    private const string PosClientId = "pos-7c41e0b2-5d9a-4e37-a1f8-0b6d2c9e4a53", PosClientSecret = "e9a05b7d-3c2f-41e8-9b6a-7d1c4f0e2a98";
    private const EtaEnvironment Env = EtaEnvironment.Preproduction;

    private readonly EtaApiClient _api = new();

    /// <summary>
    /// The fixture is only taken so that xUnit starts the servers before this class runs. Nothing
    /// from it is used here.
    /// </summary>
    public EtaPortalTests(StubServerFixture stubs) { _ = stubs; }

    /// <summary>
    /// The amounts agree with each other: 4 chairs with sales of 800, plus 14% makes a total of
    /// 912. The issue time is written in whole seconds with a literal "Z", so pass a UTC DateTime.
    /// </summary>
    private static Document Invoice(string internalId, string issuerId, string receiverId, DateTime issued) => new()
    {
        InternalId = internalId,
        DateTimeIssued = issued.ToString("yyyy-MM-ddTHH:mm:ssZ"),
        Issuer = new Issuer { Id = issuerId, Name = "Nile Trading Co." },
        Receiver = new Receiver { Id = receiverId, Name = "Delta Pharma" },
        InvoiceLines = { new InvoiceLine { Description = "Office chairs", ItemCode = "EG-410973742-1001", Quantity = 4, SalesTotal = 800, Total = 912 } },
        TotalSalesAmount = 800, NetAmount = 800, TotalAmount = 912,
        Signatures = { new Signature { SignatureType = "I", Value = "MIIGsignature" } }
    };

    /// <summary>
    /// Fails the test unless exactly one document is accepted, and returns that document's uuid.
    /// </summary>
    private async Task<string> SubmitAcceptedAsync(string token, Document doc)
    {
        var res = await _api.SubmitDocumentsAsync(new DocumentSubmissionPackage { Documents = { doc } }, token, "1.0", Env);
        return Assert.Single(res.AcceptedDocuments!).Uuid;
    }

    [Fact]
    public async Task AcceptedInvoice_ShowsInRecentSearchDetailsRawAndPdf()
    {
        var token = (await _api.GetInvoiceTokenAsync(ClientId, ClientSecret, Env)).AccessToken;
        // A fixed issue time, so the Sent searches below can use windows set relative to it.
        var issued = new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);

        // The detailed call also returns the request and response JSON. The request JSON is
        // checked for the wire name "internalID".
        var (res, requestJson, responseJson) = await _api.SubmitDocumentsDetailedAsync(
            new DocumentSubmissionPackage { Documents = { Invoice("INV-A-1", "100200300", "400500600", issued) } }, token, "1.0", Env);
        var uuid = Assert.Single(res.AcceptedDocuments!).Uuid;
        Assert.Empty(res.RejectedDocuments!);
        Assert.Equal("INV-A-1", res.AcceptedDocuments![0].InternalId);
        Assert.False(string.IsNullOrEmpty(res.SubmissionId));
        Assert.Contains("\"internalID\":\"INV-A-1\"", requestJson);
        Assert.Contains(uuid, responseJson);

        // Reads page 1 with a size of 100, so the new uuid must fall within the first 100 records.
        // Other tests in the collection add documents too.
        Assert.Contains(await _api.GetRecentDocumentsAsync(token, "1.0", Env, 1, 100), d => d.Uuid == uuid && d.Status == "Valid");
        // Assert.Single below holds only while no other test issues invoices from 100200300. The
        // window runs one day either side of the issue time.
        var sent = await _api.SearchDocumentsAsync(token, "1.0", Env, null, "100200300", issued.AddDays(-1), issued.AddDays(1), "Sent", 1, 50);
        Assert.Equal(uuid, Assert.Single(sent).Uuid);
        // Searches by receiver id with no date bounds. 912 is the invoice's TotalAmount.
        var received = await _api.SearchDocumentsAsync(token, "1.0", Env, "400500600", null, null, null, "Received", 1, 50);
        Assert.Equal(912, Assert.Single(received).Total);
        // A window that starts after the issue time must find nothing, which shows the date filter
        // is applied.
        Assert.Empty(await _api.SearchDocumentsAsync(token, "1.0", Env, null, "100200300", issued.AddDays(1), issued.AddDays(2), "Sent", 1, 50));

        var (status, publicUrl, reason, _) = await _api.GetDocumentDetailsAsync(uuid, token, "1.0", Env);
        Assert.Equal("Valid", status);
        Assert.Contains(uuid, publicUrl);
        Assert.Null(reason);

        using var raw = JsonDocument.Parse(await _api.GetDocumentRawJsonAsync(uuid, token, "1.0", Env));
        Assert.Equal("EG-410973742-1001", raw.RootElement.GetProperty("invoiceLines")[0].GetProperty("itemCode").GetString());

        // The PDF bytes are read as ASCII so the header, the text operator and the trailer can be
        // matched as strings.
        var pdf = Encoding.ASCII.GetString(await _api.DownloadDocumentPdfAsync(uuid, token, "1.0", Env, "ar"));
        Assert.StartsWith("%PDF-1.4", pdf);
        Assert.Contains("(Internal ID: INV-A-1) Tj", pdf);
        Assert.EndsWith("%%EOF\n", pdf);
    }

    [Fact]
    public async Task InvoiceWithoutInternalId_IsRejected()
    {
        var token = (await _api.GetInvoiceTokenAsync(ClientId, ClientSecret, Env)).AccessToken;
        // An empty internal id must be rejected. The error target names the field by its JSON
        // name, "internalID".
        var (res, _, responseJson) = await _api.SubmitDocumentsDetailedAsync(
            new DocumentSubmissionPackage { Documents = { Invoice("", "100200301", "400500601", DateTime.UtcNow) } }, token, "1.0", Env);

        Assert.Empty(res.AcceptedDocuments!);
        var rejected = Assert.Single(res.RejectedDocuments!);
        Assert.Equal("internalID", rejected.Error!.Value.GetProperty("target").GetString());
        Assert.Contains("internalID is required", responseJson);
    }

    [Fact]
    public async Task CancelAndReject_ChangeTheStateSeenInDetailsAndRecent()
    {
        var token = (await _api.GetInvoiceTokenAsync(ClientId, ClientSecret, Env)).AccessToken;
        var cancelled = await SubmitAcceptedAsync(token, Invoice("INV-C-1", "100200302", "400500602", DateTime.UtcNow));
        // Issuer and receiver are swapped relative to the first invoice.
        var rejected = await SubmitAcceptedAsync(token, Invoice("INV-C-2", "400500602", "100200302", DateTime.UtcNow));

        // The client sends "cancelled" and "rejected", and the states read back are capitalised.
        await _api.CancelOrRejectDocumentAsync(cancelled, "cancelled", "Wrong quantity", token, "1.0", Env);
        await _api.CancelOrRejectDocumentAsync(rejected, "rejected", "Goods not received", token, "1.0", Env);

        Assert.Equal("Cancelled", (await _api.GetDocumentDetailsAsync(cancelled, token, "1.0", Env)).Status);
        var recent = await _api.GetRecentDocumentsAsync(token, "1.0", Env, 1, 100);
        var rejectedRecord = Assert.Single(recent, d => d.Uuid == rejected);
        Assert.Equal("Rejected", rejectedRecord.Status);
        Assert.NotNull(rejectedRecord.RejectRequestDate);

        // Cancelling an already cancelled document must fail with 400. The client raises this as
        // an HttpRequestException that carries the status code.
        var again = await Assert.ThrowsAsync<HttpRequestException>(() => _api.CancelOrRejectDocumentAsync(cancelled, "cancelled", "Again", token, "1.0", Env));
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
    }

    [Fact]
    public async Task PosReceipt_IsAcceptedAndShowsInRecentSearchAndDetails()
    {
        // "YV200T568" is also used as the receipt's DeviceSerialNumber below.
        var token = await _api.AuthenticatePosAsync(PosClientId, PosClientSecret, "YV200T568", "Windows 11", Env, "03ac674216f3e1");
        Assert.Equal("Bearer", token.TokenType);
        var receipt = new Receipt { TotalSales = 100, NetAmount = 100, TotalAmount = 114 };
        receipt.Header.ReceiptNumber = "RCP-P-1";
        receipt.Header.DateTimeIssued = "2026-12-02T10:00:00Z";
        receipt.Seller.Rin = "100200300";
        receipt.Seller.DeviceSerialNumber = "YV200T568";
        // Writes the computed uuid into the receipt, and the server must report the same one. Do
        // not change the receipt after this call.
        var uuid = new ReceiptChainingService().ComputeAndChainUuid(receipt, "");

        // Receipt calls use API version "1.2", while invoice calls use "1.0".
        var res = await _api.SubmitReceiptsAsync(new ReceiptSubmissionPackage { Receipts = { receipt } }, token.AccessToken, "1.2", Env);
        var accepted = Assert.Single(res.AcceptedDocuments!);
        Assert.Equal(uuid, accepted.Uuid);
        Assert.Equal("RCP-P-1", accepted.InternalId);

        var recent = await _api.GetRecentReceiptsAsync(token.AccessToken, "1.2", Env, 1, 50);
        Assert.Contains(recent, r => r.Uuid == uuid && r.InternalId == "RCP-P-1" && r.Total == 114);
        // The window covers the whole issue day.
        var found = await _api.SearchReceiptsAsync(token.AccessToken, "1.2", Env, new DateTime(2026, 12, 2, 0, 0, 0, DateTimeKind.Utc), new DateTime(2026, 12, 2, 23, 59, 59, DateTimeKind.Utc), 1, 50);
        Assert.Equal(uuid, Assert.Single(found).Uuid);
        var (status, error, _) = await _api.GetReceiptDetailsAsync(uuid, token.AccessToken, "1.2", Env);
        Assert.Equal("Valid", status);
        Assert.Null(error);
    }

    [Fact]
    public async Task CodeUsageRequests_AreTheCallersOwn()
    {
        var token = (await _api.GetInvoiceTokenAsync(ClientId, ClientSecret, Env)).AccessToken;
        // Page 1 with a size of 2 must return exactly the first two codes, in this order.
        var codes = await _api.GetMyCodeUsageRequestsAsync(token, Env, 1, 2);
        Assert.Equal(new[] { "EG-410973742-1001", "EG-410973742-1002" }, codes.Select(c => c.ItemCode));
        Assert.Equal("Approved", codes[0].Status);
    }

    [Fact]
    public async Task RefusedTokensAndUnauthorizedCalls_Throw()
    {
        // An unknown client gets an OAuth "invalid_client" error, which shows up in the exception
        // message.
        var unknown = await Assert.ThrowsAsync<HttpRequestException>(() => _api.GetInvoiceTokenAsync("unknown-client", ClientSecret, Env));
        Assert.Contains("invalid_client", unknown.Message);

        // An empty device serial is refused with 400.
        var noSerial = await Assert.ThrowsAsync<HttpRequestException>(() => _api.AuthenticatePosAsync(PosClientId, PosClientSecret, "", "Windows 11", Env));
        Assert.Equal(HttpStatusCode.BadRequest, noSerial.StatusCode);

        // A token the stub never issued gives 401.
        var unauthorized = await Assert.ThrowsAsync<HttpRequestException>(() => _api.GetRecentDocumentsAsync("not-a-token", "1.0", Env));
        Assert.Equal(HttpStatusCode.Unauthorized, unauthorized.StatusCode);

        var token = (await _api.GetInvoiceTokenAsync(ClientId, ClientSecret, Env)).AccessToken;
        // An unknown uuid gives 404.
        var missing = await Assert.ThrowsAsync<HttpRequestException>(() => _api.GetDocumentDetailsAsync("NOSUCHUUID", token, "1.0", Env));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }
}
