/*
 * Builds, reads back and reports on Excel workbooks for bulk point-of-sale receipts using
 * ClosedXML, with every sheet set right-to-left. GenerateBulkReceiptTemplate writes a 20-column
 * template sheet with sample rows and a second sheet of code references. ImportBulkReceipts reads
 * the first sheet of such a workbook by column position. It groups rows into receipts by receipt
 * number, validates and prices each line, and builds Receipt objects with seller data from the
 * Branch and an optional PosDevice. ExportSubmissionResults writes one row per
 * BulkReceiptExportRecord with status-based coloring. The three methods share only the two color
 * fields, and the template's column order is the same one the import reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Eta.Domain.Models;

namespace Eta.Infrastructure.Excel
{
    public class BulkReceiptExcelService
    {
        /// <summary>
        /// Hex color used only for the title cell of the code-reference sheet.
        /// </summary>
        private static readonly string BrandOrange = "#E85523";
        /// <summary>
        /// Hex color shared by the header row of the template sheet, the section titles of the
        /// reference sheet and the header row of the export sheet.
        /// </summary>
        private static readonly string NavyDark = "#1E293B";

        /// <summary>
        /// Generates a highly styled Arabic RTL Bulk POS Receipt Template matching ETA requirements.
        /// </summary>
        public void GenerateBulkReceiptTemplate(string filePath)
        {
            // The workbook exists only inside this using block, so SaveAs must run before the
            // block ends.
            using (var workbook = new XLWorkbook())
            {
                // Sheet 1: القالب الرئيسي (Bulk Templates)
                workbook.RightToLeft = true;
                // The template sheet is added first, and ImportBulkReceipts reads only the first
                // worksheet, so this sheet must stay first for a filled template to import.
                var wsTemplate = workbook.Worksheets.Add("إيصالات_نقطة_البيع_المجمعة");
                // Sheet-level right-to-left is set as well as the workbook flag so that this
                // sheet's columns also run right to left.
                wsTemplate.RightToLeft = true;

                // Headers configuration for Bulk POS E-Receipts v1.2
                string[] headers = {
                    "رقم الإيصال (Receipt Number) *",
                    "نوع الإيصال (S=بيع / R=مرتجع)",
                    "تاريخ ووقت الإصدار (YYYY-MM-DD HH:mm)",
                    "طريقة الدفع (C=نقدي / V=فيزا / CC=بطاقة)",
                    "نوع المشتري (P=فرد / B=شركة / F=أجنبي)",
                    "رقم تسجيل/قومي المشتري (Buyer ID)",
                    "اسم المشتري / العميل",
                    "رقم الموبايل (Mobile)",
                    "كود الصنف (Item Code: EG-... أو GS1) *",
                    "نوع الكود (EGS / GS1)",
                    "اسم ووصف الصنف بالعربية (Description) *",
                    "كود الوحدة (Unit Code: EA/KGM...)",
                    "الكمية (Quantity) *",
                    "سعر الوحدة (Unit Price) *",
                    "خصم البند (Item Discount EGP)",
                    "نوع الضريبة (Tax Type: T1/T4...)",
                    "النوع الفرعي (Tax Subtype: V009...)",
                    "نسبة الضريبة (Tax Rate %)",
                    "الخصم الإضافي على الإيصال (Extra Receipt Discount)",
                    "معرّف الإيصال الأصلي للمرتجع (Reference UUID)"
                };

                // Header i goes to column i+1 because ClosedXML cells are 1-based.
                // ImportBulkReceipts reads by these positions (column 1 receipt number, 9 item
                // code, 11 description, 13 quantity, and so on), so reordering headers here breaks
                // the import.
                for (int i = 0; i < headers.Length; i++)
                {
                    var cell = wsTemplate.Cell(1, i + 1);
                    cell.Value = headers[i];
                    cell.Style.Font.Bold = true;
                    cell.Style.Font.FontSize = 10.5;
                    cell.Style.Font.FontColor = XLColor.White;
                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml(NavyDark);
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    cell.Style.Border.OutsideBorderColor = XLColor.FromHtml("#CBD5E1");
                }

                // Row height is in points; the taller header row holds the long bilingual header
                // text.
                wsTemplate.Row(1).Height = 32;

                // Sample Rows demonstrating complete POS Receipt structures
                string today = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                // Each sample row has 20 values in header order. Rows that share a receipt number
                // become one multi-line receipt on import. Traced through the import, the first
                // line of receipt 001 is 2×350=700, minus 20 gives 680, plus 14% tax of 95.20
                // gives 775.20. Receipt 003 totals 28000+3920=31920, which is at least 25,000, so
                // its 14-digit buyer ID is required.
                object[][] sampleRows = new object[][]
                {
                    // Receipt 1 - Cash Sale to Consumer (2 lines)
                    new object[] { "REC-2026-001", "S", today, "C", "P", "", "مستهلك نهائي", "01001234567", "EG-113355779-2001", "EGS", "وجبة عائلية كومبو بريميوم", "EA", 2.0, 350.00, 20.00, "T1", "V009", 14.0, 0.00, "" },
                    new object[] { "REC-2026-001", "S", today, "C", "P", "", "مستهلك نهائي", "01001234567", "EG-113355779-2002", "EGS", "مشروب غازي 1 لتر", "EA", 2.0, 45.00, 0.00, "T1", "V009", 14.0, 0.00, "" },
                    
                    // Receipt 2 - Visa Sale with Extra Discount (1 line)
                    new object[] { "REC-2026-002", "S", today, "V", "P", "", "عميل كاشير", "", "6221234567890", "GS1", "سماعة رأس لاسلكية احترافية", "EA", 1.0, 2400.00, 0.00, "T1", "V009", 14.0, 100.00, "" },
                    
                    // Receipt 3 - High-Value Sale (>= 25,000 EGP) requiring National ID 14 digits
                    new object[] { "REC-2026-003", "S", today, "CC", "P", "29501010101234", "أحمد محمود إبراهيم", "01223344556", "EG-113355779-2005", "EGS", "جهاز لابتوب للأعمال Core i7", "EA", 1.0, 28000.00, 0.00, "T1", "V009", 14.0, 0.00, "" }
                };

                // Data rows start at sheet row 2 (r+2) because row 1 holds the headers.
                for (int r = 0; r < sampleRows.Length; r++)
                {
                    // Column index c is 0-based here, so the cell column is c+1.
                    for (int c = 0; c < sampleRows[r].Length; c++)
                    {
                        var cell = wsTemplate.Cell(r + 2, c + 1);
                        var val = sampleRows[r][c];
                        // Only double values are written as numbers. Every other value, including
                        // the 14-digit buyer ID and the mobile number, goes through the string
                        // branch and is stored as text.
                        if (val is double dblVal)
                        {
                            cell.Value = dblVal;
                            // 0-based indexes 12, 13, 14, 17 and 18 are quantity, unit price, item
                            // discount, tax rate and extra receipt discount, the numeric columns
                            // that get a two-decimal thousands format.
                            if (c == 12 || c == 13 || c == 14 || c == 17 || c == 18)
                                cell.Style.NumberFormat.Format = "#,##0.00";
                        }
                        else
                        {
                            // The null check keeps a missing value from failing; an empty cell
                            // value is written instead.
                            cell.Value = val?.ToString() ?? "";
                        }
                        // Every data cell gets a thin border, whatever its type.
                        cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        cell.Style.Border.OutsideBorderColor = XLColor.FromHtml("#E2E8F0");
                        cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        // Centers the short code-like columns: receipt number, type, date, payment
                        // method, buyer type, code type, unit code, tax type and tax subtype.
                        if (c == 0 || c == 1 || c == 2 || c == 3 || c == 4 || c == 9 || c == 11 || c == 15 || c == 16)
                            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    }
                    // Every sample row is set to the same height.
                    wsTemplate.Row(r + 2).Height = 22;
                }

                // The two arguments are the minimum and maximum column width, so long headers are
                // capped at 48 instead of stretching the sheet.
                wsTemplate.Columns().AdjustToContents(15, 48);

                // Sheet 2: مفاتيح الأكواد (ETA Codes Reference)
                var wsKeys = workbook.Worksheets.Add("دليل_أكواد_الإيصالات_ETA");
                // The reference sheet is right-to-left like the template sheet.
                wsKeys.RightToLeft = true;
                // The title sits in A1, and row 2 is left blank before the first section.
                wsKeys.Cell(1, 1).Value = "دليل إعداد واستيراد الإيصالات الإلكترونية (POS E-Receipts v1.2)";
                wsKeys.Cell(1, 1).Style.Font.Bold = true;
                wsKeys.Cell(1, 1).Style.Font.FontSize = 13;
                // This is the only use of BrandOrange in the class.
                wsKeys.Cell(1, 1).Style.Font.FontColor = XLColor.FromHtml(BrandOrange);

                // Array of (title, rows) tuples; each inner row is a two-element array of code and
                // explanation, which the loop below writes to columns 1 and 2.
                var keysData = new[]
                {
                    ("أنواع الإيصالات (Receipt Types)", new string[][]
                    {
                        new[] { "S", "إيصال بيع قياسي (Sale)" },
                        new[] { "R", "إيصال مرتجع (Return) - يتطلب Reference UUID للإيصال الأصلي" },
                        new[] { "RWR", "إيصال مرتجع بدون مرجع (Return Without Reference)" }
                    }),
                    ("طرق الدفع المعتمدة (Payment Methods)", new string[][]
                    {
                        new[] { "C", "نقدي (Cash)" },
                        new[] { "V", "فيزا (Visa)" },
                        new[] { "CC", "بطاقة ائتمان (Credit Card)" },
                        new[] { "VO", "قسيمة شراء (Voucher)" },
                        new[] { "O", "أخرى (Others)" }
                    }),
                    ("ضوابط المشتري وتوقيت الإيصال (ETA Rules)", new string[][]
                    {
                        new[] { "P (فرد)", "إذا بلغ إجمالي الإيصال 25,000 ج.م فأكثر يجب إدخال الرقم القومي (14 رقماً). أقل من 25,000 ج يُترك فارغاً." },
                        new[] { "B (شركة)", "يجب إدخال رقم التسجيل الضريبي المكون من 9 أرقام." },
                        new[] { "التوقيت", "يجب ألا يتجاوز تاريخ ووقت الإصدار 24 ساعة سابقة عن لحظة الإرسال لمنظومة الضرائب." }
                    })
                };

                // The running row cursor starts at 3 and advances over each section's title, its
                // detail rows and one blank spacer row.
                int row = 3;
                // The tuple is deconstructed into title and detail rows for each section.
                foreach (var (title, rows) in keysData)
                {
                    // Section titles get the header fill and white font so they stand out from the
                    // detail rows below them.
                    wsKeys.Cell(row, 1).Value = title;
                    wsKeys.Cell(row, 1).Style.Font.Bold = true;
                    wsKeys.Cell(row, 1).Style.Font.FontSize = 11;
                    wsKeys.Cell(row, 1).Style.Fill.BackgroundColor = XLColor.FromHtml(NavyDark);
                    wsKeys.Cell(row, 1).Style.Font.FontColor = XLColor.White;
                    // The title is merged across both columns so it spans the code and explanation
                    // columns.
                    wsKeys.Range(row, 1, row, 2).Merge();
                    // Moves the cursor to the first detail row of this section.
                    row++;
                    // Each detail row writes its code in column 1 (bold, centered) and its
                    // explanation in column 2.
                    foreach (var detailRow in rows)
                    {
                        wsKeys.Cell(row, 1).Value = detailRow[0];
                        wsKeys.Cell(row, 1).Style.Font.Bold = true;
                        wsKeys.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        wsKeys.Cell(row, 2).Value = detailRow[1];
                        wsKeys.Row(row).Height = 22;
                        row++;
                    }
                    // Skips one row so that sections are separated by a blank line.
                    row++;
                }
                // Called without bounds, unlike the template sheet, so the long explanations size
                // column 2 freely.
                wsKeys.Columns().AdjustToContents();

                // Writes the finished workbook to filePath.
                workbook.SaveAs(filePath);
            }
        }

        /// <summary>
        /// Imports Bulk POS Receipts from Excel workbook, grouping lines by receipt number.
        /// </summary>
        public BulkReceiptImportResult ImportBulkReceipts(string filePath, Branch branch, PosDevice? posDevice = null)
        {
            // A result is returned on every path. Problems with the file as a whole go into
            // GlobalWarnings, and receipt-level problems go into each item's Errors.
            var result = new BulkReceiptImportResult();
            // A missing path adds a warning and returns at once, so no receipt counts are set.
            if (!File.Exists(filePath))
            {
                result.GlobalWarnings.Add("الملف غير موجود في المسار المحدد: " + filePath);
                return result;
            }

            using (var workbook = new XLWorkbook(filePath))
            {
                // Only the first worksheet is read; any later sheets, such as the code reference,
                // are ignored.
                var ws = workbook.Worksheets.FirstOrDefault();
                if (ws == null)
                {
                    result.GlobalWarnings.Add("ملف الإكسل فارغ ولا يحتوي على أي أوراق عمل.");
                    return result;
                }

                // An entirely empty sheet has no used row, so the fallback of 1 sends it into the
                // header-only warning below.
                int lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;
                if (lastRow < 2)
                {
                    result.GlobalWarnings.Add("ملف الإكسل لا يحتوي على صفوف بيانات (يوجد صف العناوين فقط).");
                    return result;
                }

                // Group rows by ReceiptNumber (Column A)
                var grouped = new Dictionary<string, List<(int RowNo, IXLRow Row)>>(StringComparer.OrdinalIgnoreCase);
                // Carries the receipt number forward, so a row with a blank column 1 joins the
                // receipt above it.
                string lastReceiptNumber = "";

                // Rows from 2 to lastRow are scanned, skipping the header row.
                for (int r = 2; r <= lastRow; r++)
                {
                    var rowData = ws.Row(r);
                    // Skips rows with no content at all.
                    if (rowData.IsEmpty()) continue;

                    string receiptNumVal = rowData.Cell(1).GetString().Trim();
                    string itemCodeVal = rowData.Cell(9).GetString().Trim();
                    string descVal = rowData.Cell(11).GetString().Trim();

                    // Rows whose receipt number, item code and description are all blank count as
                    // empty and are skipped, even if other cells have values.
                    if (string.IsNullOrWhiteSpace(receiptNumVal) && string.IsNullOrWhiteSpace(itemCodeVal) && string.IsNullOrWhiteSpace(descVal))
                        continue;

                    // If the very first data row has no receipt number, a number is generated from
                    // the current time and the row index, for example REC-IMP-<timestamp>-2. Later
                    // blank-number rows then join that generated receipt.
                    if (!string.IsNullOrWhiteSpace(receiptNumVal))
                        lastReceiptNumber = receiptNumVal;
                    else if (string.IsNullOrWhiteSpace(lastReceiptNumber))
                        lastReceiptNumber = $"REC-IMP-{DateTime.Now:yyyyMMddHHmmss}-{r}";

                    // The dictionary compares keys case-insensitively, so "rec-1" and "REC-1" fall
                    // into one group. Rows with the same number join one receipt even when they
                    // are not next to each other.
                    if (!grouped.ContainsKey(lastReceiptNumber))
                        grouped[lastReceiptNumber] = new List<(int, IXLRow)>();

                    // The sheet row number is kept with the row so that error messages can point
                    // back to it.
                    grouped[lastReceiptNumber].Add((r, rowData));
                }

                // Counts every receipt group, valid or not.
                result.TotalReceiptsCount = grouped.Count;

                foreach (var kvp in grouped)
                {
                    string rcptNum = kvp.Key;
                    var rows = kvp.Value;
                    // Header-level fields (type, date, payment, buyer, extra discount and
                    // reference UUID) are read from the first row of the group only. Those cells
                    // on later rows are ignored.
                    var firstRow = rows[0].Row;
                    // The group's first sheet row becomes StartRow in the result item.
                    int startRow = rows[0].RowNo;
                    var errors = new List<string>();

                    // 1. Receipt Type
                    string typeStr = firstRow.Cell(2).GetString().Trim().ToUpperInvariant();
                    // Any value other than R or RWR, including blank, becomes a sale (S).
                    string receiptType = typeStr switch { "R" => "R", "RWR" => "RWR", _ => "S" };

                    // 2. Timestamp
                    string tsStr = firstRow.Cell(3).GetString().Trim();
                    // An unparsable or empty timestamp falls back to the current local time, so
                    // that receipt passes the age check.
                    if (!DateTime.TryParse(tsStr, out var parsedDate))
                        parsedDate = DateTime.Now;

                    // Parsed values of Local or Unspecified kind are treated as local time and
                    // converted to UTC for the window checks and the issued-time string.
                    var utcDate = parsedDate.Kind == DateTimeKind.Utc ? parsedDate : parsedDate.ToUniversalTime();
                    // The accepted window runs from 24 hours in the past to 5 minutes in the
                    // future. A date outside it is recorded as an error, which marks the receipt
                    // invalid.
                    if (utcDate < DateTime.UtcNow.AddHours(-24))
                        errors.Add($"تاريخ الإيصال ({parsedDate:yyyy-MM-dd HH:mm}) أقدم من 24 ساعة؛ قد ترفضه مصلحة الضرائب (يمكن تحديثه تلقائياً من شاشة التعديل).");
                    else if (utcDate > DateTime.UtcNow.AddMinutes(5))
                        errors.Add($"تاريخ الإيصال ({parsedDate:yyyy-MM-dd HH:mm}) لا يمكن أن يكون مستقبلياً.");

                    // 3. Payment Method
                    string paymentMethodStr = firstRow.Cell(4).GetString().Trim().ToUpperInvariant();
                    // A blank payment method defaults to C. Any other non-blank value is kept as
                    // typed (upper-cased) without checking it against the codes on the reference
                    // sheet.
                    string paymentMethod = string.IsNullOrWhiteSpace(paymentMethodStr) ? "C" : paymentMethodStr;

                    // 4. Buyer details
                    string buyerTypeStr = firstRow.Cell(5).GetString().Trim().ToUpperInvariant();
                    // Unknown or blank buyer types default to P.
                    string buyerType = buyerTypeStr == "P" || buyerTypeStr == "B" || buyerTypeStr == "F" ? buyerTypeStr : "P";
                    string buyerId = firstRow.Cell(6).GetString().Trim();
                    string buyerName = firstRow.Cell(7).GetString().Trim();
                    // A P buyer with no name gets a default consumer name. B and F buyers keep the
                    // blank name, which the B check below reports.
                    if (string.IsNullOrWhiteSpace(buyerName))
                        buyerName = buyerType == "P" ? "مستهلك نهائي" : "";
                    string buyerMobile = firstRow.Cell(8).GetString().Trim();

                    // 5. Extra discount
                    string extraDiscountStr = firstRow.Cell(19).GetString().Trim();
                    double extraReceiptDiscount = 0;
                    // A blank or unparsable extra discount leaves 0, and a negative one is clamped
                    // to 0.
                    if (!string.IsNullOrWhiteSpace(extraDiscountStr) && double.TryParse(extraDiscountStr, out double parsedExtraDisc))
                        extraReceiptDiscount = Math.Max(0, parsedExtraDisc);

                    // Reference UUID for Returns
                    string refUuidStr = firstRow.Cell(20).GetString().Trim();
                    // RWR counts as a return for the reference fields below but does not need a
                    // reference UUID; only R does.
                    bool isReturnType = receiptType == "R" || receiptType == "RWR";
                    if (receiptType == "R" && string.IsNullOrWhiteSpace(refUuidStr))
                        errors.Add($"إيصال المرتجع (R) يتطلب إدخال معرّف الإيصال الأصلي (Reference UUID).");

                    // Parse Items
                    var lineItems = new List<ReceiptItemData>();
                    // Each row is parsed on its own. A row that fails a check adds an error and is
                    // skipped with continue, so the other lines of the receipt are still built.
                    foreach (var (rowNo, r) in rows)
                    {
                        string itemCodeVal = r.Cell(9).GetString().Trim();
                        string itemTypeStr = r.Cell(10).GetString().Trim().ToUpperInvariant();
                        // Item type falls back to EGS unless the cell holds EGS or GS1.
                        string itemType = itemTypeStr == "EGS" || itemTypeStr == "GS1" ? itemTypeStr : "EGS";
                        string descVal = r.Cell(11).GetString().Trim();
                        string unitCodeStr = r.Cell(12).GetString().Trim().ToUpperInvariant();
                        // Blank unit code defaults to EA; other values pass through upper-cased.
                        string unitCode = string.IsNullOrWhiteSpace(unitCodeStr) ? "EA" : unitCodeStr;

                        string qtyStr = r.Cell(13).GetString().Trim();
                        string priceStr = r.Cell(14).GetString().Trim();
                        string itemDiscStr = r.Cell(15).GetString().Trim();
                        string taxTypeStr = r.Cell(16).GetString().Trim().ToUpperInvariant();
                        // Blank tax type and subtype default to T1 and V009.
                        string taxType = string.IsNullOrWhiteSpace(taxTypeStr) ? "T1" : taxTypeStr;
                        string subTypeStr = r.Cell(17).GetString().Trim().ToUpperInvariant();
                        string taxSubType = string.IsNullOrWhiteSpace(subTypeStr) ? "V009" : subTypeStr;
                        string taxRateStr = r.Cell(18).GetString().Trim();

                        // The checks run in order and each one ends the row, so at most one error
                        // is reported per row: item code, then description, then quantity, then
                        // price.
                        if (string.IsNullOrWhiteSpace(itemCodeVal))
                        {
                            errors.Add($"كود الصنف مطلوب (الصف {rowNo}).");
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(descVal))
                        {
                            errors.Add($"وصف الصنف مطلوب (الصف {rowNo}).");
                            continue;
                        }
                        // Quantity must parse and be greater than zero.
                        if (!double.TryParse(qtyStr, out double qty) || qty <= 0)
                        {
                            errors.Add($"الكمية غير صالحة للصنف '{descVal}' (الصف {rowNo}).");
                            continue;
                        }
                        // A price of zero is accepted; only negative or unparsable prices are
                        // rejected.
                        if (!double.TryParse(priceStr, out double price) || price < 0)
                        {
                            errors.Add($"سعر الوحدة غير صالح للصنف '{descVal}' (الصف {rowNo}).");
                            continue;
                        }

                        // A blank, unparsable or negative item discount gives 0 without any error.
                        double itemDiscount = 0;
                        if (!string.IsNullOrWhiteSpace(itemDiscStr) && double.TryParse(itemDiscStr, out double parsedItemDisc))
                            itemDiscount = Math.Max(0, parsedItemDisc);

                        // The tax rate defaults to 14 when the cell is blank or unparsable, and
                        // negative rates become 0.
                        double taxRate = 14.0;
                        if (!string.IsNullOrWhiteSpace(taxRateStr) && double.TryParse(taxRateStr, out double parsedTaxRate))
                            taxRate = Math.Max(0, parsedTaxRate);

                        // Every step is rounded to 2 decimals. With qty 2, price 45, no discount
                        // and rate 14, this gives 90, 90, 12.60 and 102.60. A discount larger than
                        // qty×price makes the net 0, not negative.
                        double rawLineSale = Math.Round(qty * price, 2);
                        double lineNetSale = Math.Round(Math.Max(0, rawLineSale - itemDiscount), 2);
                        double lineTaxAmount = Math.Round(lineNetSale * (taxRate / 100), 2);
                        double lineTotalWithTax = Math.Round(lineNetSale + lineTaxAmount, 2);

                        // The item code fills both InternalCode and ItemCode. TotalSale holds the
                        // amount before discount, and Total holds net plus tax.
                        lineItems.Add(new ReceiptItemData
                        {
                            InternalCode = itemCodeVal,
                            Description = descVal,
                            ItemType = itemType,
                            ItemCode = itemCodeVal,
                            UnitType = unitCode,
                            Quantity = qty,
                            UnitPrice = price,
                            NetSale = lineNetSale,
                            TotalSale = rawLineSale,
                            Total = lineTotalWithTax,
                            CommercialDiscountData = itemDiscount > 0 ? new List<DiscountData>
                            {
                                new() { Amount = itemDiscount, Description = "خصم تجاري" }
                            } : null,
                            TaxableItems = new List<TaxableItem>
                            {
                                new() { TaxType = taxType, SubType = taxSubType, Rate = taxRate, Amount = lineTaxAmount }
                            }
                        });
                        // Counts only lines that passed the checks, including lines in receipts
                        // that turn out invalid.
                        result.TotalLinesCount++;
                    }

                    // A receipt whose every row was skipped gets one more error. Its totals below
                    // are then all zero.
                    if (!lineItems.Any())
                    {
                        errors.Add("الإيصال " + rcptNum + " لا يحتوي على أي بنود صالحة.");
                    }

                    // Compute Totals
                    double receiptTotalSales = Math.Round(lineItems.Sum(i => i.TotalSale), 2);
                    // Total commercial discount is the sum of the line discount entries; lines
                    // without a discount list add 0.
                    double receiptTotalDiscount = Math.Round(lineItems.Sum(i => i.CommercialDiscountData?.Sum(d => d.Amount) ?? 0), 2);
                    double receiptNetAmount = Math.Round(lineItems.Sum(i => i.NetSale), 2);

                    // Tax is grouped by tax type, and each group is summed and rounded. Two T1
                    // lines of 95.20 and 12.60 give one T1 total of 107.80.
                    var receiptTaxTotals = lineItems.SelectMany(i => i.TaxableItems ?? Enumerable.Empty<TaxableItem>())
                        .GroupBy(t => t.TaxType)
                        .Select(g => new TaxTotal { TaxType = g.Key, Amount = Math.Round(g.Sum(x => x.Amount), 2) })
                        .ToList();

                    // The extra receipt discount is subtracted after tax, and the result is
                    // clamped at 0. For sample receipt 2, 2400 plus 336 tax gives 2736, and minus
                    // 100 gives 2636.
                    double lineTotalsSum = lineItems.Sum(i => i.Total);
                    double receiptTotalAmount = Math.Max(0, Math.Round(lineTotalsSum - extraReceiptDiscount, 2));

                    // High-Value Buyer National ID validation (>= 25,000 EGP Requirement)
                    if (buyerType == "B")
                    {
                        // B buyers need a name and an ID of exactly 9 characters. Only the length
                        // is checked, not that the characters are digits.
                        if (string.IsNullOrWhiteSpace(buyerName))
                            errors.Add("اسم الشركة المشترية مطلوب.");
                        if (string.IsNullOrWhiteSpace(buyerId) || buyerId.Length != 9)
                            errors.Add("رقم التسجيل الضريبي للشركات (B) يجب أن يتكون من 9 أرقام.");
                    }
                    else if (buyerType == "P")
                    {
                        // The 25,000 threshold is tested on the final total after the extra
                        // discount.
                        if (receiptTotalAmount >= 25000)
                        {
                            // At or above the threshold, a P buyer ID must be 14 characters and
                            // not all zeros, or the receipt is invalid.
                            if (string.IsNullOrWhiteSpace(buyerId) || buyerId.Length != 14 || buyerId.All(c => c == '0'))
                                errors.Add($"إجمالي الإيصال ({receiptTotalAmount:N2} ج) يبلغ 25,000 ج فأكثر، لذا يجب إدخال الرقم القومي (14 رقماً) للمشتري.");
                        }
                        else
                        {
                            // Below the threshold a malformed ID is cleared rather than reported,
                            // so it is sent as null. F buyers get no ID check in either branch.
                            if (string.IsNullOrWhiteSpace(buyerId) || buyerId.Length != 14 || buyerId.All(c => c == '0'))
                                buyerId = ""; // optional for consumer under 25,000 EGP
                        }
                    }

                    // The receipt is built even when errors exist, so invalid receipts still
                    // appear in AllItems with their data. Seller fields prefer the POS device
                    // value, then the branch value, then a fixed default.
                    var receipt = new Receipt
                    {
                        Header = new ReceiptHeader
                        {
                            ReceiptNumber = rcptNum,
                            DateTimeIssued = utcDate.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                            Currency = "EGP",
                            ReferenceOldUuid = isReturnType ? refUuidStr : null,
                            ReferenceUuid = isReturnType ? refUuidStr : null,
                            DocumentUseReason = isReturnType ? "مرتجع مبيعات" : null
                        },
                        DocumentType = new ReceiptDocumentType
                        {
                            ReceiptType = receiptType,
                            TypeVersion = branch.DocumentTypeVersionPos ?? "1.2"
                        },
                        Seller = new ReceiptSeller
                        {
                            Rin = !string.IsNullOrWhiteSpace(branch.RegistrationNumber) ? branch.RegistrationNumber : "0",
                            CompanyTradeName = !string.IsNullOrWhiteSpace(branch.Name) ? branch.Name : "0",
                            BranchCode = !string.IsNullOrWhiteSpace(posDevice?.BranchCode) ? posDevice.BranchCode : (!string.IsNullOrWhiteSpace(branch.BranchId) ? branch.BranchId : "0"),
                            DeviceSerialNumber = !string.IsNullOrWhiteSpace(posDevice?.SerialNumber) ? posDevice.SerialNumber : (!string.IsNullOrWhiteSpace(branch.SerialDevice) ? branch.SerialDevice : "0"),
                            ActivityCode = !string.IsNullOrWhiteSpace(posDevice?.ActivityCode) ? posDevice.ActivityCode : (!string.IsNullOrWhiteSpace(branch.ActivityCode) ? branch.ActivityCode : "4650"),
                            BranchAddress = new Address
                            {
                                BranchId = null,
                                Country = !string.IsNullOrWhiteSpace(branch.Country) ? branch.Country : "EG",
                                Governate = !string.IsNullOrWhiteSpace(branch.Governate) ? branch.Governate : "Cairo",
                                RegionCity = !string.IsNullOrWhiteSpace(branch.RegionCity) ? branch.RegionCity : "Nasr City",
                                Street = !string.IsNullOrWhiteSpace(branch.Street) ? branch.Street : "Main St",
                                BuildingNumber = !string.IsNullOrWhiteSpace(branch.BuildingNumber) ? branch.BuildingNumber : "0"
                            }
                        },
                        Buyer = new ReceiptBuyer
                        {
                            Type = buyerType,
                            Id = string.IsNullOrWhiteSpace(buyerId) ? null : buyerId,
                            Name = buyerName,
                            MobileNumber = string.IsNullOrWhiteSpace(buyerMobile) ? null : buyerMobile
                        },
                        ItemData = lineItems,
                        TotalSales = receiptTotalSales,
                        TotalCommercialDiscount = receiptTotalDiscount,
                        ExtraReceiptDiscountData = extraReceiptDiscount > 0 ? new List<DiscountData>
                        {
                            new() { Amount = extraReceiptDiscount, Description = "خصم إضافي" }
                        } : null,
                        NetAmount = receiptNetAmount,
                        TotalAmount = receiptTotalAmount,
                        TaxTotals = receiptTaxTotals,
                        PaymentMethod = paymentMethod
                    };

                    // A receipt is valid only when no error was recorded, timestamp warnings
                    // included.
                    bool isValid = !errors.Any();
                    // Every group adds one item here, valid or not, with its errors and the
                    // possibly cleared buyer ID.
                    result.AllItems.Add(new BulkReceiptItem
                    {
                        ReceiptNumber = rcptNum,
                        StartRow = startRow,
                        BuyerName = buyerName,
                        BuyerType = buyerType,
                        BuyerId = buyerId,
                        IsValid = isValid,
                        Errors = errors,
                        Receipt = receipt
                    });

                    // Only valid receipts are added to ValidReceipts and to the running grand
                    // totals.
                    if (isValid)
                    {
                        result.ValidReceipts.Add(receipt);
                        result.TotalSalesAmount += receiptTotalSales;
                        // The discount total combines line discounts with the extra receipt
                        // discount. For sample receipt 1 that is 20+0+0=20.
                        result.TotalDiscountAmount += receiptTotalDiscount + extraReceiptDiscount;
                        result.TotalNetAmount += receiptNetAmount;
                        // Tax is summed across all tax types of the receipt.
                        result.TotalTaxAmount += receiptTaxTotals.Sum(t => t.Amount);
                        result.TotalReceiptAmount += receiptTotalAmount;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Exports validation and submission results of POS Receipts back to Excel.
        /// </summary>
        public void ExportSubmissionResults(string filePath, IEnumerable<BulkReceiptExportRecord> records)
        {
            // As in the template, the workbook lives only inside this block and is saved before it
            // is disposed.
            using (var workbook = new XLWorkbook())
            {
                workbook.RightToLeft = true;
                var ws = workbook.Worksheets.Add("نتائج_إرسال_الإيصالات_ETA");
                ws.RightToLeft = true;

                // There are 16 headers, matching the 16 cells written for each record below.
                string[] headers = {
                    "الحالة", "رقم الإيصال (Receipt Number)", "معرّف الإيصال (UUID)", "معرّف الإرسال (Submission ID)", "نوع الإيصال",
                    "تاريخ ووقت الإصدار", "اسم المشتري / العميل", "نوع المشتري", "رقم التسجيل / القومي", "طريقة الدفع",
                    "عدد البنود", "الصافي (EGP)", "الضريبة (EGP)", "الخصم الإضافي (EGP)", "الإجمالي النهائي (EGP)", "الملاحظات وأسباب الرفض"
                };

                // Header cells are styled like the template headers but without borders.
                for (int i = 0; i < headers.Length; i++)
                {
                    var cell = ws.Cell(1, i + 1);
                    cell.Value = headers[i];
                    cell.Style.Font.Bold = true;
                    cell.Style.Font.FontColor = XLColor.White;
                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml(NavyDark);
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                }
                ws.Row(1).Height = 28;

                // Records start at row 2 and are written in the order the sequence yields them.
                int currentRow = 2;
                foreach (var rec in records)
                {
                    ws.Cell(currentRow, 1).Value = rec.Status;
                    ws.Cell(currentRow, 2).Value = rec.ReceiptNumber;
                    ws.Cell(currentRow, 3).Value = rec.Uuid;
                    ws.Cell(currentRow, 4).Value = rec.SubmissionId;
                    ws.Cell(currentRow, 5).Value = rec.ReceiptType;
                    ws.Cell(currentRow, 6).Value = rec.IssueDateTime;
                    ws.Cell(currentRow, 7).Value = rec.BuyerName;
                    ws.Cell(currentRow, 8).Value = rec.BuyerType;
                    ws.Cell(currentRow, 9).Value = rec.BuyerId;
                    ws.Cell(currentRow, 10).Value = rec.PaymentMethod;
                    ws.Cell(currentRow, 11).Value = rec.LinesCount;
                    ws.Cell(currentRow, 12).Value = rec.NetAmount;
                    ws.Cell(currentRow, 13).Value = rec.TaxAmount;
                    ws.Cell(currentRow, 14).Value = rec.ExtraDiscount;
                    ws.Cell(currentRow, 15).Value = rec.TotalAmount;
                    ws.Cell(currentRow, 16).Value = rec.ErrorOrNotes;

                    // Columns 12 to 15 (net, tax, extra discount, total) get the two-decimal
                    // thousands format.
                    for (int c = 12; c <= 15; c++)
                        ws.Cell(currentRow, c).Style.NumberFormat.Format = "#,##0.00";

                    // Conditional styling for status text
                    if (rec.Status.Contains("مقبول") || rec.Status.Contains("Valid") || rec.Status.Contains("Accepted"))
                    {
                        // Status matching uses substrings, and the accepted terms are checked
                        // first, so a status containing both an accepted and a rejected term gets
                        // the accepted coloring. A status matching neither keeps the default
                        // style.
                        ws.Cell(currentRow, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#DCFCE7");
                        ws.Cell(currentRow, 1).Style.Font.FontColor = XLColor.FromHtml("#166534");
                    }
                    else if (rec.Status.Contains("مرفوض") || rec.Status.Contains("خطأ") || rec.Status.Contains("Rejected"))
                    {
                        // Rejection terms get a contrasting fill and font on the status cell only.
                        ws.Cell(currentRow, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#FEE2E2");
                        ws.Cell(currentRow, 1).Style.Font.FontColor = XLColor.FromHtml("#991B1B");
                    }

                    // Every result row gets the same fixed height.
                    ws.Row(currentRow).Height = 22;
                    currentRow++;
                }

                // Column widths are fitted to content but kept between 12 and 50, which caps long
                // rejection notes.
                ws.Columns().AdjustToContents(12, 50);
                // Saves the results workbook to filePath before the using block disposes it.
                workbook.SaveAs(filePath);
            }
        }
    }
}
