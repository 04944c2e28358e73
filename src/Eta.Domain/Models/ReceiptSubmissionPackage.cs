using System.Text.Json.Serialization;

namespace Eta.Domain.Models;

/// <summary>
/// Envelope containing an array of receipts.
/// </summary>
public class ReceiptSubmissionPackage
{
    /// <summary>
    /// An empty list by default, so it serializes as an empty "receipts" array.
    /// </summary>
    [JsonPropertyName("receipts")]
    public List<Receipt> Receipts { get; set; } = new();
}
