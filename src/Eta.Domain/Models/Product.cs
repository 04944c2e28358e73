namespace Eta.Domain.Models;

/// <summary>
/// Catalogue item with default unit EA/Each and tax T1/V009 at 14%.
/// </summary>
public class Product
{
    public int Id { get; set; }

    public string RowCode { get; set; } = "";

    // ---------- ItemData equivalents ----------
    public string ItemCode { get; set; } = "";
    /// <summary>
    /// Defaults to EGS. Change it together with ItemCode, since the pair identifies the item.
    /// </summary>
    public string ItemCodeType { get; set; } = "EGS";
    public string DescriptionArabic { get; set; } = "";
    public string DescriptionEnglish { get; set; } = "";
    
    /// <summary>
    /// Additional codeName field.
    /// </summary>
    public string CodeName { get; set; } = "";
    
    /// <summary>
    /// Additional codeNameAr field.
    /// </summary>
    public string CodeNameAr { get; set; } = "";
    
    /// <summary>
    /// Additional parentCodeLookupValue field.
    /// </summary>
    public string ParentCodeLookupValue { get; set; } = "";

    public string UnitCode { get; set; } = "EA";
    public string UnitDescEn { get; set; } = "Each";
    public string UnitDescAr { get; set; } = "قطعة";

    /// <summary>
    /// Price and TaxRate are doubles, so sums can carry binary rounding error.
    /// </summary>
    public double Price { get; set; }

    // flags
    public string RegistrationTaxFlag { get; set; } = "";

    // -------- nested Tax --------
    public string TaxType { get; set; } = "T1";
    public string TaxSubType { get; set; } = "V009";
    /// <summary>
    /// TaxDescription shows the exempt text only when the rate is exactly 0. A rate of 0.5 shows as
    /// "T1 - 0.5%".
    /// </summary>
    public double TaxRate { get; set; } = 14;

    // -------- helper getters for UI convenience --------
    public string TaxDescription => TaxRate != 0 ? $"{TaxType} - {TaxRate}%" : "معفى من الضريبة";

    /// <summary>
    /// Gets the display text for the Product dropdown: the Arabic description followed by the item code.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string DisplayText
    {
        // A blank or whitespace ItemCode drops the brackets and returns the Arabic description
        // alone.
        get
        {
            if (!string.IsNullOrWhiteSpace(ItemCode))
            {
                return $"{DescriptionArabic} [{ItemCode}]";
            }
            return DescriptionArabic;
        }
    }
}
