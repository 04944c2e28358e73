using System.Text.Json.Serialization;

namespace Eta.Domain.Models;

/// <summary>
/// JSON keys are lower-case; Amount and Rate default to zero when the key is absent.
/// </summary>
public class ReceiptContractor
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("amount")]
    public double Amount { get; set; } = 0;

    [JsonPropertyName("rate")]
    public double Rate { get; set; } = 0;
}
