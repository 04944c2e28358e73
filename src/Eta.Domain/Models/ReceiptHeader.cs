/*
 * Holds the receipt header fields under fixed JSON keys. Issue time, receipt number, uuid and
 * previous uuid are plain strings that default to empty and have no ignore condition of their own.
 * The optional reference and order fields share one pattern: the setter trims the input and stores
 * null for blank text, the getter repeats the blank check, and WhenWritingNull then drops the key.
 * Currency defaults to EGP, while the exchange rate and both weights default to zero.
 */
using System.Text.Json.Serialization;

namespace Eta.Domain.Models;

public class ReceiptHeader
{
    [JsonPropertyName("dateTimeIssued")]
    public string DateTimeIssued { get; set; } = "";

    [JsonPropertyName("receiptNumber")]
    public string ReceiptNumber { get; set; } = "";

    [JsonPropertyName("uuid")]
    public string Uuid { get; set; } = "";

    private string? _referenceOldUuid;
    [JsonPropertyName("referenceOldUUID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReferenceOldUuid
    {
        // For example, setting " abc " stores "abc", while setting "  " stores null, so no
        // referenceOldUUID key is written.
        get => string.IsNullOrWhiteSpace(_referenceOldUuid) ? null : _referenceOldUuid.Trim();
        set => _referenceOldUuid = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Has no ignore condition, so unlike the reference uuids it stays in the output even when
    /// empty.
    /// </summary>
    [JsonPropertyName("previousUUID")]
    public string PreviousUuid { get; set; } = "";

    [JsonPropertyName("currency")]
    public string Currency { get; set; } = "EGP";

    [JsonPropertyName("exchangeRate")]
    public double ExchangeRate { get; set; } = 0;

    private string? _sOrderNameCode;
    [JsonPropertyName("sOrderNameCode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SOrderNameCode
    {
        get => string.IsNullOrWhiteSpace(_sOrderNameCode) ? null : _sOrderNameCode.Trim();
        set => _sOrderNameCode = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private string? _orderDeliveryMode;
    /// <summary>
    /// The JSON key is spelled "orderdeliveryMode" with a lower-case d, unlike the property name;
    /// editing it changes the key in the output.
    /// </summary>
    [JsonPropertyName("orderdeliveryMode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OrderDeliveryMode
    {
        get => string.IsNullOrWhiteSpace(_orderDeliveryMode) ? null : _orderDeliveryMode.Trim();
        set => _orderDeliveryMode = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    [JsonPropertyName("grossWeight")]
    public double GrossWeight { get; set; } = 0;

    [JsonPropertyName("netWeight")]
    public double NetWeight { get; set; } = 0;

    private string? _referenceUuid;
    [JsonPropertyName("referenceUUID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReferenceUuid
    {
        get => string.IsNullOrWhiteSpace(_referenceUuid) ? null : _referenceUuid.Trim();
        set => _referenceUuid = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private string? _documentUseReason;
    [JsonPropertyName("documentUseReason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DocumentUseReason
    {
        get => string.IsNullOrWhiteSpace(_documentUseReason) ? null : _documentUseReason.Trim();
        set => _documentUseReason = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
