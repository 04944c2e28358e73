/*
 * Reads invoice or receipt line items from the first worksheet of an Excel workbook and checks
 * each data row, returning one ExcelRowValidationResult per reported row inside an
 * ExcelImportResult. Both import methods follow the same path. They skip the header row, read
 * fixed cell positions and fill in defaults. They collect every error message instead of stopping
 * at the first one, then compute a rounded line total. The domain item is built only when the row
 * has no errors. Invoice lines are also passed to a shared TaxCascadeCalculator after they are
 * built, and the column positions must match the sheets written by ExcelTemplateService.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Eta.Core.Calculators;
using Eta.Domain.Models;

namespace Eta.Infrastructure.Excel;

/// <summary>
/// Per-row outcome for display: the values as parsed, every validation message, and the domain item
/// only when IsValid is true. A failed numeric parse leaves Quantity, UnitPrice, Discount or
/// TaxRate at 0, and Total is filled in even for invalid rows.
/// </summary>
public class ExcelRowValidationResult<T>
{
    public int RowNumber { get; set; }
    public bool IsValid { get; set; }
    public string StatusText => IsValid ? "✅ صالح" : "❌ خطأ";
    public List<string> ErrorMessages { get; set; } = new();
    /// <summary>
    /// Joins messages in the order they were added, so two errors become "first - second"; the
    /// result is empty for a valid row.
    /// </summary>
    public string ErrorMessagesString => string.Join(" - ", ErrorMessages);
    public string ItemCode { get; set; } = "";
    public string Description { get; set; } = "";
    public double Quantity { get; set; }
    public double UnitPrice { get; set; }
    public double Discount { get; set; }
    public double TaxRate { get; set; }
    public double Total { get; set; }
    public T? ParsedItem { get; set; }
}

/// <summary>
/// Aggregate of the reported rows. The valid and invalid counts are recomputed from Rows on every
/// read, while TotalRows is set only once at the end of an import.
/// </summary>
public class ExcelImportResult<T>
{
    public int TotalRows { get; set; }
    public int ValidRowsCount => Rows.Count(r => r.IsValid);
    public int InvalidRowsCount => Rows.Count(r => !r.IsValid);
    public bool HasErrors => InvalidRowsCount > 0;
    public List<ExcelRowValidationResult<T>> Rows { get; set; } = new();
}

public class ExcelImportService
{
    /// <summary>
    /// One calculator instance is reused for every invoice line this service imports.
    /// </summary>
    private readonly TaxCascadeCalculator _taxCalc = new();

    // ── للفاتورة القياسية B2B/B2C ──────────────────
    public ExcelImportResult<InvoiceLine> ImportInvoiceLines(string filePath)
    {
        var result = new ExcelImportResult<InvoiceLine>();
        // A missing file or a workbook with no sheets returns an empty result with HasErrors
        // false. Callers cannot tell either case apart from a sheet with no data rows.
        if (!File.Exists(filePath)) return result;

        using var workbook = new XLWorkbook(filePath);
        var worksheet = workbook.Worksheets.FirstOrDefault();
        if (worksheet == null) return result;

        // With no used rows the fallback of 1 makes the loop run zero times. Row 1 is the header
        // and is never read.
        int lastRow = worksheet.LastRowUsed()?.RowNumber() ?? 1;

        for (int r = 2; r <= lastRow; r++)
        {
            var row = worksheet.Row(r);
            if (row.IsEmpty()) continue;

            // Cells are read by fixed position 1 to 9: code, code type, description, unit,
            // quantity, price, discount, tax type, tax rate. Code-like fields are upper-cased, so
            // "egs" is accepted as EGS.
            string itemCode = row.Cell(1).GetString().Trim();
            string itemType = row.Cell(2).GetString().Trim().ToUpperInvariant();
            string description = row.Cell(3).GetString().Trim();
            string unitType = row.Cell(4).GetString().Trim().ToUpperInvariant();
            string qtyRaw = row.Cell(5).GetString().Trim();
            string priceRaw = row.Cell(6).GetString().Trim();
            string discountRaw = row.Cell(7).GetString().Trim();
            string taxTypeRaw = row.Cell(8).GetString().Trim().ToUpperInvariant();
            string taxRateRaw = row.Cell(9).GetString().Trim();

            // Rows with neither a code nor a description count as blank. They are dropped without
            // being reported and do not count towards TotalRows.
            if (string.IsNullOrWhiteSpace(itemCode) && string.IsNullOrWhiteSpace(description)) continue;

            var rowResult = new ExcelRowValidationResult<InvoiceLine>
            {
                RowNumber = r,
                ItemCode = itemCode,
                Description = description
            };

            // التحققات
            if (string.IsNullOrWhiteSpace(itemCode))
                rowResult.ErrorMessages.Add("كود الصنف مطلوب ولا يمكن تركه فارغاً.");

            // An empty code type defaults to EGS; any value other than EGS or GS1 is an error.
            if (string.IsNullOrWhiteSpace(itemType)) itemType = "EGS";
            else if (itemType != "EGS" && itemType != "GS1")
                rowResult.ErrorMessages.Add("نوع الكود يجب أن يكون إما EGS أو GS1.");

            if (string.IsNullOrWhiteSpace(description))
                rowResult.ErrorMessages.Add("اسم ووصف الصنف مطلوب.");

            if (string.IsNullOrWhiteSpace(unitType)) unitType = "EA";

            double qty;
            // Each number is tried with the invariant culture first and then with the current
            // culture. When both attempts fail, TryParse leaves qty at 0, and that 0 is what gets
            // stored for display.
            if (!double.TryParse(qtyRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out qty) &&
                !double.TryParse(qtyRaw, out qty))
                rowResult.ErrorMessages.Add("قيمة الكمية غير صحيحة.");
            else if (qty <= 0)
                rowResult.ErrorMessages.Add("الكمية يجب أن تكون أكبر من صفر.");
            rowResult.Quantity = qty;

            double price;
            if (!double.TryParse(priceRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out price) &&
                !double.TryParse(priceRaw, out price))
                rowResult.ErrorMessages.Add("سعر الوحدة غير صحيح.");
            else if (price < 0)
                rowResult.ErrorMessages.Add("سعر الوحدة لا يمكن أن يكون سالباً.");
            rowResult.UnitPrice = price;

            // The discount is optional and defaults to 0. It may not exceed quantity times price,
            // and a quantity or price that failed to parse counts as 0 in that comparison.
            double discount = 0;
            if (!string.IsNullOrWhiteSpace(discountRaw))
            {
                if (!double.TryParse(discountRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out discount) &&
                    !double.TryParse(discountRaw, out discount))
                    rowResult.ErrorMessages.Add("قيمة الخصم غير صحيحة.");
                else if (discount < 0)
                    rowResult.ErrorMessages.Add("قيمة الخصم لا يمكن أن تكون سالبة.");
                else if (discount > qty * price)
                    rowResult.ErrorMessages.Add("قيمة الخصم أكبر من إجمالي سعر البند.");
            }
            rowResult.Discount = discount;

            // The tax type is not checked against any list. A blank cell becomes T1, and any other
            // text is passed through to the taxable item.
            if (string.IsNullOrWhiteSpace(taxTypeRaw)) taxTypeRaw = "T1";

            // The tax rate is a percentage and defaults to 14 when the cell is blank.
            double taxRate = 14;
            if (!string.IsNullOrWhiteSpace(taxRateRaw))
            {
                if (!double.TryParse(taxRateRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out taxRate) &&
                    !double.TryParse(taxRateRaw, out taxRate))
                    rowResult.ErrorMessages.Add("نسبة الضريبة غير صحيحة.");
                else if (taxRate < 0)
                    rowResult.ErrorMessages.Add("نسبة الضريبة لا يمكن أن تكون سالبة.");
            }
            rowResult.TaxRate = taxRate;

            // Worked example with the first template row: 2 × 45000 = 90000, minus a 1000 discount
            // = 89000, and 14% tax = 12460, so Total = 101460.
            double total = qty * price;
            double netAmount = total - discount;
            double taxAmount = netAmount * (taxRate / 100.0);
            rowResult.Total = Math.Round(netAmount + taxAmount, 2);

            // A row is valid only when no check added a message. All checks run, so one row can
            // report several errors.
            rowResult.IsValid = !rowResult.ErrorMessages.Any();

            if (rowResult.IsValid)
            {
                // The discount rate is derived from the amount: 1000 of 90000 gives 1.11. A gross
                // total of 0 gives a rate of 0 instead of dividing by zero.
                var line = new InvoiceLine
                {
                    ItemCode = itemCode,
                    ItemType = itemType,
                    Description = description,
                    UnitType = unitType,
                    Quantity = qty,
                    UnitValue = new UnitValue { AmountEgp = price, CurrencySold = "EGP" },
                    Discount = new Discount
                    {
                        Amount = discount,
                        Rate = total > 0 ? Math.Round((discount / total) * 100, 2) : 0
                    },
                    TaxableItems = new List<TaxableItem>
                    {
                        new TaxableItem
                        {
                            // The sub-type is chosen from the tax type: T1 maps to V009, T2 to
                            // Tbl01, and every other type to W001.
                            TaxType = taxTypeRaw,
                            SubType = taxTypeRaw == "T1" ? "V009" : taxTypeRaw == "T2" ? "Tbl01" : "W001",
                            Rate = taxRate,
                            Amount = Math.Round(taxAmount, 2)
                        }
                    }
                };
                // The finished line goes through the shared calculator before it is stored, so
                // ParsedItem holds whatever that call sets on the line.
                _taxCalc.CalculateLineTaxes(line);
                rowResult.ParsedItem = line;
            }

            result.Rows.Add(rowResult);
        }

        // TotalRows counts reported rows only, not every sheet row between 2 and lastRow.
        result.TotalRows = result.Rows.Count;
        return result;
    }

    // ── للإيصال (Receipt) ──────────────────
    public ExcelImportResult<ReceiptItemData> ImportReceiptLines(string filePath)
    {
        // This follows the same flow as the invoice import, but the sheet has eight columns and no
        // tax type column. Every receipt item is taxed as T1/V009 at the given rate.
        var result = new ExcelImportResult<ReceiptItemData>();
        if (!File.Exists(filePath)) return result;

        using var workbook = new XLWorkbook(filePath);
        var worksheet = workbook.Worksheets.FirstOrDefault();
        if (worksheet == null) return result;

        int lastRow = worksheet.LastRowUsed()?.RowNumber() ?? 1;
        for (int r = 2; r <= lastRow; r++)
        {
            var row = worksheet.Row(r);
            if (row.IsEmpty()) continue;

            string itemCode = row.Cell(1).GetString().Trim();
            string itemType = row.Cell(2).GetString().Trim().ToUpperInvariant();
            string description = row.Cell(3).GetString().Trim();
            string unitType = row.Cell(4).GetString().Trim().ToUpperInvariant();
            string qtyRaw = row.Cell(5).GetString().Trim();
            string priceRaw = row.Cell(6).GetString().Trim();
            string discountRaw = row.Cell(7).GetString().Trim();
            // Column 8 holds the tax rate here, one position earlier than in the invoice sheet.
            string taxRateRaw = row.Cell(8).GetString().Trim();

            if (string.IsNullOrWhiteSpace(itemCode) && string.IsNullOrWhiteSpace(description)) continue;

            var rowResult = new ExcelRowValidationResult<ReceiptItemData>
            {
                RowNumber = r,
                ItemCode = itemCode,
                Description = description
            };

            if (string.IsNullOrWhiteSpace(itemCode))
                rowResult.ErrorMessages.Add("كود الصنف مطلوب.");
            if (string.IsNullOrWhiteSpace(itemType)) itemType = "EGS";
            else if (itemType != "EGS" && itemType != "GS1")
                rowResult.ErrorMessages.Add("نوع الكود يجب أن يكون EGS أو GS1.");
            if (string.IsNullOrWhiteSpace(description))
                rowResult.ErrorMessages.Add("اسم ووصف الصنف مطلوب.");
            if (string.IsNullOrWhiteSpace(unitType)) unitType = "EA";

            double qty;
            if (!double.TryParse(qtyRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out qty) &&
                !double.TryParse(qtyRaw, out qty))
                rowResult.ErrorMessages.Add("الكمية غير صحيحة.");
            else if (qty <= 0)
                rowResult.ErrorMessages.Add("الكمية يجب أن تكون أكبر من صفر.");
            rowResult.Quantity = qty;

            double price;
            if (!double.TryParse(priceRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out price) &&
                !double.TryParse(priceRaw, out price))
                rowResult.ErrorMessages.Add("السعر غير صحيح.");
            else if (price < 0)
                rowResult.ErrorMessages.Add("السعر لا يمكن أن يكون سالباً.");
            rowResult.UnitPrice = price;

            double discount = 0;
            if (!string.IsNullOrWhiteSpace(discountRaw))
            {
                if (!double.TryParse(discountRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out discount) &&
                    !double.TryParse(discountRaw, out discount))
                    rowResult.ErrorMessages.Add("قيمة الخصم غير صحيحة.");
                else if (discount < 0)
                    rowResult.ErrorMessages.Add("قيمة الخصم لا يمكن أن تكون سالبة.");
                else if (discount > qty * price)
                    rowResult.ErrorMessages.Add("الخصم يتجاوز إجمالي الصنف.");
            }
            rowResult.Discount = discount;

            double taxRate = 14;
            if (!string.IsNullOrWhiteSpace(taxRateRaw))
            {
                if (!double.TryParse(taxRateRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out taxRate) &&
                    !double.TryParse(taxRateRaw, out taxRate))
                    rowResult.ErrorMessages.Add("نسبة الضريبة غير صحيحة.");
                else if (taxRate < 0)
                    rowResult.ErrorMessages.Add("نسبة الضريبة لا يمكن أن تكون سالبة.");
            }
            rowResult.TaxRate = taxRate;

            // Worked example with the first receipt template row: 3 × 180 = 540, minus 20 = 520,
            // and 14% tax = 72.8, so Total = 592.8.
            double totalSale = qty * price;
            double netSale = totalSale - discount;
            double taxAmount = netSale * (taxRate / 100.0);
            rowResult.Total = Math.Round(netSale + taxAmount, 2);
            rowResult.IsValid = !rowResult.ErrorMessages.Any();

            if (rowResult.IsValid)
            {
                // A commercial discount entry is attached only when the discount is above 0;
                // otherwise the list is null. TotalSale, NetSale and the tax amount are each
                // rounded to 2 places separately. Their sum can therefore differ by a rounding
                // step from Total, which was rounded once from unrounded values.
                rowResult.ParsedItem = new ReceiptItemData
                {
                    InternalCode = string.IsNullOrWhiteSpace(itemCode) ? $"ITM-{r:D2}" : itemCode,
                    ItemCode = itemCode,
                    ItemType = itemType,
                    Description = description,
                    UnitType = unitType,
                    Quantity = qty,
                    UnitPrice = price,
                    TotalSale = Math.Round(totalSale, 2),
                    CommercialDiscountData = discount > 0 ? new List<DiscountData>
                    {
                        new DiscountData { Amount = discount, Description = "خصم تجاري" }
                    } : null,
                    NetSale = Math.Round(netSale, 2),
                    TaxableItems = new List<TaxableItem>
                    {
                        new TaxableItem { TaxType = "T1", SubType = "V009", Rate = taxRate, Amount = Math.Round(taxAmount, 2) }
                    },
                    Total = rowResult.Total
                };
            }

            result.Rows.Add(rowResult);
        }

        result.TotalRows = result.Rows.Count;
        return result;
    }
}
