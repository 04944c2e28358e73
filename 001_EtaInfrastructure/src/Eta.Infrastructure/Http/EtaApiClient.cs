using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Eta.Domain.Models;
using Eta.Domain.Enums;

namespace Eta.Infrastructure.Http
{
    public class EtaTokenResponse
    {
        [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
        [JsonPropertyName("token_type")] public string TokenType { get; set; } = "Bearer";
        [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
        [JsonPropertyName("scope")] public string? Scope { get; set; }
    }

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
        [JsonPropertyName("hashKey")] public string? HashKey { get; set; }
    }

    public class RejectedDocumentRecord
    {
        [JsonPropertyName("internalId")] public string? InternalId { get; set; }
        [JsonPropertyName("error")] public JsonElement? Error { get; set; }
    }
}
