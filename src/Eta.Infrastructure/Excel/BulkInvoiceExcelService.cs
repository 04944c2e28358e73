/*
 * Builds and reads the right-to-left Arabic Excel workbooks used for bulk e-invoicing with
 * ClosedXML. It produces a data-entry template with sample rows plus a code-reference sheet, an
 * importer that turns an uploaded sheet into Document objects, and a results report. Import groups
 * sheet rows into invoices by the internal ID in column 1, reads header fields from each group's
 * first row and one invoice line from each row, then passes each Document to TaxCascadeCalculator
 * and DocumentValidator before sorting it into valid or invalid results. The template's 26 column
 * positions and the fixed cell numbers read by the importer must stay in step, or every field
 * after a moved column shifts. The issuing branch supplies issuer data and some fallback values
 * during import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Eta.Core.Calculators;
using Eta.Core.Validation;
using Eta.Domain.Models;

namespace Eta.Infrastructure.Excel
{
    /// <summary>
    /// Holds one calculator and one validator that are reused for every invoice of every import
    /// call; each method builds its own workbook and disposes it before returning.
    /// </summary>
    public class BulkInvoiceExcelService
    {
        /// <summary>
        /// Shared by all invoices in an import; CalculateDocumentTotals runs on each Document after
        /// its lines are built and before validation.
        /// </summary>
        private readonly TaxCascadeCalculator _taxCalc = new TaxCascadeCalculator();
        /// <summary>
        /// Runs on each Document only after the tax calculator, so it checks the document as the
        /// calculator left it.
        /// </summary>
        private readonly DocumentValidator _validator = new DocumentValidator();

        /// <summary>
        /// Hex colours passed to XLColor.FromHtml: orange fills the template header row and the
        /// guide title, navy fills the guide category bars and the results sheet header.
        /// </summary>
        private static readonly string BrandOrange = "#E85523";
        private static readonly string NavyDark = "#1E293B";

        /// <summary>
        /// Generates a smart, professional, multi-sheet bulk invoice template in RTL Arabic Excel format.
        /// </summary>
        public void GenerateBulkInvoiceTemplate(string filePath)
        {
            // The workbook is disposed when this block ends, so SaveAs at the end has to stay
            // inside it.
            using (var workbook = new XLWorkbook())
            {
                // Set on the workbook and again on each sheet, so the workbook default and every
                // added sheet lay out right to left.
                workbook.RightToLeft = true;

                // 1. Sheet: Invoices (Data Entry)
                var dataSheet = workbook.Worksheets.Add("فواتير_المبيعات_المجمعة");
                dataSheet.RightToLeft = true;

                // Headers
                string[] headers = new string[]
                {
                    "رقم الفاتورة الداخلي (Internal ID) *",
                    "نوع المستند (I/C/D)",
                    "تاريخ الإصدار (YYYY-MM-DD)",
                    "كود النشاط (Activity Code)",
                    "نوع العميل (B=شركة / P=فرد / F=أجنبي)",
                    "رقم تسجيل/هوية العميل (Receiver ID)",
                    "اسم العميل / الشركة المشترية (Customer Name) *",
                    "كود الدولة (Country)",
                    "المحافظة (Governerate)",
                    "المدينة / الحي (City)",
                    "الشارع (Street)",
                    "رقم المبنى (Building)",
                    "العملة (Currency: EGP/USD...)",
                    "سعر الصرف (Exchange Rate)",
                    "أمر الشراء / المرجع (PO Reference)",
                    
                    "كود الصنف (Item Code: EG-... أو GS1) *",
                    "نوع الكود (EGS / GS1)",
                    "اسم ووصف الصنف بالعربية (Description) *",
                    "كود الوحدة (Unit Code: EA/KGM...)",
                    "الكمية (Quantity) *",
                    "سعر الوحدة (Unit Price) *",
                    "قيمة الخصم (Discount)",
                    "نوع الضريبة (Tax Type: T1/T4...)",
                    "النوع الفرعي (Tax Subtype: V009...)",
                    "نسبة الضريبة (Tax Rate %)",
                    "الخصم الإضافي على الفاتورة (Extra Document Discount)"
                };

                // Header i goes into column i+1 of row 1; ImportBulkInvoices reads fixed columns 1
                // to 26 in this same order, e.g. the item code is the 16th header and is read from
                // Cell(16).
                for (int i = 0; i < headers.Length; i++)
                {
                    var cell = dataSheet.Cell(1, i + 1);
                    cell.Value = headers[i];
                    cell.Style.Font.Bold = true;
                    cell.Style.Font.FontSize = 10.5;
                    cell.Style.Font.FontColor = XLColor.White;
                    // The orange fill with white bold text sets the entry headers apart from the
                    // grey-bordered data rows below.
                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml(BrandOrange);
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    cell.Style.Border.OutsideBorderColor = XLColor.FromHtml("#CBD5E1");
                }

                // Row height for headers
                dataSheet.Row(1).Height = 32;

                // Sample rows
                object[][] sampleRows = new object[][]
                {
                    // Row 2: Invoice INV-2026-001 - Sales, 2 items, Egyptian company (EGS codes)
                    new object[] {
                        "INV-2026-001", "I", "2026-09-28", "4650", "B", "100200300",
                        "شركة الأمل للتجارة والتوزيع", "EG", "Cairo", "مدينة نصر", "شارع عباس العقاد", "14",
                        "EGP", 1.0, "PO-9001",
                        "EG-113355779-1001", "EGS", "خادم حاسوبي عالي الأداء Vertex Server", "EA", 2.0, 45000.00, 1000.00, "T1", "V009", 14.0, 0.0
                    },
                    new object[] {
                        "INV-2026-001", "I", "2026-09-28", "4650", "B", "100200300",
                        "شركة الأمل للتجارة والتوزيع", "EG", "Cairo", "مدينة نصر", "شارع عباس العقاد", "14",
                        "EGP", 1.0, "PO-9001",
                        "EG-113355779-1002", "EGS", "رخصة نظام الفاتورة الإلكترونية Vertex License", "EA", 2.0, 12500.00, 0.0, "T1", "V009", 14.0, 0.0
                    },

                    // Row 4: Invoice INV-2026-002 - Sales, 1 item, GS1 barcode
                    new object[] {
                        "INV-2026-002", "I", "2026-09-28", "4650", "B", "200300400",
                        "شركة النيل الدولية للمقاولات", "EG", "Giza", "الدقي", "شارع التحرير", "88",
                        "EGP", 1.0, "PO-9002",
                        "6221234567890", "GS1", "مجموعة كابلات شبكات وألياف بصرية معتمدة", "MTR", 500.0, 35.00, 250.00, "T1", "V009", 14.0, 100.00
                    },

                    // Row 5: Invoice INV-2026-003 - Sales, 1 item, natural person (retail)
                    new object[] {
                        "INV-2026-003", "I", "2026-09-28", "4650", "P", "29501010101234",
                        "سامي خالد يوسف", "EG", "Alexandria", "سموحة", "شارع فوزي معاذ", "5",
                        "EGP", 1.0, "",
                        "EG-113355779-2005", "EGS", "شاشة عرض حاسوبية 27 بوصة IPS 4K", "EA", 1.0, 8500.00, 0.0, "T1", "V009", 14.0, 0.0
                    },

                    // Row 6: Invoice INV-2026-004 - Export sales, 1 item, USD currency (EGS codes)
                    new object[] {
                        "INV-2026-004", "I", "2026-09-28", "4650", "F", "SA-887766554",
                        "Al-Riyadh Global Trading Co.", "SA", "Riyadh", "Olaya", "King Fahd Road", "101",
                        "USD", 48.75, "PO-EXP-01",
                        "EG-113355779-3001", "EGS", "خدمات استشارية ودعم فني سحابي", "EA", 1.0, 1500.00, 0.0, "T1", "V009", 0.0, 0.0
                    }
                };

                // Sample row r lands on sheet row r+2 under the header; the first two samples
                // share one internal ID to show a two-line invoice entered as consecutive rows,
                // and the importer takes header fields only from the first of them.
                for (int r = 0; r < sampleRows.Length; r++)
                {
                    for (int c = 0; c < sampleRows[r].Length; c++)
                    {
                        var cell = dataSheet.Cell(r + 2, c + 1);
                        var val = sampleRows[r][c];
                        
                        // Numeric samples are stored as numbers so the cells stay numeric in
                        // Excel; all other values, including codes like "4650" and "14", are
                        // stored as text.
                        if (val is double d)
                        {
                            cell.Value = d;
                            // Zero-based indexes 13, 19, 20, 21, 24 and 25 are the exchange rate,
                            // quantity, unit price, discount, tax rate and extra discount (sheet
                            // columns 14, 20, 21, 22, 25 and 26), which get two-decimal thousands
                            // formatting; e.g. 45000.00 shows as 45,000.00.
                            if (c == 13 || c == 19 || c == 20 || c == 21 || c == 24 || c == 25)
                            {
                                cell.Style.NumberFormat.Format = "#,##0.00";
                            }
                        }
                        else
                        {
                            // A null sample value becomes an empty text cell instead of throwing.
                            cell.Value = val?.ToString() ?? "";
                        }
                        
                        cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        cell.Style.Border.OutsideBorderColor = XLColor.FromHtml("#E2E8F0");
                        cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        
                        // Short code columns are centred: internal ID, document type, date,
                        // receiver type, country, currency, item code type, unit code, tax type
                        // and tax subtype.
                        if (c == 0 || c == 1 || c == 2 || c == 4 || c == 7 || c == 12 || c == 16 || c == 18 || c == 22 || c == 23)
                        {
                            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        }
                    }
                    dataSheet.Row(r + 2).Height = 22;
                }

                // Column widths are fitted to header and sample content, so this must run after
                // all rows are written.
                dataSheet.Columns().AdjustToContents(15, 50);

                // 2. Sheet: Guide (Tax & Service Codes reference)
                var guideSheet = workbook.Worksheets.Add("دليل_الأكواد_والضرائب_ETA");
                // The guide is added second, and the importer reads only the first worksheet, so
                // the guide never affects import as long as the data sheet stays first.
                guideSheet.RightToLeft = true;

                guideSheet.Cell(1, 1).Value = "دليل المصطلحات والأكواد الضريبية المعتمدة لدى مصلحة الضرائب المصرية (ETA Guide)";
                guideSheet.Cell(1, 1).Style.Font.Bold = true;
                guideSheet.Cell(1, 1).Style.Font.FontSize = 13;
                guideSheet.Cell(1, 1).Style.Font.FontColor = XLColor.FromHtml(BrandOrange);

                // Each entry pairs a category title with code/description pairs; item[0] is the
                // code, shown bold and centred in column A, and item[1] its explanation in column
                // B.
                var codesData = new[]
                {
                    ("أنواع المستندات (Document Types)", new[] {
                        new[]{ "I", "فاتورة مبيعات أصلية (Invoice)" },
                        new[]{ "C", "إشعار دائن (Credit Note) - خصم أو مرتجع مبيعات" },
                        new[]{ "D", "إشعار مدين (Debit Note) - إضافة أو تسوية مدينة" }
                    }),
                    ("أنواع العملاء والمستلمين (Receiver Types)", new[] {
                        new[]{ "B", "شركة أو مؤسسة أعمال (Business) - يتطلب رقم التسجيل الضريبي 9 أرقام" },
                        new[]{ "P", "مستهلك نهائي أو فرد (Person) - يتطلب الرقم القومي 14 رقم إذا تجاوزت الفاتورة 150,000 ج.م" },
                        new[]{ "F", "عميل أجنبي / تصدير (Foreigner) - يتطلب رقم الجواز أو السجل الضريبي بالدولة المستوردة" }
                    }),
                    ("أنواع الضرائب الأساسية (Tax Types)", new[] {
                        new[]{ "T1", "ضريبة القيمة المضافة (Value Added Tax) - النسبة العامة 14% (النوع الفرعي: V009)" },
                        new[]{ "T2", "ضريبة الجدول قطعية (Table Tax Specific)" },
                        new[]{ "T3", "ضريبة الجدول نسبية (Table Tax Ad Valorem)" },
                        new[]{ "T4", "خصم وتحصيل تحت حساب الضريبة (Withholding Tax - WHT) - عادة 1% (النوع الفرعي: W001)" },
                        new[]{ "T5", "ضريبة الدمغة (Stamping Tax)" },
                        new[]{ "T6", "ضريبة الملاهي (Entertainment Tax)" },
                        new[]{ "T8", "الخصم التجاري الممنوح (Commercial Discount)" },
                        new[]{ "T10", "رسم تنمية الموارد (Municipality Fees)" }
                    }),
                    ("أشهر أكواد الوحدات القياسية (Unit Types)", new[] {
                        new[]{ "EA", "بالعدد / قطعة (Each / Piece)" },
                        new[]{ "KGM", "كيلوجرام (Kilogram)" },
                        new[]{ "MTR", "متر طولي (Meter)" },
                        new[]{ "LTR", "لتر (Liter)" },
                        new[]{ "PR", "زوج (Pair)" },
                        new[]{ "BX", "صندوق أو كرتونة (Box)" },
                        new[]{ "SET", "طقم أو مجموعة (Set)" },
                        new[]{ "DAY", "يوم عمل (Day)" },
                        new[]{ "HUR", "ساعة (Hour)" },
                        new[]{ "KMT", "كيلومتر (Kilometer)" }
                    })
                };

                // Row 1 holds the title and row 2 stays blank, so categories start at row 3; each
                // category takes one title row, one row per code and one blank spacer row.
                int currentRow = 3;
                foreach (var category in codesData)
                {
                    guideSheet.Cell(currentRow, 1).Value = category.Item1;
                    guideSheet.Cell(currentRow, 1).Style.Font.Bold = true;
                    guideSheet.Cell(currentRow, 1).Style.Font.FontSize = 11;
                    guideSheet.Cell(currentRow, 1).Style.Fill.BackgroundColor = XLColor.FromHtml(NavyDark);
                    guideSheet.Cell(currentRow, 1).Style.Font.FontColor = XLColor.White;
                    // The category title spans columns A and B so it reads as a bar over its code
                    // table.
                    guideSheet.Range(currentRow, 1, currentRow, 2).Merge();
                    currentRow++;

                    foreach (var item in category.Item2)
                    {
                        guideSheet.Cell(currentRow, 1).Value = item[0];
                        guideSheet.Cell(currentRow, 1).Style.Font.Bold = true;
                        guideSheet.Cell(currentRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        guideSheet.Cell(currentRow, 2).Value = item[1];
                        guideSheet.Row(currentRow).Height = 20;
                        currentRow++;
                    }
                    // Spacer between categories; e.g. the first category with three codes uses
                    // rows 3 to 6, leaves row 7 blank, and the next title goes on row 8.
                    currentRow++;
                }

                // Sized after all rows are written so the long Arabic descriptions in column B
                // fit.
                guideSheet.Columns().AdjustToContents();
                workbook.SaveAs(filePath);
            }
        }

        /// <summary>
        /// Parses the user-uploaded Excel file and returns categorized results.
        /// </summary>
        public BulkInvoiceImportResult ImportBulkInvoices(string filePath, Branch branch)
        {
            // Problems that stop the whole file go into GlobalWarnings and return this result with
            // nothing imported; per-invoice problems are collected later in each invoice's own
            // error list.
            var result = new BulkInvoiceImportResult();
            // A missing path is reported as a warning, not an exception, and all counts stay at
            // their initial values.
            if (!File.Exists(filePath))
            {
                result.GlobalWarnings.Add("الملف غير موجود في المسار المحدد: " + filePath);
                return result;
            }

            using (var workbook = new XLWorkbook(filePath))
            {
                // Only the first worksheet is read, so the data-entry sheet must stay first in the
                // workbook; any later sheet, such as the guide, is ignored.
                var sheet = workbook.Worksheets.FirstOrDefault();
                if (sheet == null)
                {
                    result.GlobalWarnings.Add("ملف الإكسل فارغ ولا يحتوي على أي أوراق عمل.");
                    return result;
                }

                // A sheet with no used rows gives null here and falls back to 1, which the check
                // below reports as header-only; row 1 is always treated as headers and never
                // imported.
                int lastRow = sheet.LastRowUsed()?.RowNumber() ?? 1;
                if (lastRow < 2)
                {
                    result.GlobalWarnings.Add("ملف الإكسل لا يحتوي على صفوف بيانات (يوجد صف العناوين فقط).");
                    return result;
                }

                // Group rows by InternalID
                var invoicesMap = new Dictionary<string, List<(int RowIndex, IXLRow Row)>>(StringComparer.OrdinalIgnoreCase);
                // Carries the last non-blank internal ID forward, so item rows with column 1 left
                // blank join the invoice above them.
                string currentInvoiceId = "";

                // Rows are grouped by internal ID; the dictionary ignores case and does not need
                // rows to be adjacent, so "inv-1" on row 2 and "INV-1" on row 9 become one invoice
                // keyed by the first spelling, with its lines kept in sheet order.
                for (int r = 2; r <= lastRow; r++)
                {
                    var row = sheet.Row(r);
                    // Fully empty rows are skipped without resetting the carried ID, so blank gaps
                    // inside one invoice do not split it.
                    if (row.IsEmpty()) continue;

                    // Col 1: Internal ID
                    string internalIdStr = row.Cell(1).GetString().Trim();
                    // Col 16: Item Code
                    string itemCode = row.Cell(16).GetString().Trim();
                    // Col 18: Description
                    string itemDesc = row.Cell(18).GetString().Trim();

                    // A row with blank ID, item code and description is treated as filler even if
                    // other cells, such as prices, hold values, so it is never reported as an
                    // error.
                    if (string.IsNullOrWhiteSpace(internalIdStr) && string.IsNullOrWhiteSpace(itemCode) && string.IsNullOrWhiteSpace(itemDesc))
                        continue;

                    // A blank ID before any ID has been seen gets a generated one from the current
                    // time and the row number, e.g. for row 2 it ends in "-2"; later blank-ID rows
                    // then inherit that generated ID.
                    if (!string.IsNullOrWhiteSpace(internalIdStr))
                    {
                        currentInvoiceId = internalIdStr;
                    }
                    else if (string.IsNullOrWhiteSpace(currentInvoiceId))
                    {
                        // Auto-generate missing InternalID
                        currentInvoiceId = $"INV-IMP-{DateTime.Now:yyyyMMddHHmmss}-{r}";
                    }

                    // The first row seen for an ID creates its list, and that row becomes the
                    // invoice's header row below.
                    if (!invoicesMap.ContainsKey(currentInvoiceId))
                    {
                        invoicesMap[currentInvoiceId] = new List<(int RowIndex, IXLRow Row)>();
                    }

                    invoicesMap[currentInvoiceId].Add((r, row));
                }

                // Counts every grouped invoice, valid or not.
                result.TotalInvoicesCount = invoicesMap.Count;

                foreach (var kvp in invoicesMap)
                {
                    string invId = kvp.Key;
                    var rowsList = kvp.Value;
                    // Document-level fields come only from the first row of each group; values in
                    // those columns on later rows of the same invoice are ignored.
                    var headerRow = rowsList[0].Row;
                    // Sheet row of the invoice's first row; it is quoted in header-level error
                    // messages and stored as StartRow.
                    int invRowIndex = rowsList[0].RowIndex;

                    // Errors are collected rather than thrown, so all problems in one invoice are
                    // reported together and the Document is still built.
                    var errors = new List<string>();

                    // Extract Document Header fields
                    string rawDocType = headerRow.Cell(2).GetString().Trim();
                    // Unknown or blank document types fall back to "I"; C and D pass through, and
                    // ei, EX, EX-INVOICE and EXPORT all become "ei", each compared ignoring case.
                    string docType = "I";
                    if (rawDocType.Equals("C", StringComparison.OrdinalIgnoreCase)) docType = "C";
                    else if (rawDocType.Equals("D", StringComparison.OrdinalIgnoreCase)) docType = "D";
                    else if (rawDocType.Equals("ei", StringComparison.OrdinalIgnoreCase) || rawDocType.Equals("EX-INVOICE", StringComparison.OrdinalIgnoreCase) || rawDocType.Equals("EX", StringComparison.OrdinalIgnoreCase) || rawDocType.Equals("EXPORT", StringComparison.OrdinalIgnoreCase)) docType = "ei";
                    else docType = "I";

                    // A blank or unparsable date becomes the import time; parsing follows the
                    // current culture, and the value is later converted to UTC and written with a
                    // literal Z suffix.
                    DateTime dateIssued = DateTime.Now;
                    string dateStr = headerRow.Cell(3).GetString().Trim();
                    if (!DateTime.TryParse(dateStr, out dateIssued)) dateIssued = DateTime.Now;

                    string actCode = headerRow.Cell(4).GetString().Trim();
                    // A blank activity code falls back to the branch's code, and to "4650" if the
                    // branch has none.
                    if (string.IsNullOrWhiteSpace(actCode)) actCode = branch.ActivityCode ?? "4650";

                    // Receiver type is uppercased, and anything other than B, P or F, including
                    // blank, becomes B, which then makes the receiver ID required below.
                    string rcvType = headerRow.Cell(5).GetString().Trim().ToUpperInvariant();
                    if (string.IsNullOrWhiteSpace(rcvType)) rcvType = "B";
                    if (rcvType != "B" && rcvType != "P" && rcvType != "F") rcvType = "B";

                    string rcvId = headerRow.Cell(6).GetString().Trim();
                    string rcvName = headerRow.Cell(7).GetString().Trim();
                    if (string.IsNullOrWhiteSpace(rcvName)) errors.Add($"اسم العميل مطلوب ولا يمكن تركه فارغاً (الصف {invRowIndex}).");
                    
                    // At this step only business receivers need an ID; P and F receivers may leave
                    // it blank.
                    if (rcvType == "B" && string.IsNullOrWhiteSpace(rcvId))
                        errors.Add($"رقم التسجيل الضريبي مطلوب للعملاء من نوع شركات B (الصف {invRowIndex}).");

                    // Blank receiver address parts get fixed defaults, so every address field is
                    // filled.
                    string rcvCountry = headerRow.Cell(8).GetString().Trim(); if (string.IsNullOrWhiteSpace(rcvCountry)) rcvCountry = "EG";
                    string rcvGov = headerRow.Cell(9).GetString().Trim(); if (string.IsNullOrWhiteSpace(rcvGov)) rcvGov = "Cairo";
                    string rcvCity = headerRow.Cell(10).GetString().Trim(); if (string.IsNullOrWhiteSpace(rcvCity)) rcvCity = "Nasr City";
                    string rcvStreet = headerRow.Cell(11).GetString().Trim(); if (string.IsNullOrWhiteSpace(rcvStreet)) rcvStreet = "Main Street";
                    string rcvBuild = headerRow.Cell(12).GetString().Trim(); if (string.IsNullOrWhiteSpace(rcvBuild)) rcvBuild = "0";

                    string currency = headerRow.Cell(13).GetString().Trim().ToUpperInvariant();
                    if (string.IsNullOrWhiteSpace(currency)) currency = "EGP";
                    // Stays 1.0 for EGP whatever column 14 holds; any other currency needs a
                    // positive, parsable rate, otherwise the invoice gets an error and its lines
                    // are still converted at 1.0.
                    double exchangeRate = 1.0;
                    if (currency != "EGP")
                    {
                        string exRateStr = headerRow.Cell(14).GetString().Trim();
                        // Parsing uses the current culture; zero, negative or non-numeric rates
                        // all fail this check.
                        if (double.TryParse(exRateStr, out double parsedRate) && parsedRate > 0)
                        {
                            exchangeRate = parsedRate;
                        }
                        else
                        {
                            errors.Add($"سعر الصرف (Exchange Rate) مطلوب للعملة {currency} (الصف {invRowIndex}).");
                        }
                    }

                    string poRef = headerRow.Cell(15).GetString().Trim();

                    // Read from the header row only; negative values are clamped to 0, and
                    // unparsable text is ignored silently, leaving 0.
                    string extraDiscountStr = headerRow.Cell(26).GetString().Trim();
                    double extraDiscount = 0.0;
                    if (!string.IsNullOrWhiteSpace(extraDiscountStr) && double.TryParse(extraDiscountStr, out double ed))
                    {
                        extraDiscount = Math.Max(0, ed);
                    }

                    // The Document is built even when header errors exist, so the calculator, the
                    // validator and the results can still show it.
                    var doc = new Document
                    {
                        InternalId = invId,
                        DocumentType = docType,
                        DocumentTypeVersion = branch.DocumentTypeVersion ?? "1.0",
                        DateTimeIssued = dateIssued.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        TaxpayerActivityCode = actCode,
                        PurchaseOrderReference = poRef,
                        ExtraDiscountAmount = extraDiscount,
                        
                        Issuer = new Issuer
                        {
                            Id = !string.IsNullOrWhiteSpace(branch.RegistrationNumber) ? branch.RegistrationNumber : "0",
                            Name = !string.IsNullOrWhiteSpace(branch.Name) ? branch.Name : "0",
                            Type = "B",
                            Address = new Address
                            {
                                BranchId = !string.IsNullOrWhiteSpace(branch.BranchId) ? branch.BranchId : "0",
                                Country = string.IsNullOrWhiteSpace(branch.Country) ? "EG" : branch.Country,
                                Governate = string.IsNullOrWhiteSpace(branch.Governate) ? "Cairo" : branch.Governate,
                                RegionCity = string.IsNullOrWhiteSpace(branch.RegionCity) ? "Nasr City" : branch.RegionCity,
                                Street = string.IsNullOrWhiteSpace(branch.Street) ? "Main St" : branch.Street,
                                BuildingNumber = string.IsNullOrWhiteSpace(branch.BuildingNumber) ? "0" : branch.BuildingNumber
                            }
                        },

                        Receiver = new Receiver
                        {
                            Id = rcvId,
                            Name = rcvName,
                            Type = rcvType,
                            Address = new Address
                            {
                                BranchId = null,
                                Country = rcvCountry,
                                Governate = rcvGov,
                                RegionCity = rcvCity,
                                Street = rcvStreet,
                                BuildingNumber = rcvBuild
                            }
                        },

                        InvoiceLines = new List<InvoiceLine>()
                    };

                    // Each row in the group, including the header row, contributes one invoice
                    // line, but only if it passes the checks below.
                    foreach (var (rIdx, row) in rowsList)
                    {
                        string code = row.Cell(16).GetString().Trim();
                        // The item code type must be EGS or GS1; anything else, including blank,
                        // becomes EGS.
                        string iType = row.Cell(17).GetString().Trim().ToUpperInvariant();
                        if (string.IsNullOrWhiteSpace(iType)) iType = "EGS";
                        if (iType != "EGS" && iType != "GS1") iType = "EGS";

                        string desc = row.Cell(18).GetString().Trim();
                        // The unit code is uppercased and defaults to EA; it is not compared with
                        // the guide's unit list.
                        string uType = row.Cell(19).GetString().Trim().ToUpperInvariant();
                        if (string.IsNullOrWhiteSpace(uType)) uType = "EA";

                        string qtyStr = row.Cell(20).GetString().Trim();
                        string upStr = row.Cell(21).GetString().Trim();
                        string discStr = row.Cell(22).GetString().Trim();
                        string tType = row.Cell(23).GetString().Trim().ToUpperInvariant();
                        string subType = row.Cell(24).GetString().Trim().ToUpperInvariant();
                        string rateStr = row.Cell(25).GetString().Trim();

                        // Checks stop at the first failure per row, in the order code,
                        // description, quantity and unit price, so a row missing both code and
                        // quantity reports only the code; a failing row adds no line.
                        if (string.IsNullOrWhiteSpace(code)) 
                            errors.Add($"كود الصنف مطلوب (الصف {rIdx}).");
                        else if (string.IsNullOrWhiteSpace(desc)) 
                            errors.Add($"اسم ووصف الصنف مطلوب (الصف {rIdx}).");
                        else
                        {
                            // Quantity must parse and be above zero; unit price may be zero but
                            // not negative.
                            if (!double.TryParse(qtyStr, out double qty) || qty <= 0)
                                errors.Add($"الكمية غير صالحة للصنف '{desc}' (الصف {rIdx}).");
                            else if (!double.TryParse(upStr, out double unitPrice) || unitPrice < 0)
                                errors.Add($"سعر الوحدة غير صالح للصنف '{desc}' (الصف {rIdx}).");
                            else
                            {
                                // The line discount is entered in the invoice currency and
                                // converted to EGP with the exchange rate, clamped at 0 and
                                // rounded to 5 decimals; unparsable text counts as no discount.
                                double disc = 0.0;
                                if (!string.IsNullOrWhiteSpace(discStr) && double.TryParse(discStr, out double d))
                                    disc = Math.Round(Math.Max(0, d) * exchangeRate, 5);

                                // A blank tax type, subtype or rate defaults to T1, V009 or 14; a
                                // negative rate is clamped to 0.
                                string tt = string.IsNullOrWhiteSpace(tType) ? "T1" : tType;
                                string st = string.IsNullOrWhiteSpace(subType) ? "V009" : subType;
                                double rate = 14.0;
                                if (!string.IsNullOrWhiteSpace(rateStr) && double.TryParse(rateStr, out double r))
                                    rate = Math.Max(0, r);

                                // Amounts are in EGP: e.g. the first sample line gives 2 × 45000 ×
                                // 1.0 = 90000 sales, minus the 1000 discount gives 89000 net, 14%
                                // tax gives 12460, and the total is 101460. Sales and net keep 5
                                // decimals; tax and total are rounded to 2.
                                double salesTotal = Math.Round(qty * unitPrice * exchangeRate, 5);
                                double netTotal = Math.Round(salesTotal - disc, 5);
                                double taxAmt = Math.Round(netTotal * (rate / 100.0), 2);
                                double total = Math.Round(netTotal + taxAmt, 2);

                                // The discount is stored as an amount with a zero rate, and each
                                // line carries exactly one taxable item built from this row's tax
                                // columns.
                                var line = new InvoiceLine
                                {
                                    Description = desc,
                                    ItemType = iType,
                                    ItemCode = code,
                                    UnitType = uType,
                                    Quantity = qty,
                                    SalesTotal = salesTotal,
                                    Discount = new Discount { Rate = 0, Amount = disc },
                                    NetTotal = netTotal,
                                    Total = total,
                                    TaxableItems = new List<TaxableItem>
                                    {
                                        new TaxableItem
                                        {
                                            TaxType = tt,
                                            SubType = st,
                                            Rate = rate,
                                            Amount = taxAmt
                                        }
                                    }
                                };

                                // Foreign-currency lines record both the original unit price and
                                // its EGP value; e.g. the USD sample gives AmountSold 1500, rate
                                // 48.75 and AmountEgp 73125. EGP lines leave the sold amount and
                                // the rate null.
                                if (!string.Equals(currency, "EGP", StringComparison.OrdinalIgnoreCase))
                                {
                                    line.UnitValue = new UnitValue
                                    {
                                        CurrencySold = currency,
                                        AmountEgp = Math.Round(unitPrice * exchangeRate, 5),
                                        AmountSold = unitPrice,
                                        CurrencyExchangeRate = exchangeRate
                                    };
                                }
                                else
                                {
                                    line.UnitValue = new UnitValue
                                    {
                                        CurrencySold = currency,
                                        AmountEgp = Math.Round(unitPrice * exchangeRate, 5),
                                        AmountSold = null,
                                        CurrencyExchangeRate = null
                                    };
                                }

                                // TotalLinesCount also counts lines of invoices that later turn
                                // out invalid.
                                doc.InvoiceLines.Add(line);
                                result.TotalLinesCount++;
                            }
                        }
                    }

                    // An invoice whose rows all failed still goes through calculation and
                    // validation and ends up in the invalid list.
                    if (!doc.InvoiceLines.Any())
                    {
                        errors.Add("الفاتورة " + invId + " لا تحتوي على أي بنود صالحة.");
                    }

                    // Perform Tax Cascade
                    _taxCalc.CalculateDocumentTotals(doc);

                    // Run local validation
                    var valResult = _validator.ValidateInvoice(doc);
                    // Import errors come first and validator errors after them, so row-level
                    // problems read in sheet order before document-level checks.
                    var allErrors = new List<string>(errors);
                    if (!valResult.IsValid)
                    {
                        allErrors.AddRange(valResult.Errors);
                    }

                    // An invoice is valid only when there is neither an import error nor a
                    // validator error.
                    bool isValid = !allErrors.Any();

                    // Every invoice goes into AllItems and also into exactly one of
                    // InvalidInvoices or ValidInvoices; both entries share the same allErrors list
                    // instance.
                    result.AllItems.Add(new BulkInvoiceItem
                    {
                        InternalId = invId,
                        StartRow = invRowIndex,
                        ReceiverName = rcvName,
                        ReceiverType = rcvType,
                        ReceiverId = rcvId,
                        IsValid = isValid,
                        Errors = allErrors,
                        Document = doc
                    });

                    if (!isValid)
                    {
                        result.InvalidInvoices.Add(new InvalidInvoiceRecord
                        {
                            InternalId = invId,
                            StartRow = invRowIndex,
                            ReceiverName = rcvName,
                            Errors = allErrors,
                            Document = doc
                        });
                    }
                    else
                    {
                        // Result totals add up only valid invoices, using the totals held on the
                        // Document after the calculator ran; tax is summed over all of its
                        // TaxTotals entries.
                        result.ValidInvoices.Add(doc);
                        result.TotalSalesAmount += doc.TotalSalesAmount;
                        result.TotalDiscountAmount += doc.TotalDiscountAmount;
                        result.TotalNetAmount += doc.NetAmount;
                        result.TotalTaxAmount += doc.TaxTotals.Sum(t => t.Amount);
                        result.TotalInvoiceAmount += doc.TotalAmount;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Generates an Excel spreadsheet reporting the submission results (queued, valid, invalid, etc.)
        /// </summary>
        public void ExportSubmissionResults(string filePath, IEnumerable<BulkInvoiceExportRecord> records)
        {
            // Records are enumerated once, in order, and each becomes one row of a new
            // single-sheet workbook.
            using (var workbook = new XLWorkbook())
            {
                workbook.RightToLeft = true;
                var sheet = workbook.Worksheets.Add("نتائج_الإرسال_لمصلحة_الضرائب");
                sheet.RightToLeft = true;

                // Fifteen columns in the order the record fields are written below; columns 11 to
                // 14 hold EGP amounts.
                string[] headers = new string[]
                {
                    "الحالة",
                    "رقم الفاتورة الداخلي (Internal ID)",
                    "معرّف الفاتورة لدى الضرائب (UUID)",
                    "معرّف الإرسال (Submission ID)",
                    "نوع المستند",
                    "تاريخ الإصدار",
                    "اسم العميل / الشركة",
                    "نوع العميل",
                    "رقم التسجيل / القومي",
                    "عدد البنود",
                    "الصافي (EGP)",
                    "الضريبة (EGP)",
                    "الخصم الإضافي (EGP)",
                    "الإجمالي النهائي (EGP)",
                    "الملاحظات وأسباب الرفض"
                };

                for (int i = 0; i < headers.Length; i++)
                {
                    var cell = sheet.Cell(1, i + 1);
                    cell.Value = headers[i];
                    cell.Style.Font.Bold = true;
                    cell.Style.Font.FontColor = XLColor.White;
                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml(NavyDark);
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                }

                sheet.Row(1).Height = 28;

                // Row 1 holds the headers, so the nth record goes on row n+1.
                int rowIdx = 2;
                foreach (var record in records)
                {
                    sheet.Cell(rowIdx, 1).Value = record.Status;
                    sheet.Cell(rowIdx, 2).Value = record.InternalId;
                    sheet.Cell(rowIdx, 3).Value = record.Uuid;
                    sheet.Cell(rowIdx, 4).Value = record.SubmissionId;
                    sheet.Cell(rowIdx, 5).Value = record.DocumentType;
                    sheet.Cell(rowIdx, 6).Value = record.IssueDate;
                    sheet.Cell(rowIdx, 7).Value = record.ReceiverName;
                    sheet.Cell(rowIdx, 8).Value = record.ReceiverType;
                    sheet.Cell(rowIdx, 9).Value = record.ReceiverId;
                    sheet.Cell(rowIdx, 10).Value = record.LinesCount;
                    sheet.Cell(rowIdx, 11).Value = record.NetAmount;
                    sheet.Cell(rowIdx, 12).Value = record.TaxAmount;
                    sheet.Cell(rowIdx, 13).Value = record.ExtraDiscount;
                    sheet.Cell(rowIdx, 14).Value = record.TotalAmount;
                    sheet.Cell(rowIdx, 15).Value = record.ErrorOrNotes;

                    // Net, tax, extra discount and total get two-decimal thousands formatting,
                    // e.g. 101460 shows as 101,460.00.
                    for (int c = 11; c <= 14; c++)
                    {
                        sheet.Cell(rowIdx, c).Style.NumberFormat.Format = "#,##0.00";
                    }

                    // The status colour is chosen by substring: accepted wording in Arabic or
                    // English gives green, and rejected or error wording gives red. The accepted
                    // terms are tested first, so a status matching both sets turns green, and any
                    // other status keeps no fill.
                    if (record.Status.Contains("مقبول") || record.Status.Contains("Valid") || record.Status.Contains("Accepted"))
                    {
                        sheet.Cell(rowIdx, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#DCFCE7");
                        sheet.Cell(rowIdx, 1).Style.Font.FontColor = XLColor.FromHtml("#166534");
                    }
                    else if (record.Status.Contains("مرفوض") || record.Status.Contains("خطأ") || record.Status.Contains("Rejected"))
                    {
                        sheet.Cell(rowIdx, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#FEE2E2");
                        sheet.Cell(rowIdx, 1).Style.Font.FontColor = XLColor.FromHtml("#991B1B");
                    }

                    sheet.Row(rowIdx).Height = 22;
                    rowIdx++;
                }

                // Widths are fitted only after all record rows are written, so they reflect the
                // longest values.
                sheet.Columns().AdjustToContents(12, 50);
                workbook.SaveAs(filePath);
            }
        }
    }
}
