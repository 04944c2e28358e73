/*
 * Describes the receipt buyer, with Type defaulting to the person code. The optional id, mobile
 * number and payment number are trimmed when set and read back as null when blank, so the
 * serializer omits them.
 */
using System.Text.Json.Serialization;

namespace Eta.Domain.Models;

public class ReceiptBuyer
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "P";

    private string? _id;
    [JsonPropertyName("id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Id
    {
        // Besides blank text, an id made only of zeros and whitespace also reads as null. For
        // example, "000 0" is stored but not written, while " 123 " is stored as "123" and written
        // as "123".
        get => (string.IsNullOrWhiteSpace(_id) || _id.All(c => c == '0' || char.IsWhiteSpace(c))) ? null : _id.Trim();
        set => _id = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    private string? _mobileNumber;
    [JsonPropertyName("mobileNumber")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MobileNumber
    {
        get => string.IsNullOrWhiteSpace(_mobileNumber) ? null : _mobileNumber.Trim();
        set => _mobileNumber = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private string? _paymentNumber;
    [JsonPropertyName("paymentNumber")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PaymentNumber
    {
        get => string.IsNullOrWhiteSpace(_paymentNumber) ? null : _paymentNumber.Trim();
        set => _paymentNumber = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
