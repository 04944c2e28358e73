using ClosedXML.Excel;
using Eta.Domain.Models;
using Eta.Infrastructure.Persistence;
using Eta.Infrastructure.Reporting;
using Xunit;

namespace Eta.Tests.Infrastructure;

public class TaxReportServiceTests : IDisposable
{
    private readonly TempDb _tmp = new();
    private readonly AppDbContext _db;
    private readonly TaxReportService _reports;
    private static readonly DateTime Day = new(2026, 3, 10);

    public TaxReportServiceTests()
    {
        _db = _tmp.Open();
        _db.EnsureAllTablesCreated();
        _db.Documents.AddRange(
            Doc("INV-1", Day, "Submitted", 1000, 900, 1026),
            Doc("INV-REJ", Day, "Rejected", 5000, 5000, 5700),
            Doc("INV-APR", new DateTime(2026, 4, 2), "Submitted", 700, 700, 798));
        _db.Receipts.AddRange(
            Rec("R-1", Day.AddHours(9), "Submitted", 200, 180, 205.2),
            Rec("R-2", Day.AddHours(10), "Submitted", 100, 100, 114),
            Rec("R-X", Day.AddHours(11), "Cancelled", 999, 999, 999));
        _db.ReceivedDocuments.AddRange(
            Purchase("P-1", "100200300", "مورد أ", Day.AddDays(-5), "Valid", 2000, 2000, 280, 20, 2260),
            Purchase("P-2", "200300400", "مورد ب", Day.AddDays(-4), "Valid", 500, 500, 70, 0, 570),
            Purchase("P-REJ", "100200300", "مورد أ", Day.AddDays(-3), "Rejected", 9000, 9000, 1260, 90, 10170));
        _db.SaveChanges();
        _reports = new TaxReportService(_db);
    }

    public void Dispose() { _db.Dispose(); _tmp.Dispose(); }

    private static StoredDocument Doc(string id, DateTime at, string status, double sales, double net, double total) => new()
    { InternalId = id, DateTimeIssued = at, Status = status, ReceiverId = "300400500", ReceiverName = "عميل", TotalSales = sales, NetAmount = net, TotalAmount = total, RawJson = "{}" };

    private static StoredReceipt Rec(string no, DateTime at, string status, double sales, double net, double total) => new()
    { ReceiptNumber = no, DateTimeIssued = at, Status = status, TotalSales = sales, NetAmount = net, TotalAmount = total, RawJson = "{}" };

    private static StoredReceivedDocument Purchase(string id, string rin, string name, DateTime at, string status, double sales, double net, double vat, double wht, double total) => new()
    { Uuid = id, InternalId = id, IssuerId = rin, IssuerName = name, DateTimeIssued = at, Status = status, TotalSales = sales, NetAmount = net, VatAmount = vat, WhtAmount = wht, TotalAmount = total, SyncedAt = at };

    [Fact]
    public void Vat_return_nets_output_against_input_vat_for_the_period()
    {
        var r = _reports.GenerateVatReturn(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31), new Branch { Name = "ش", RegistrationNumber = "113355779" });

        Assert.Equal((1, 2, 2), (r.InvoicesCount, r.ReceiptsCount, r.ReceivedInvoicesCount));
        Assert.Equal(1300, r.SalesGrossAmount, 2);
        Assert.Equal(120, r.SalesDiscountAmount, 2);
        Assert.Equal(165.2, r.OutputVatAmount, 2);
        Assert.Equal(350, r.InputVatDeductible, 2);
        Assert.Equal(-184.8, r.NetVatDue, 2);
        Assert.True(r.IsCreditBalance);
        Assert.Equal(20, r.NetWhtPayableToEta, 2);
    }

    [Fact]
    public void Wht_form_41_lists_the_quarter_purchases_with_1_percent_fallback_and_exports_totals()
    {
        var r = _reports.GenerateWhtForm41(1, 2026);

        Assert.Equal(new[] { "P-1", "P-2" }, r.Lines.Select(l => l.DocumentNumber).ToArray());
        Assert.Equal(new[] { 20.0, 5.0 }, r.Lines.Select(l => l.TaxAmount).ToArray()); // P-2 had no WHT: 1% of net
        Assert.Equal(25, r.TotalTaxWithheld, 2);
        Assert.Equal(2500, r.TotalGross, 2);

        var path = _tmp.File("form41.xlsx");
        _reports.ExportWhtForm41ToExcel(r, path);
        using var wb = new XLWorkbook(path);
        Assert.Equal(25, wb.Worksheet(1).Cell(8, 10).GetDouble(), 2); // header row 5, two lines, totals row 8
    }

    [Fact]
    public void Sales_and_purchases_analytics_group_by_counterparty()
    {
        var sales = _reports.GenerateSalesAnalytics(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));
        Assert.Equal(new[] { "B2B", "B2C" }, sales.CustomerSummaries.Select(c => c.CustomerType).ToArray());
        Assert.Equal(2, sales.CustomerSummaries[1].TransactionCount);
        Assert.Equal(1345.2, sales.GrandTotalAmount, 2);

        var purchases = _reports.GeneratePurchasesAnalytics(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));
        Assert.Equal(new[] { "100200300", "200300400" }, purchases.SupplierSummaries.Select(s => s.SupplierRin).ToArray());
        Assert.Equal((2, 2500.0, 350.0), (purchases.TotalReceivedInvoices, purchases.GrandTotalPurchases, purchases.GrandTotalInputVat));
    }

    [Fact]
    public void Sent_invoices_export_totals_the_taxes_column_and_adds_no_vat_to_an_exempt_invoice()
    {
        var withWht = Doc("INV-W", Day, "Valid", 1000, 1000, 1130);
        withWht.RawJson = System.Text.Json.JsonSerializer.Serialize(new Document { TaxTotals = { new TaxTotal { TaxType = "T1", Amount = 140 }, new TaxTotal { TaxType = "T4", Amount = 10 } } });
        var exempt = Doc("INV-E", Day, "Valid", 500, 500, 500);
        exempt.RawJson = System.Text.Json.JsonSerializer.Serialize(new Document());

        var path = _tmp.File("sent.xlsx");
        _reports.ExportSentInvoicesToExcel(new[] { withWht, exempt }, path);

        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheet(1); // rows 3-4 the invoices, row 5 the grand total
        Assert.Equal(0, ws.Cell(4, 19).GetDouble());
        Assert.Equal((140.0, 150.0, 150.0), (ws.Cell(5, 19).GetDouble(), ws.Cell(3, 21).GetDouble(), ws.Cell(5, 21).GetDouble()));
    }

    [Fact]
    public void Pos_daily_z_report_covers_the_days_receipts_in_order()
    {
        var z = _reports.GeneratePosDailyZReport(Day.AddHours(15), null, "كاشير 1");

        Assert.Equal(("R-1", "R-2", 2), (z.StartReceiptNumber, z.EndReceiptNumber, z.ReceiptsCount));
        Assert.Equal(20, z.TotalDiscount, 2);
        Assert.Equal(39.2, z.VatAmount, 2);
        Assert.Equal(319.2, z.TotalAmount, 2);
        Assert.Equal("كاشير 1", z.CashierName);
    }
}
