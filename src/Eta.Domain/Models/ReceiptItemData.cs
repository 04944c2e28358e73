using System.Text.Json.Serialization;

namespace Eta.Domain.Models;

/// <summary>
/// An item that does not set them gets item type "EGS" and unit "EA".
/// </summary>
public class ReceiptItemData
{
    [JsonPropertyName("internalCode")]
    public string InternalCode { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("itemType")]
    public string ItemType { get; set; } = "EGS";

    [JsonPropertyName("itemCode")]
    public string ItemCode { get; set; } = "";

    [JsonPropertyName("unitType")]
    public string UnitType { get; set; } = "EA";

    [JsonPropertyName("quantity")]
    public double Quantity { get; set; }

    [JsonPropertyName("unitPrice")]
    public double UnitPrice { get; set; }

    [JsonPropertyName("netSale")]
    public double NetSale { get; set; }

    [JsonPropertyName("totalSale")]
    public double TotalSale { get; set; }

    [JsonPropertyName("total")]
    public double Total { get; set; }

    /// <summary>
    /// Omitted from the JSON when null, so an item without commercial discounts sends no such key
    /// at all.
    /// </summary>
    [JsonPropertyName("commercialDiscountData")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DiscountData>? CommercialDiscountData { get; set; }

    /// <summary>
    /// Starts as an empty list, so it is never null even when no taxes are added.
    /// </summary>
    [JsonPropertyName("taxableItems")]
    public List<TaxableItem> TaxableItems { get; set; } = new();
}

public class DiscountData
{
    [JsonPropertyName("amount")]
    public double Amount { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";
}
