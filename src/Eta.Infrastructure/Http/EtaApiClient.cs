/*
 * Wraps the ETA identity and invoicing HTTP endpoints: it gets client-credentials tokens, submits
 * document and receipt packages, lists, searches and reads documents and receipts, downloads PDFs
 * and changes a document's state. Each call builds an absolute URL from IdBaseUrl or ApiBaseUrl
 * for the chosen environment. Calls to the invoicing API attach a bearer token through Authorized,
 * while token requests carry the credentials in a form body. Nearly all calls go through
 * SendAsync, which turns a non-success status into an HttpRequestException carrying the status
 * code and body; DownloadDocumentPdfAsync makes the same check itself because it needs bytes.
 * Responses are read into the small classes declared here or through JsonDocument helpers that
 * tolerate missing or oddly typed properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Eta.Domain.Models;
using Eta.Domain.Enums;
using Eta.Core.Serialization;

namespace Eta.Infrastructure.Http
{
    /// <summary>
    /// Token payload from the /connect/token call; the JSON names are mapped explicitly because the
    /// service uses snake_case. ExpiresIn is the lifetime in seconds as OAuth 2.0 defines it, and
    /// it is not turned into an expiry time here.
    /// </summary>
    public class EtaTokenResponse
    {
        [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
        [JsonPropertyName("token_type")] public string TokenType { get; set; } = "Bearer";
        [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
        [JsonPropertyName("scope")] public string? Scope { get; set; }
    }

    /// <summary>
    /// Result of a document or receipt submission; any of the three properties can be null when the
    /// service omits it, so callers use null-conditional access.
    /// </summary>
    public class DocumentSubmissionResponse
    {
        [JsonPropertyName("submissionId")] public string? SubmissionId { get; set; }
        [JsonPropertyName("acceptedDocuments")] public List<AcceptedDocumentRecord>? AcceptedDocuments { get; set; }
        [JsonPropertyName("rejectedDocuments")] public List<RejectedDocumentRecord>? RejectedDocuments { get; set; }
    }

    public class AcceptedDocumentRecord
    {
        [JsonPropertyName("uuid")] public string Uuid { get; set; } = "";
        [JsonPropertyName("longId")] public string? LongId { get; set; }
        [JsonPropertyName("internalId")] public string? InternalId { get; set; }
        /// <summary>
        /// Alias for InternalId. The setter stores receiptNumber only while InternalId is still
        /// null, so a non-null internalId wins whichever of the two comes first in the JSON. A
        /// receipt response that carries only receiptNumber still fills InternalId.
        /// </summary>
        [JsonPropertyName("receiptNumber")] public string? ReceiptNumber { get => InternalId; set => InternalId ??= value; }
        [JsonPropertyName("hashKey")] public string? HashKey { get; set; }
    }

    public class RejectedDocumentRecord
    {
        [JsonPropertyName("internalId")] public string? InternalId { get; set; }
        [JsonPropertyName("receiptNumber")] public string? ReceiptNumber { get => InternalId; set => InternalId ??= value; }
        /// <summary>
        /// Kept as a raw JsonElement, so the error reaches callers unchanged whatever its shape; it
        /// is null when the property is absent.
        /// </summary>
        [JsonPropertyName("error")] public JsonElement? Error { get; set; }
    }

    /// <summary>
    /// Client of the ETA identity service and the e-invoicing / e-receipt APIs.
    /// Base addresses follow <see cref="EtaEnvironment"/>; the environment variables
    /// ETA_ID_BASE_URL and ETA_API_BASE_URL override both (e.g. to reach a local stand-in).
    /// </summary>
    public class EtaApiClient
    {
        /// <summary>
        /// Shared by every call. An injected client is used as is; otherwise one is created with a
        /// 100-second timeout. BaseAddress is never set, since each request gets an absolute URL.
        /// </summary>
        private readonly HttpClient _http;

        public EtaApiClient(HttpClient? httpClient = null)
        {
            _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        }

        /// <summary>
        /// A non-empty ETA_ID_BASE_URL wins over the environment choice. The trailing-slash trim
        /// lets /connect/token be appended without a doubled slash.
        /// </summary>
        private static string IdBaseUrl(EtaEnvironment env) =>
            (Environment.GetEnvironmentVariable("ETA_ID_BASE_URL") is { Length: > 0 } url ? url
                : env == EtaEnvironment.Production ? "https://id.eta.gov.eg" : "https://id.preprod.eta.gov.eg").TrimEnd('/');

        /// <summary>
        /// Same rule as IdBaseUrl, for the API host: when ETA_API_BASE_URL is set it applies to
        /// Production and Preproduction alike.
        /// </summary>
        private static string ApiBaseUrl(EtaEnvironment env) =>
            (Environment.GetEnvironmentVariable("ETA_API_BASE_URL") is { Length: > 0 } url ? url
                : env == EtaEnvironment.Production ? "https://api.invoicing.eta.gov.eg" : "https://api.preprod.invoicing.eta.gov.eg").TrimEnd('/');

        /// <summary>
        /// Invoice-side token: the scope defaults to InvoicingAPI and no extra headers are sent.
        /// </summary>
        public Task<EtaTokenResponse> GetInvoiceTokenAsync(string clientId, string clientSecret, EtaEnvironment env, string? scope = null) =>
            RequestTokenAsync(clientId, clientSecret, env, scope ?? "InvoicingAPI", null);

        /// <summary>
        /// POS token: no scope is sent. The device serial and OS version travel as the posserial
        /// and pososversion headers, with null sent as an empty value, and presharedkey is added
        /// only for a non-blank key.
        /// </summary>
        public Task<EtaTokenResponse> AuthenticatePosAsync(string clientId, string clientSecret, string posSerial, string posOsVersion, EtaEnvironment env, string? presharedKey = null)
        {
            var headers = new Dictionary<string, string> { ["posserial"] = posSerial ?? "", ["pososversion"] = posOsVersion ?? "" };
            if (!string.IsNullOrWhiteSpace(presharedKey)) headers["presharedkey"] = presharedKey;
            return RequestTokenAsync(clientId, clientSecret, env, null, headers);
        }

        /// <summary>
        /// Posts a form-encoded client_credentials grant. A null client id or secret is sent as an
        /// empty field instead of failing locally, so bad settings show up as an error status
        /// thrown by SendAsync.
        /// </summary>
        private async Task<EtaTokenResponse> RequestTokenAsync(string clientId, string clientSecret, EtaEnvironment env, string? scope, Dictionary<string, string>? headers)
        {
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = clientId ?? "",
                ["client_secret"] = clientSecret ?? ""
            };
            // scope is left out entirely when null, which is the POS path.
            if (scope != null) form["scope"] = scope;
            using var req = new HttpRequestMessage(HttpMethod.Post, IdBaseUrl(env) + "/connect/token") { Content = new FormUrlEncodedContent(form) };
            // TryAddWithoutValidation passes the custom POS header names and values through
            // without the header validation that Headers.Add applies.
            foreach (var h in headers ?? new()) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
            string body = await SendAsync(req);
            // A body that is the JSON literal null deserializes to null and is reported as an
            // empty response; an empty or malformed body makes Deserialize throw JsonException
            // instead.
            return JsonSerializer.Deserialize<EtaTokenResponse>(body) ?? throw new InvalidOperationException("Empty token response from ETA identity service.");
        }

        /// <summary>
        /// Short form that drops the request and response JSON returned by the detailed variant.
        /// </summary>
        public async Task<DocumentSubmissionResponse> SubmitDocumentsAsync(DocumentSubmissionPackage package, string accessToken, string? documentTypeVersion, EtaEnvironment env) =>
            (await SubmitDocumentsDetailedAsync(package, accessToken, documentTypeVersion, env)).Response;

        /// <summary>
        /// Returns the exact JSON sent and received together with the parsed result, so callers can
        /// store both.
        /// </summary>
        public Task<(DocumentSubmissionResponse Response, string RequestPayloadJson, string ResponsePayloadJson)> SubmitDocumentsDetailedAsync(DocumentSubmissionPackage package, string accessToken, string? documentTypeVersion, EtaEnvironment env) =>
            SubmitAsync(package, "/api/v1/documentsubmissions", accessToken, env);

        public async Task<DocumentSubmissionResponse> SubmitReceiptsAsync(ReceiptSubmissionPackage package, string accessToken, string? documentTypeVersion, EtaEnvironment env) =>
            (await SubmitReceiptsDetailedAsync(package, accessToken, documentTypeVersion, env)).Response;

        public Task<(DocumentSubmissionResponse Response, string RequestPayloadJson, string ResponsePayloadJson)> SubmitReceiptsDetailedAsync(ReceiptSubmissionPackage package, string accessToken, string? documentTypeVersion, EtaEnvironment env) =>
            SubmitAsync(package, "/api/v1/receiptsubmissions", accessToken, env);

        /// <summary>
        /// Shared by both submission paths. The package is serialized once with
        /// EtaJsonOptions.Relaxed, and that same string is both sent and returned, so a stored
        /// request payload matches what was submitted. A successful body of JSON null becomes an
        /// empty DocumentSubmissionResponse, with SubmissionId and both lists null.
        /// </summary>
        private async Task<(DocumentSubmissionResponse Response, string RequestPayloadJson, string ResponsePayloadJson)> SubmitAsync<T>(T package, string path, string accessToken, EtaEnvironment env)
        {
            string requestJson = JsonSerializer.Serialize(package, EtaJsonOptions.Relaxed);
            using var req = Authorized(HttpMethod.Post, ApiBaseUrl(env) + path, accessToken);
            req.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");
            string responseJson = await SendAsync(req);
            var response = JsonSerializer.Deserialize<DocumentSubmissionResponse>(responseJson) ?? new DocumentSubmissionResponse();
            return (response, requestJson, responseJson);
        }

        /// <summary>
        /// pageNo and pageSize go into the query unchecked; GetListAsync reads the array from the
        /// result property.
        /// </summary>
        public Task<List<EtaDocumentSummaryRecord>> GetRecentDocumentsAsync(string accessToken, string? documentTypeVersion, EtaEnvironment env, int pageNo = 1, int pageSize = 50) =>
            GetListAsync(ApiBaseUrl(env) + $"/api/v1.0/documents/recent?pageNo={pageNo}&pageSize={pageSize}", accessToken, "result");

        public Task<List<EtaDocumentSummaryRecord>> SearchDocumentsAsync(string accessToken, string? documentTypeVersion, EtaEnvironment env, string? receiverId, string? issuerId,
            DateTime? issueDateFrom, DateTime? issueDateTo, string? direction, int pageNo = 1, int pageSize = 50)
        {
            // The paging parameters are always sent. Each optional filter is appended only when it
            // has a value, with strings escaped and dates passed through IsoUtc.
            var query = new List<string> { $"pageNo={pageNo}", $"pageSize={pageSize}" };
            if (issueDateFrom.HasValue) query.Add("issueDateFrom=" + IsoUtc(issueDateFrom.Value));
            if (issueDateTo.HasValue) query.Add("issueDateTo=" + IsoUtc(issueDateTo.Value));
            if (!string.IsNullOrWhiteSpace(direction)) query.Add("direction=" + Uri.EscapeDataString(direction));
            if (!string.IsNullOrWhiteSpace(receiverId)) query.Add("receiverId=" + Uri.EscapeDataString(receiverId));
            if (!string.IsNullOrWhiteSpace(issuerId)) query.Add("issuerId=" + Uri.EscapeDataString(issuerId));
            return GetListAsync(ApiBaseUrl(env) + "/api/v1.0/documents/search?" + string.Join("&", query), accessToken, "result");
        }

        /// <summary>Returns the document's status, public URL, the first validation error (if any) and the raw details JSON.</summary>
        public async Task<(string? Status, string? PublicUrl, string? RejectionReason, string RawJson)> GetDocumentDetailsAsync(string uuid, string accessToken, string? documentTypeVersion, EtaEnvironment env)
        {
            // The uuid is escaped as a path segment, so a value containing a slash cannot change
            // the route.
            string json = await GetStringAsync(ApiBaseUrl(env) + $"/api/v1.0/documents/{Uri.EscapeDataString(uuid)}/details", accessToken);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // status and publicUrl come back null when they are missing or not strings; the raw
            // JSON is returned too, so callers keep the full details.
            return (Str(root, "status"), Str(root, "publicUrl"), FirstValidationError(root), json);
        }

        public Task<string> GetDocumentRawJsonAsync(string uuid, string accessToken, string? documentTypeVersion, EtaEnvironment env) =>
            GetStringAsync(ApiBaseUrl(env) + $"/api/v1.0/documents/{Uri.EscapeDataString(uuid)}/raw", accessToken);

        public async Task<byte[]> DownloadDocumentPdfAsync(string uuid, string accessToken, string? documentTypeVersion, EtaEnvironment env, string language = "ar")
        {
            // Bypasses SendAsync because the body is binary, and reading it as a string would
            // corrupt the PDF.
            using var req = Authorized(HttpMethod.Get, ApiBaseUrl(env) + $"/api/v1.0/documents/{Uri.EscapeDataString(uuid)}/pdf", accessToken);
            // ParseAdd throws FormatException for an invalid Accept-Language value; the default
            // asks for the Arabic rendering.
            req.Headers.AcceptLanguage.ParseAdd(language);
            using var res = await _http.SendAsync(req);
            // Same error form as SendAsync, but the body is read as text only on failure.
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"ETA API error {(int)res.StatusCode} ({res.StatusCode}): {await res.Content.ReadAsStringAsync()}", null, res.StatusCode);
            return await res.Content.ReadAsByteArrayAsync();
        }

        /// <summary>Requests cancellation (issuer) or rejection (receiver) of a document: status is "cancelled" or "rejected".</summary>
        public async Task CancelOrRejectDocumentAsync(string uuid, string status, string reason, string accessToken, string? documentTypeVersion, EtaEnvironment env)
        {
            using var req = Authorized(HttpMethod.Put, ApiBaseUrl(env) + $"/api/v1.0/documents/state/{Uri.EscapeDataString(uuid)}/state", accessToken);
            // JsonContent.Create writes a body with status and reason fields. The status string is
            // sent as given.
            req.Content = JsonContent.Create(new { status, reason });
            // The response body is discarded; a failure status still throws from SendAsync.
            await SendAsync(req);
        }

        /// <summary>
        /// Receipt endpoints use PascalCase paging names and return their list under receipts
        /// instead of result.
        /// </summary>
        public Task<List<EtaDocumentSummaryRecord>> GetRecentReceiptsAsync(string accessToken, string? documentTypeVersion, EtaEnvironment env, int pageNo = 1, int pageSize = 50) =>
            GetListAsync(ApiBaseUrl(env) + $"/api/v1/receipts/recent?PageNo={pageNo}&PageSize={pageSize}", accessToken, "receipts");

        public Task<List<EtaDocumentSummaryRecord>> SearchReceiptsAsync(string accessToken, string? documentTypeVersion, EtaEnvironment env, DateTime? dateFrom, DateTime? dateTo, int pageNo = 1, int pageSize = 50)
        {
            // Direction is fixed to Submitted, so only that direction is searched; the dates go
            // out in the same escaped UTC form as for documents.
            var query = new List<string> { "Direction=Submitted", $"PageNo={pageNo}", $"PageSize={pageSize}" };
            if (dateFrom.HasValue) query.Add("DateTimeIssuedFrom=" + IsoUtc(dateFrom.Value));
            if (dateTo.HasValue) query.Add("DateTimeIssuedTo=" + IsoUtc(dateTo.Value));
            return GetListAsync(ApiBaseUrl(env) + "/api/v1/receipts/search?" + string.Join("&", query), accessToken, "receipts");
        }

        /// <summary>Returns the receipt's status, the first validation error (if any) and the raw details JSON.</summary>
        public async Task<(string? Status, string? Error, string RawJson)> GetReceiptDetailsAsync(string uuid, string accessToken, string? documentTypeVersion, EtaEnvironment env)
        {
            string json = await GetStringAsync(ApiBaseUrl(env) + $"/api/v1/receipts/{Uri.EscapeDataString(uuid)}/details", accessToken);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Uses the nested receipt object when it is present and is an object, otherwise the
            // root, so both response shapes yield a status and an error.
            var receipt = root.TryGetProperty("receipt", out var r) && r.ValueKind == JsonValueKind.Object ? r : root;
            return (Str(receipt, "status"), FirstValidationError(receipt), json);
        }

        public async Task<List<EtaCodeItemRecord>> GetMyCodeUsageRequestsAsync(string accessToken, EtaEnvironment env, int pageNo = 1, int pageSize = 100)
        {
            string json = await GetStringAsync(ApiBaseUrl(env) + $"/api/v1.0/codetypes/requests/my?PageNumber={pageNo}&PageSize={pageSize}", accessToken);
            // A null Result or a JSON null body gives an empty list instead of null.
            return JsonSerializer.Deserialize<EtaCodeUsageRequestsResponse>(json)?.Result ?? new List<EtaCodeItemRecord>();
        }

        /// <summary>
        /// Reads the array under listProperty; a missing property or a non-array value gives an
        /// empty list, not an error. Each element is deserialized with default options, and an
        /// empty InternalId is filled from the element's receiptNumber string, so document and
        /// receipt records share one identifier field.
        /// </summary>
        private async Task<List<EtaDocumentSummaryRecord>> GetListAsync(string url, string accessToken, string listProperty)
        {
            string json = await GetStringAsync(url, accessToken);
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty(listProperty, out var list) || list.ValueKind != JsonValueKind.Array)
                return new List<EtaDocumentSummaryRecord>();
            return list.EnumerateArray().Select(e =>
            {
                var rec = e.Deserialize<EtaDocumentSummaryRecord>() ?? new EtaDocumentSummaryRecord();
                if (string.IsNullOrEmpty(rec.InternalId)) rec.InternalId = Str(e, "receiptNumber") ?? "";
                return rec;
            }).ToList();
        }

        private async Task<string> GetStringAsync(string url, string accessToken)
        {
            using var req = Authorized(HttpMethod.Get, url, accessToken);
            return await SendAsync(req);
        }

        /// <summary>
        /// The caller owns the returned request and disposes it with using.
        /// </summary>
        private static HttpRequestMessage Authorized(HttpMethod method, string url, string accessToken)
        {
            var req = new HttpRequestMessage(method, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            return req;
        }

        /// <summary>
        /// The body is read before the status check so that the error message includes the
        /// service's reply. The thrown HttpRequestException carries StatusCode, so callers can
        /// branch on, for example, 401 versus 400.
        /// </summary>
        private async Task<string> SendAsync(HttpRequestMessage req)
        {
            using var res = await _http.SendAsync(req);
            string body = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"ETA API error {(int)res.StatusCode} ({res.StatusCode}): {body}", null, res.StatusCode);
            return body;
        }

        /// <summary>
        /// Converts to UTC first (Local and Unspecified kinds are treated as local time), then
        /// escapes the text, so the colons of the time go out as %3A in the query string.
        /// </summary>
        private static string IsoUtc(DateTime value) =>
            Uri.EscapeDataString(value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"));

        /// <summary>
        /// Returns a value only for a string-typed property of an object. Numbers, nulls and
        /// missing names give null, and a non-object element never throws.
        /// </summary>
        private static string? Str(JsonElement obj, string name) =>
            obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>
        /// Walks validationResults.validationSteps in order and returns the first step whose error
        /// yields any text. For a step whose error has error "A" and an innerError array holding
        /// one entry with error "B" and one without, the result is "A; B". A step without an error
        /// object, or whose messages are all empty, is skipped. The method returns null when no
        /// step qualifies or the structure is absent.
        /// </summary>
        private static string? FirstValidationError(JsonElement obj)
        {
            if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty("validationResults", out var vr) || vr.ValueKind != JsonValueKind.Object
                || !vr.TryGetProperty("validationSteps", out var steps) || steps.ValueKind != JsonValueKind.Array)
                return null;
            foreach (var step in steps.EnumerateArray())
            {
                if (!step.TryGetProperty("error", out var err) || err.ValueKind != JsonValueKind.Object) continue;
                var messages = new List<string?> { Str(err, "error") };
                if (err.TryGetProperty("innerError", out var inner) && inner.ValueKind == JsonValueKind.Array)
                    messages.AddRange(inner.EnumerateArray().Select(i => Str(i, "error")));
                var message = string.Join("; ", messages.Where(m => !string.IsNullOrEmpty(m)));
                if (message.Length > 0) return message;
            }
            return null;
        }
    }
}
