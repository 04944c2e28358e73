/*
 * Plain classes that System.Text.Json fills from JSON and writes back to JSON, matching each
 * property to the key named in its JsonPropertyName attribute. The two response wrappers each hold
 * a "result" list of records, and a tax type record nests its own list of sub-type records. Dates
 * stay as raw strings and are never parsed here.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Eta.Infrastructure.Http;

/// <summary>
/// Non-nullable strings start as "", so a key missing from the JSON leaves an empty string rather
/// than null.
/// </summary>
public class EtaDocumentSummaryRecord
{
    [JsonPropertyName("submissionUUID")]
    public string SubmissionUuid { get; set; } = "";

    [JsonPropertyName("uuid")]
    public string Uuid { get; set; } = "";

    [JsonPropertyName("internalId")]
    public string InternalId { get; set; } = "";

    [JsonPropertyName("issuerId")]
    public string IssuerId { get; set; } = "";

    [JsonPropertyName("issuerName")]
    public string IssuerName { get; set; } = "";

    [JsonPropertyName("receiverId")]
    public string ReceiverId { get; set; } = "";

    [JsonPropertyName("receiverName")]
    public string ReceiverName { get; set; } = "";

    [JsonPropertyName("typeName")]
    public string? TypeName { get; set; }

    [JsonPropertyName("documentTypeName")]
    public string? DocumentTypeName { get; set; }

    [JsonPropertyName("typeVersionName")]
    public string? TypeVersionName { get; set; }

    [JsonPropertyName("dateTimeIssued")]
    public string DateTimeIssued { get; set; } = "";

    [JsonPropertyName("dateTimeReceived")]
    public string? DateTimeReceived { get; set; }

    /// <summary>
    /// Amounts are doubles, so decimal values may carry binary rounding.
    /// </summary>
    [JsonPropertyName("totalSales")]
    public double TotalSales { get; set; }

    [JsonPropertyName("totalDiscount")]
    public double TotalDiscount { get; set; }

    [JsonPropertyName("netAmount")]
    public double NetAmount { get; set; }

    [JsonPropertyName("total")]
    public double Total { get; set; }

    /// <summary>
    /// Reads and writes Total, so "total" and "totalAmount" share one value; if both keys appear,
    /// the one later in the JSON wins, and serializing writes both with the same number.
    /// </summary>
    [JsonPropertyName("totalAmount")]
    public double TotalAmount { get => Total; set => Total = value; }

    /// <summary>
    /// A record whose JSON has no "status" key keeps "Valid".
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "Valid";

    [JsonPropertyName("cancelRequestDate")]
    public string? CancelRequestDate { get; set; }

    [JsonPropertyName("rejectRequestDate")]
    public string? RejectRequestDate { get; set; }
}

public class EtaRecentDocumentsResponse
{
    /// <summary>
    /// Kept as a raw JsonElement, so any metadata shape is accepted without a typed model; it is
    /// null when the key is absent.
    /// </summary>
    [JsonPropertyName("metadata")]
    public JsonElement? Metadata { get; set; }

    /// <summary>
    /// Starts as an empty list, so callers can loop over it even when "result" is missing.
    /// </summary>
    [JsonPropertyName("result")]
    public List<EtaDocumentSummaryRecord> Result { get; set; } = [];
}

public class EtaCodeItemRecord
{
    [JsonPropertyName("codeUsageRequestId")]
    public long? CodeUsageRequestId { get; set; }

    /// <summary>
    /// Holds "EGS" unless the JSON supplies another value.
    /// </summary>
    [JsonPropertyName("codeTypeName")]
    public string CodeTypeName { get; set; } = "EGS";

    [JsonPropertyName("itemCode")]
    public string ItemCode { get; set; } = "";

    [JsonPropertyName("codeNamePrimaryLang")]
    public string? CodeNamePrimaryLang { get; set; }

    [JsonPropertyName("codeNameSecondaryLang")]
    public string? CodeNameSecondaryLang { get; set; }

    [JsonPropertyName("parentCode")]
    public string? ParentCode { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("activeFrom")]
    public string? ActiveFrom { get; set; }
}

public class EtaCodeUsageRequestsResponse
{
    [JsonPropertyName("result")]
    public List<EtaCodeItemRecord> Result { get; set; } = [];
}

public class EtaTaxSubTypeRecord
{
    [JsonPropertyName("subTypeId")]
    public string SubTypeId { get; set; } = "";

    [JsonPropertyName("descEn")]
    public string? DescEn { get; set; }

    [JsonPropertyName("descAr")]
    public string? DescAr { get; set; }

    [JsonPropertyName("taxType")]
    public string TaxType { get; set; } = "";
}

public class EtaTaxTypeRecord
{
    [JsonPropertyName("taxType")]
    public string TaxType { get; set; } = "";

    [JsonPropertyName("descEn")]
    public string? DescEn { get; set; }

    [JsonPropertyName("descAr")]
    public string? DescAr { get; set; }

    /// <summary>
    /// Nullable with no default, so it stays null when "subTypes" is absent, unlike the result
    /// lists above.
    /// </summary>
    [JsonPropertyName("subTypes")]
    public List<EtaTaxSubTypeRecord>? SubTypes { get; set; }
}
