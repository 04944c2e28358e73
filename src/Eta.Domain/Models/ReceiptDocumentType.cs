/*
 * Carries the receipt kind code, defaulting to sale, and the type version string, defaulting to
 * "1.2".
 */
using System.Text.Json.Serialization;

namespace Eta.Domain.Models;

public class ReceiptDocumentType
{
    [JsonPropertyName("receiptType")]
    public string ReceiptType { get; set; } = "S";

    [JsonPropertyName("typeVersion")]
    public string TypeVersion { get; set; } = "1.2";
}
