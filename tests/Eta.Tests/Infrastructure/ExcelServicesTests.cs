/*
 * Round-trip tests for the Excel services. Each test generates a template with its sample rows,
 * appends one hand-made row through AppendRow, imports the file and checks counts, computed totals
 * and error texts. Two of the bulk tests also export results and read the sheet back. The expected
 * counts are the template's own samples plus the appended row, so changing a template's sample
 * data changes these expectations.
 */
using ClosedXML.Excel;
using Eta.Domain.Models;
using Eta.Infrastructure.Excel;
using Xunit;

namespace Eta.Tests.Infrastructure;

public class ExcelServicesTests
{
    /// <summary>
    /// Issuer details applied to every imported invoice and receipt; its registration number
    /// becomes the issuer Id.
    /// </summary>
    private static readonly Branch Branch = new() { Name = "مؤسسة الاختبار", RegistrationNumber = "113355779", ActivityCode = "4650", BranchId = "0" };

    /// <summary>
    /// Reopens the saved workbook, writes after the last used row of the first sheet and saves, so
    /// each call adds exactly one row. Doubles are written as numbers and everything else as text,
    /// which is how a non-numeric quantity such as abc reaches the importer.
    /// </summary>
    private static void AppendRow(string path, params object[] cells)
    {
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheet(1);
        int row = ws.LastRowUsed()!.RowNumber() + 1;
        for (int i = 0; i < cells.Length; i++)
            ws.Cell(row, i + 1).Value = cells[i] is double d ? d : cells[i].ToString();
        wb.Save();
    }

    [Fact]
    public void Invoice_template_imports_its_sample_lines_and_flags_a_bad_row()
    {
        using var tmp = new TempDb();
        var path = tmp.File("invoice.xlsx");
        new ExcelTemplateService().GenerateInvoiceTemplate(path);
        // The quantity column holds text, which makes this the one invalid row after the
        // template's three samples.
        AppendRow(path, "EG-113355779-9", "EGS", "صنف خاطئ", "EA", "abc", 10d, 0d, "T1", 14d);

        var result = new ExcelImportService().ImportInvoiceLines(path);

        // 4 rows = the template's 3 sample rows + the appended one.
        Assert.Equal((4, 3, 1), (result.TotalRows, result.ValidRowsCount, result.InvalidRowsCount));
        var first = result.Rows[0];
        Assert.Equal(101460, first.Total, 2); // (2 x 45000 - 1000) x 1.14
        Assert.Equal("EG-113355779-1001", first.ParsedItem!.ItemCode);
        var bad = result.Rows[3];
        // A row with errors gets no parsed item, only messages; here the message is that the
        // quantity value is invalid.
        Assert.Null(bad.ParsedItem);
        Assert.Contains("قيمة الكمية غير صحيحة.", bad.ErrorMessages);
    }

    [Fact]
    public void Bulk_invoices_are_grouped_validated_and_results_exported()
    {
        using var tmp = new TempDb();
        var path = tmp.File("bulk-invoices.xlsx");
        var svc = new BulkInvoiceExcelService();
        svc.GenerateBulkInvoiceTemplate(path);
        // a B2B invoice whose customer has no registration number
        AppendRow(path, "INV-BAD", "I", "2026-09-28", "4650", "B", "", "عميل بلا رقم", "EG", "Cairo", "x", "x", "1",
            "EGP", 1d, "", "EG-113355779-1001", "EGS", "صنف", "EA", 1d, 100d, 0d, "T1", "V009", 14d, 0d);

        // The appended invoice has a business receiver with an empty registration number. Its
        // single line still counts toward the total even though the invoice is rejected.
        var result = svc.ImportBulkInvoices(path, Branch);

        // The template contributes four valid invoices with five lines; the appended row adds the
        // fifth invoice and the sixth line.
        Assert.Equal((5, 4, 1, 6), (result.TotalInvoicesCount, result.ValidInvoicesCount, result.InvalidInvoicesCount, result.TotalLinesCount));
        var inv1 = result.ValidInvoices.Single(d => d.InternalId == "INV-2026-001");
        Assert.Equal(2, inv1.InvoiceLines.Count);
        // The issuer Id comes from the Branch, not from the sheet.
        Assert.Equal("113355779", inv1.Issuer.Id);
        Assert.Contains(result.InvalidInvoices.Single().Errors, e => e.Contains("رقم التسجيل الضريبي مطلوب"));

        var outPath = tmp.File("bulk-invoices-results.xlsx");
        // Each imported item, valid or not, maps to one export record, with its errors joined by "
        // - ".
        svc.ExportSubmissionResults(outPath, result.AllItems.Select(i => new BulkInvoiceExportRecord
        {
            InternalId = i.InternalId, ReceiverName = i.ReceiverName, Status = i.IsValid ? "Valid" : "Rejected",
            TotalAmount = i.Document.TotalAmount, LinesCount = i.Document.InvoiceLines.Count, ErrorOrNotes = string.Join(" - ", i.Errors)
        }));
        using var wb = new XLWorkbook(outPath);
        var ws = wb.Worksheet(1);
        // One row above the five results; the rejected invoice, appended last, stays last in row
        // 6, with status in column 1 and id in column 2.
        Assert.Equal(6, ws.LastRowUsed()!.RowNumber());
        Assert.Equal("INV-BAD", ws.Cell(6, 2).GetString());
        Assert.Equal("Rejected", ws.Cell(6, 1).GetString());
    }

    [Fact]
    public void Bulk_invoice_in_foreign_currency_is_priced_in_egp_and_needs_its_exchange_rate()
    {
        using var tmp = new TempDb();
        var path = tmp.File("bulk-usd.xlsx");
        var svc = new BulkInvoiceExcelService();
        svc.GenerateBulkInvoiceTemplate(path);
        // Exchange rate 50 converts each USD amount: 100 USD of sales becomes 5000 EGP and the 10
        // USD discount becomes 500.
        AppendRow(path, "INV-USD", "I", "2026-09-28", "4650", "F", "SA-1", "عميل أجنبي", "SA", "Riyadh", "x", "x", "1",
            "USD", 50d, "", "EG-113355779-3001", "EGS", "خدمة", "EA", 1d, 100d, 10d, "T1", "V009", 14d, 0d);
        // The same invoice with an empty exchange-rate cell, which must be refused.
        AppendRow(path, "INV-NO-RATE", "I", "2026-09-28", "4650", "F", "SA-1", "عميل أجنبي", "SA", "Riyadh", "x", "x", "1",
            "USD", "", "", "EG-113355779-3001", "EGS", "خدمة", "EA", 1d, 100d, 0d, "T1", "V009", 14d, 0d);

        var result = svc.ImportBulkInvoices(path, Branch);

        var usd = result.ValidInvoices.Single(d => d.InternalId == "INV-USD");
        // Net 4500 plus a 14% T1 of 630 gives 5130.
        Assert.Equal((5000.0, 500.0, 4500.0, 5130.0), (usd.TotalSalesAmount, usd.TotalDiscountAmount, usd.NetAmount, usd.TotalAmount)); // 100 USD less 10 USD at 50
        Assert.Contains(result.InvalidInvoices.Single(i => i.InternalId == "INV-NO-RATE").Errors, e => e.Contains("سعر الصرف"));
    }

    [Fact]
    public void Bulk_receipts_are_grouped_validated_and_results_exported()
    {
        using var tmp = new TempDb();
        var path = tmp.File("bulk-receipts.xlsx");
        var svc = new BulkReceiptExcelService();
        svc.GenerateBulkReceiptTemplate(path);
        // a return receipt without the original receipt's UUID
        AppendRow(path, "REC-RET-1", "R", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), "C", "P", "", "مستهلك", "",
            "EG-113355779-2001", "EGS", "مرتجع", "EA", 1d, 50d, 0d, "T1", "V009", 14d, 0d, "");

        // The POS device supplies the seller's serial number and branch code for every receipt.
        // The appended return receipt leaves its final column, the original receipt's UUID, empty.
        var result = svc.ImportBulkReceipts(path, Branch, new PosDevice { SerialNumber = "POS-77", BranchCode = "3" });

        // The template samples give three valid receipts with four lines; the appended return adds
        // the fourth receipt and the fifth line.
        Assert.Equal((4, 3, 1, 5), (result.TotalReceiptsCount, result.ValidReceiptsCount, result.InvalidReceiptsCount, result.TotalLinesCount));
        var r2 = result.ValidReceipts.Single(r => r.Header.ReceiptNumber == "REC-2026-002");
        Assert.Equal(2636, r2.TotalAmount, 2); // 2400 x 1.14 - 100 extra discount
        Assert.Equal(("POS-77", "3"), (r2.Seller.DeviceSerialNumber, r2.Seller.BranchCode));
        // The only invalid receipt is the return, rejected for its missing Reference UUID.
        Assert.Contains(result.AllItems.Single(i => !i.IsValid).Errors, e => e.Contains("Reference UUID"));

        var outPath = tmp.File("bulk-receipts-results.xlsx");
        svc.ExportSubmissionResults(outPath, result.AllItems.Select(i => new BulkReceiptExportRecord
        {
            ReceiptNumber = i.ReceiptNumber, BuyerName = i.BuyerName, Status = i.IsValid ? "Valid" : "Rejected",
            TotalAmount = i.Receipt.TotalAmount, LinesCount = i.Receipt.ItemData.Count
        }));
        using var wb = new XLWorkbook(outPath);
        var ws = wb.Worksheet(1);
        // One row above the four results; the return receipt stays last, in row 5 with its number
        // in column 2.
        Assert.Equal(5, ws.LastRowUsed()!.RowNumber());
        Assert.Equal("REC-RET-1", ws.Cell(5, 2).GetString());
    }
}
