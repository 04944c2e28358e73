/*
 * Writes Excel templates for the two import flows. Each is a right-to-left workbook whose first
 * sheet has a styled header row and three sample data rows. The header order in each method
 * matches the fixed cell positions ExcelImportService reads, and sample numbers are stored as
 * numeric cells. The invoice template adds a second sheet of import instructions. Both methods
 * build the workbook in memory and write it once with SaveAs at the end.
 */
using ClosedXML.Excel;
using Eta.Domain.Models;

namespace Eta.Infrastructure.Excel;

public class ExcelTemplateService
{
    /// <summary>
    /// BrandOrange fills the invoice headers and colours the instruction title, while HeaderNavy
    /// fills the receipt headers.
    /// </summary>
    private static readonly string BrandOrange = "#E85523";
    private static readonly string HeaderNavy = "#1E293B";

    // ── نموذج الفاتورة ──────────────────
    public void GenerateInvoiceTemplate(string filePath)
    {
        using var wb = new XLWorkbook();

        // ورقة 1: بنود الفاتورة
        wb.RightToLeft = true;
        var ws = wb.Worksheets.Add("بنود_الفاتورة");
        // The sheet gets its own right-to-left flag in addition to the workbook-level setting.
        ws.RightToLeft = true;

        // Nine headers in the order the invoice importer reads columns 1 to 9. Adding or moving
        // one here needs the same change in the importer.
        var headers = new[]
        {
            "كود الصنف (Item Code)",
            "نوع الكود (EGS / GS1)",
            "اسم ووصف الصنف بالعربية",
            "كود الوحدة (Unit)",
            "الكمية (Qty)",
            "سعر الوحدة بالجنيه (Price)",
            "قيمة الخصم (Discount EGP)",
            "نوع الضريبة (Tax Type)",
            "نسبة الضريبة (Tax %)"
        };

        for (int i = 0; i < headers.Length; i++)
        {
            var cell = ws.Cell(1, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontSize = 11;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml(BrandOrange);
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }
        ws.Row(1).Height = 28;

        // بيانات مثال
        var sampleData = new object[][]
        {
            new object[] { "EG-113355779-1001", "EGS", "خادم حاسوبي عالي الأداء Norvane Enterprise Server", "EA", 2d, 45000d, 1000d, "T1", 14d },
            new object[] { "EG-113355779-1002", "EGS", "رخصة نظام الفاتورة الإلكترونية Norvane E-Invoice License", "EA", 1d, 12500d, 0d, "T1", 14d },
            new object[] { "6221234567890", "GS1", "كابل شبكة معتمد Cat6 عالية السرعة", "MTR", 100d, 25.50d, 50d, "T1", 14d },
        };

        // Sample rows start at sheet row 2, directly below the header, which is where the importer
        // begins reading.
        for (int r = 0; r < sampleData.Length; r++)
        {
            for (int c = 0; c < sampleData[r].Length; c++)
            {
                var cell = ws.Cell(r + 2, c + 1);
                var val = sampleData[r][c];
                // Doubles are written as numbers and everything else as text, so barcode-like
                // codes stay text instead of becoming numeric cells.
                if (val is double dv) cell.Value = dv;
                else cell.Value = val.ToString();

                cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                cell.Style.Border.OutsideBorderColor = XLColor.FromHtml("#CBD5E1");
                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                // Zero-based columns 4 to 8, quantity through tax rate, are right-aligned.
                if (c >= 4 && c <= 8) cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            }
            ws.Row(r + 2).Height = 22;
        }

        // ورقة 2: الأكواد والتعليمات
        var ws2 = wb.Worksheets.Add("دليل_الأكواد_والتعليمات");
        ws2.RightToLeft = true;
        ws2.Cell(1, 1).Value = "تعليمات استيراد الفاتورة الإلكترونية - Norvane Portal";
        ws2.Cell(1, 1).Style.Font.Bold = true;
        ws2.Cell(1, 1).Style.Font.FontSize = 14;
        ws2.Cell(1, 1).Style.Font.FontColor = XLColor.FromHtml(BrandOrange);

        var instructions = new[]
        {
            "1. كود الصنف: يجب أن يكون مسجلاً ومعتمداً على بوابة مصلحة الضرائب المصرية ويبدأ بـ EG متبوعاً برقم التسجيل الضريبي أو كود دولي GS1.",
            "2. نوع الكود: يجب كتابة EGS أو GS1 فقط.",
            "3. كود الوحدة: الأكواد القياسية المعتمدة لدى المصلحة (EA = بالعدد/قطعة، KGM = كيلوجرام، MTR = متر، LTR = لتر، PR = زوج).",
            "4. الكمية: يجب أن تكون رقماً أكبر من صفر.",
            "5. سعر الوحدة: السعر بدون الضريبة.",
            "6. قيمة الخصم: قيمة الخصم الممنوح على البند بالجنيه (أو 0 إذا لم يوجد خصم).",
            "7. نوع الضريبة: T1 (ضريبة القيمة المضافة 14%)، T2 (ضريبة جدول)، T4 (خصم تحت حساب الضريبة 1%).",
            "8. نسبة الضريبة: اكتب 14 لضريبة 14%، أو 0 للبنود المعفاة."
        };

        for (int i = 0; i < instructions.Length; i++)
        {
            // Instructions go into column A from row 3 onward, leaving row 2 empty below the
            // title.
            ws2.Cell(i + 3, 1).Value = instructions[i];
            ws2.Cell(i + 3, 1).Style.Font.FontSize = 11;
        }
        // Column widths are fitted after all content is written, so they account for the longest
        // header, sample value or instruction.
        ws.Columns().AdjustToContents();
        ws2.Columns().AdjustToContents();
        wb.SaveAs(filePath);
    }

    // ── نموذج الإيصال (Receipt) ──────────────────
    public void GenerateReceiptTemplate(string filePath)
    {
        // The receipt template uses the same layout as the invoice sheet but with eight columns,
        // HeaderNavy headers and no instructions sheet.
        using var wb = new XLWorkbook();
        wb.RightToLeft = true;
        var ws = wb.Worksheets.Add("بنود_الإيصال_الكاشير");
        ws.RightToLeft = true;

        // There is no tax type column; the receipt importer reads the tax rate from column 8 and
        // always applies T1.
        var headers = new[]
        {
            "كود الصنف (Item Code)",
            "نوع الكود (EGS / GS1)",
            "اسم ووصف السلعة/الخدمة",
            "كود الوحدة (Unit)",
            "الكمية (Qty)",
            "سعر البيع للوحدة (Price)",
            "قيمة الخصم بالجنيه (Discount)",
            "نسبة الضريبة (Tax %)"
        };

        for (int i = 0; i < headers.Length; i++)
        {
            var cell = ws.Cell(1, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontSize = 11;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml(HeaderNavy);
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }
        ws.Row(1).Height = 28;

        var sampleData = new object[][]
        {
            new object[] { "EG-113355779-2001", "EGS", "وجبة سريعة كومبو بريميوم", "EA", 3d, 180d, 20d, 14d },
            new object[] { "EG-113355779-2002", "EGS", "مشروب غازي عائلي 1 لتر", "EA", 2d, 35d, 0d, 14d },
            new object[] { "6229876543210", "GS1", "علبة مناديل ورقية فاخرة", "EA", 5d, 22.50d, 5d, 14d },
        };

        for (int r = 0; r < sampleData.Length; r++)
        {
            for (int c = 0; c < sampleData[r].Length; c++)
            {
                var cell = ws.Cell(r + 2, c + 1);
                var val = sampleData[r][c];
                if (val is double dv) cell.Value = dv;
                else cell.Value = val.ToString();

                cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                cell.Style.Border.OutsideBorderColor = XLColor.FromHtml("#CBD5E1");
                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                // Zero-based columns 4 to 7, quantity through tax rate, are right-aligned.
                if (c >= 4 && c <= 7) cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            }
            ws.Row(r + 2).Height = 22;
        }

        ws.Columns().AdjustToContents();
        // Saving is the last step, so nothing is written to filePath if an earlier call throws.
        wb.SaveAs(filePath);
    }
}
