/*
 * Defines the root receipt object that System.Text.Json serializes, with each property mapped to a
 * fixed camelCase key. The header, document type, seller and buyer objects start as new instances,
 * as do the item and tax lists, so a fresh Receipt holds no null for any of them. Totals default
 * to zero and the payment method defaults to the cash code. The extra discount list carries its
 * own ignore condition, so it is omitted when null or empty.
 */
using System.Text.Json.Serialization;

namespace Eta.Domain.Models;

public class Receipt
{
    [JsonPropertyName("header")]
    public ReceiptHeader Header { get; set; } = new();

    [JsonPropertyName("documentType")]
    public ReceiptDocumentType DocumentType { get; set; } = new();

    [JsonPropertyName("seller")]
    public ReceiptSeller Seller { get; set; } = new();

    [JsonPropertyName("buyer")]
    public ReceiptBuyer Buyer { get; set; } = new();

    [JsonPropertyName("itemData")]
    public List<ReceiptItemData> ItemData { get; set; } = new();

    [JsonPropertyName("taxTotals")]
    public List<TaxTotal> TaxTotals { get; set; } = new();

    [JsonPropertyName("paymentMethod")]
    public string PaymentMethod { get; set; } = "C";

    [JsonPropertyName("totalSales")]
    public double TotalSales { get; set; } = 0;

    [JsonPropertyName("totalCommercialDiscount")]
    public double TotalCommercialDiscount { get; set; } = 0;

    [JsonPropertyName("totalItemsDiscount")]
    public double TotalItemsDiscount { get; set; } = 0;

    private List<DiscountData>? _extraReceiptDiscountData;
    [JsonPropertyName("extraReceiptDiscountData")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DiscountData>? ExtraReceiptDiscountData
    {
        // An empty list reads back as null so WhenWritingNull drops the key. For example,
        // assigning an empty list still stores that list in the field, but no
        // extraReceiptDiscountData key is written.
        get => (_extraReceiptDiscountData == null || _extraReceiptDiscountData.Count == 0) ? null : _extraReceiptDiscountData;
        set => _extraReceiptDiscountData = value;
    }

    [JsonPropertyName("netAmount")]
    public double NetAmount { get; set; } = 0;

    [JsonPropertyName("feesAmount")]
    public double FeesAmount { get; set; } = 0;

    [JsonPropertyName("totalAmount")]
    public double TotalAmount { get; set; } = 0;

    [JsonPropertyName("adjustment")]
    public double Adjustment { get; set; } = 0;

    /// <summary>
    /// Optional contractor block.
    /// </summary>
    [JsonPropertyName("contractor")]
    public ReceiptContractor? Contractor { get; set; }

    /// <summary>
    /// Optional beneficiary block.
    /// </summary>
    [JsonPropertyName("beneficiary")]
    public ReceiptBeneficiary? Beneficiary { get; set; }
}
