/*
 * Builds tax and sales reports from stored sales invoices, point-of-sale receipts and received
 * purchase documents, and writes them as right-to-left Excel workbooks through ClosedXML. Each
 * Generate method queries the shared database context for an inclusive day range, drops cancelled
 * or rejected records, loads the rows into memory and aggregates them into a report object. Each
 * Export method only lays out cells from a report object or a record list it is given, then saves
 * the workbook to the path. A caller normally generates a report and then passes it to the
 * matching export. Two private helpers map a quarter to its dates and write label/value rows whose
 * row counter advances by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using Eta.Domain.Models;
using Eta.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Eta.Infrastructure.Reporting
{
    /// <summary>
    /// Stateless apart from the injected context, so one instance can produce many reports. Every
    /// query is materialized with ToList before any Sum or GroupBy, so the aggregation runs in
    /// memory rather than in the database.
    /// </summary>
    public class TaxReportService
    {
        /// <summary>
        /// Database context used by the Generate methods. The Export methods never touch it.
        /// </summary>
        private readonly AppDbContext _db;

        /// <summary>
        /// The context is stored as given. Its lifetime belongs to whoever created it.
        /// </summary>
        public TaxReportService(AppDbContext db)
        {
            _db = db;
        }

        // ==== COMPREHENSIVE VAT RETURN FORM 10 REPORT ====
        public VatReturnReport GenerateVatReturn(DateTime from, DateTime to, Branch? branch = null)
        {
            // Both bounds drop the time of day, so the window covers whole days. For a from value
            // of day A at 15:00 and a to value of day B at 09:00, the range runs from A 00:00 to
            // the last tick of B. Sales invoices exclude the statuses Cancelled and Rejected,
            // while receipts exclude only Cancelled. Each of the three queries runs separately
            // against the context.
            var start = from.Date;
            // Adding one day and stepping back a single tick gives 23:59:59.9999999 of the to day.
            // This lets the queries use an inclusive <= and still catch documents issued late on
            // the last day, which a plain to.Date would miss.
            var end = to.Date.AddDays(1).AddTicks(-1);

            // Fetch Outgoing
            var myInvoices = _db.Documents
                .Where(d => d.DateTimeIssued >= start && d.DateTimeIssued <= end && d.Status != "Cancelled" && d.Status != "Rejected")
                .ToList();

            // Receipts are filtered on Cancelled alone. A receipt with any other status, including
            // Rejected, is counted in the sales totals.
            var myReceipts = _db.Receipts
                .Where(r => r.DateTimeIssued >= start && r.DateTimeIssued <= end && r.Status != "Cancelled")
                .ToList();

            // Fetch Incoming
            var receivedInvoices = _db.ReceivedDocuments
                .Where(p => p.DateTimeIssued >= start && p.DateTimeIssued <= end && p.Status != "Rejected" && p.Status != "Cancelled")
                .ToList();

            // Outgoing Stats
            var sumGrossInv = myInvoices.Sum(i => i.TotalSales);
            // Gross and net are summed separately for invoices and receipts because the
            // invoice-only net is needed again below for the withholding estimate. Sum over an
            // empty list gives 0, so an empty period yields an all-zero report rather than an
            // error.
            var sumGrossRec = myReceipts.Sum(r => r.TotalSales);
            // The invoice net total feeds both SalesNetAmount and SalesWhtDeductedByCustomers.
            var sumNetInv = myInvoices.Sum(i => i.NetAmount);
            // The receipt net total is added to the invoice net total for the combined sales net.
            var sumNetRec = myReceipts.Sum(r => r.NetAmount);

            // Output VAT per document is taken as TotalAmount minus NetAmount, floored at zero.
            // For example, total 1140 with net 1000 gives 140. A document whose total is below its
            // net, such as total 900 with net 1000, contributes 0 instead of -100.
            var outVat = myInvoices.Sum(i => Math.Max(0, i.TotalAmount - i.NetAmount));
            // Receipts use the same floored difference as invoices, so the two VAT figures can be
            // added directly.
            var recVat = myReceipts.Sum(r => Math.Max(0, r.TotalAmount - r.NetAmount));

            // Incoming Stats
            var sumGrossPur = receivedInvoices.Sum(p => p.TotalSales);
            // Unlike the sales side, purchase discount, VAT and withholding are read from the
            // stored fields of each received document rather than derived from a difference.
            var sumDiscPur = receivedInvoices.Sum(p => p.TotalDiscount);
            // The net purchases total becomes PurchasesNetAmount in the report.
            var sumNetPur = receivedInvoices.Sum(p => p.NetAmount);
            // Input VAT is the sum of the stored VatAmount of each accepted received document.
            var sumInputVat = receivedInvoices.Sum(p => p.VatAmount);
            // The stored withholding amounts are summed as is. Zero amounts stay zero here, unlike
            // the 1% fallback used in the Form 41 list.
            var sumWhtOut = receivedInvoices.Sum(p => p.WhtAmount);

            // The sales discount is derived as combined gross minus combined net. For example,
            // gross 5000 and net 4600 give 400. SalesWhtDeductedByCustomers is 1% of the invoice
            // net only, so receipt sales never add to it. Without a branch, the name and
            // registration number fall back to fixed literals. FromDate and ToDate keep the
            // caller's original values, not the widened bounds.
            return new VatReturnReport
            {
                FromDate = from,
                ToDate = to,
                CompanyName = branch?.Name ?? "مؤسسة النخبة التجريبية",
                RegistrationNumber = branch?.RegistrationNumber ?? "113355779",

                // Sales
                InvoicesCount = myInvoices.Count,
                ReceiptsCount = myReceipts.Count,
                SalesGrossAmount = sumGrossInv + sumGrossRec,
                SalesDiscountAmount = (sumGrossInv + sumGrossRec) - (sumNetInv + sumNetRec),
                SalesNetAmount = sumNetInv + sumNetRec,
                OutputVatAmount = outVat + recVat,
                SalesWhtDeductedByCustomers = sumNetInv * 0.01,

                // Purchases
                ReceivedInvoicesCount = receivedInvoices.Count,
                PurchasesGrossAmount = sumGrossPur,
                PurchasesDiscountAmount = sumDiscPur,
                PurchasesNetAmount = sumNetPur,
                InputVatDeductible = sumInputVat,
                PurchasesWhtDeductedFromSuppliers = sumWhtOut
            };
        }

        // ==== WHT FORM 41 COMPLETE LIST REPORT ====
        public WhtForm41Report GenerateWhtForm41(int quarter, int year, Branch? branch = null)
        {
            // The quarter is turned into its first and last calendar day. The end is then widened
            // to the last tick of that day in the same way as the other reports. A quarter outside
            // 1 to 4 yields the whole year.
            var dates = GetQuarterDates(quarter, year);
            var start = dates.Start.Date;
            var end = dates.End.Date.AddDays(1).AddTicks(-1);

            // Received documents are sorted by issue time, so the sequence numbers below follow
            // chronological order. The same Rejected and Cancelled exclusion as the purchases
            // analytics applies.
            var received = _db.ReceivedDocuments
                .Where(p => p.DateTimeIssued >= start && p.DateTimeIssued <= end && p.Status != "Rejected" && p.Status != "Cancelled")
                .OrderBy(p => p.DateTimeIssued)
                .ToList();

            // One list line is built per received document. Suppliers are not merged, so a
            // supplier with three invoices appears three times.
            var lines = new List<WhtForm41Line>();
            // Sequence numbering starts at 1 and increases by one per line in date order.
            int seq = 1;
            foreach (var r in received)
            {
                // A positive stored withholding amount is used as is. Zero or a negative amount
                // falls back to 1% of net, so a net of 2500 with no stored amount gives 25. This
                // keeps every line carrying a withheld value at the fixed 1.0 rate written beside
                // it.
                double whtAmt = r.WhtAmount > 0 ? r.WhtAmount : (r.NetAmount * 0.01);
                lines.Add(new WhtForm41Line
                {
                    Sequence = seq++,
                    SupplierRin = r.IssuerId,
                    SupplierName = r.IssuerName,
                    DocumentNumber = r.InternalId,
                    DocumentDate = r.DateTimeIssued,
                    NatureOfDeal = "توريدات وسلع وتجهيزات (1%)",
                    GrossAmount = r.TotalSales,
                    NetAmount = r.NetAmount,
                    TaxRate = 1.0,
                    TaxAmount = whtAmt
                });
            }

            // The tax file number is a fixed prefix followed by the branch registration number, or
            // by the same fallback number used for RegistrationNumber. FromDate and ToDate hold
            // the unwidened quarter dates.
            return new WhtForm41Report
            {
                Quarter = quarter,
                Year = year,
                FromDate = dates.Start,
                ToDate = dates.End,
                CompanyName = branch?.Name ?? "مؤسسة النخبة التجريبية",
                RegistrationNumber = branch?.RegistrationNumber ?? "113355779",
                TaxFileNumber = "EG-41-" + (branch?.RegistrationNumber ?? "113355779"),
                Lines = lines
            };
        }

        // ==== COMPREHENSIVE SALES & CUSTOMER ANALYTICS REPORT ====
        public SalesAnalyticsReport GenerateSalesAnalytics(DateTime from, DateTime to)
        {
            // The same whole-day window and status filters as the VAT return are used. Invoices
            // drop Cancelled and Rejected, while receipts drop only Cancelled.
            var start = from.Date;
            var end = to.Date.AddDays(1).AddTicks(-1);

            // Only sales invoices are grouped by customer. Receipts have no receiver and are
            // summarized as one block further down.
            var invoices = _db.Documents
                .Where(d => d.DateTimeIssued >= start && d.DateTimeIssued <= end && d.Status != "Cancelled" && d.Status != "Rejected")
                .ToList();

            // Receipts are loaded in full because their count and sums feed both the single B2C
            // row and the grand totals.
            var receipts = _db.Receipts
                .Where(r => r.DateTimeIssued >= start && r.DateTimeIssued <= end && r.Status != "Cancelled")
                .ToList();

            // Grouping uses the pair of receiver id and receiver name. The same id stored under
            // two spellings of the name therefore produces two customer rows. A blank name is
            // shown as a fixed placeholder label, and every invoice group is tagged B2B. VAT per
            // group uses the same floored TotalAmount minus NetAmount as the VAT return. Rows are
            // ordered by descending TotalAmount.
            var customerGrouped = invoices
                .GroupBy(d => new { d.ReceiverId, d.ReceiverName })
                .Select(g => new SalesCustomerSummary
                {
                    CustomerName = string.IsNullOrWhiteSpace(g.Key.ReceiverName) ? "عميل غير محدد" : g.Key.ReceiverName,
                    CustomerRin = g.Key.ReceiverId,
                    CustomerType = "B2B",
                    TransactionCount = g.Count(),
                    TotalSales = g.Sum(x => x.TotalSales),
                    NetAmount = g.Sum(x => x.NetAmount),
                    VatAmount = g.Sum(x => Math.Max(0, x.TotalAmount - x.NetAmount)),
                    TotalAmount = g.Sum(x => x.TotalAmount)
                })
                .OrderByDescending(c => c.TotalAmount)
                .ToList();

            // The receipt row is added only when at least one receipt exists, so a period without
            // receipts shows no empty B2C line.
            if (receipts.Any())
            {
                // This row is appended after the descending sort, so it always appears last, even
                // when receipt sales exceed every single customer. Its id column carries a
                // descriptive label instead of a registration number.
                customerGrouped.Add(new SalesCustomerSummary
                {
                    CustomerName = "مبيعات نقطة البيع للمستهلكين (POS Cash Receipts)",
                    CustomerRin = "جمهور المستهلكين",
                    CustomerType = "B2C",
                    TransactionCount = receipts.Count,
                    TotalSales = receipts.Sum(r => r.TotalSales),
                    NetAmount = receipts.Sum(r => r.NetAmount),
                    VatAmount = receipts.Sum(r => Math.Max(0, r.TotalAmount - r.NetAmount)),
                    TotalAmount = receipts.Sum(r => r.TotalAmount)
                });
            }

            // The grand totals are recomputed from the raw invoice and receipt lists, not summed
            // from the customer rows. They still match those rows because both use the same
            // per-document formulas.
            return new SalesAnalyticsReport
            {
                FromDate = from,
                ToDate = to,
                TotalInvoices = invoices.Count,
                TotalReceipts = receipts.Count,
                GrandTotalSales = invoices.Sum(i => i.TotalSales) + receipts.Sum(r => r.TotalSales),
                GrandTotalVat = invoices.Sum(i => Math.Max(0, i.TotalAmount - i.NetAmount)) + receipts.Sum(r => Math.Max(0, r.TotalAmount - r.NetAmount)),
                GrandTotalAmount = invoices.Sum(i => i.TotalAmount) + receipts.Sum(r => r.TotalAmount),
                CustomerSummaries = customerGrouped
            };
        }

        // ==== COMPREHENSIVE PURCHASES & SUPPLIER ANALYTICS REPORT ====
        public PurchasesAnalyticsReport GeneratePurchasesAnalytics(DateTime from, DateTime to)
        {
            // Purchases use the same whole-day window as the sales reports and the same Rejected
            // and Cancelled exclusion as the VAT return and Form 41.
            var start = from.Date;
            var end = to.Date.AddDays(1).AddTicks(-1);

            // The received documents are loaded once. The same list feeds both the supplier
            // grouping and the grand totals.
            var received = _db.ReceivedDocuments
                .Where(p => p.DateTimeIssued >= start && p.DateTimeIssued <= end && p.Status != "Rejected" && p.Status != "Cancelled")
                .ToList();

            // Suppliers are grouped by the pair of issuer id and issuer name, so a name change
            // under one id gives separate rows. VAT and withholding are summed from stored fields
            // with no fallback. Rows are ordered by descending GrandTotal, which is the sum of
            // each document's TotalAmount.
            var supplierGrouped = received
                .GroupBy(p => new { p.IssuerId, p.IssuerName })
                .Select(g => new SupplierPurchasesSummary
                {
                    SupplierName = g.Key.IssuerName,
                    SupplierRin = g.Key.IssuerId,
                    InvoicesCount = g.Count(),
                    TotalPurchases = g.Sum(x => x.TotalSales),
                    NetAmount = g.Sum(x => x.NetAmount),
                    VatInputAmount = g.Sum(x => x.VatAmount),
                    WhtAmount = g.Sum(x => x.WhtAmount),
                    GrandTotal = g.Sum(x => x.TotalAmount)
                })
                .OrderByDescending(s => s.GrandTotal)
                .ToList();

            // The grand totals come straight from the document list. With no documents every
            // figure is 0 and the supplier list is empty.
            return new PurchasesAnalyticsReport
            {
                FromDate = from,
                ToDate = to,
                TotalReceivedInvoices = received.Count,
                GrandTotalPurchases = received.Sum(p => p.TotalSales),
                GrandTotalInputVat = received.Sum(p => p.VatAmount),
                GrandTotalWht = received.Sum(p => p.WhtAmount),
                GrandTotalAmount = received.Sum(p => p.TotalAmount),
                SupplierSummaries = supplierGrouped
            };
        }

        // ==== POS DAILY Z-REPORT ====
        public PosDailyZReport GeneratePosDailyZReport(DateTime date, Branch? branch = null, string? cashierName = null)
        {
            // The report covers exactly one calendar day: midnight of the given date up to the
            // last tick before the next midnight. Any time part of the input is ignored.
            var start = date.Date;
            var end = date.Date.AddDays(1).AddTicks(-1);

            // Receipts are ordered by issue time so that the first and last elements give the
            // opening and closing receipt numbers of the day.
            var receipts = _db.Receipts
                .Where(r => r.DateTimeIssued >= start && r.DateTimeIssued <= end && r.Status != "Cancelled")
                .OrderBy(r => r.DateTimeIssued)
                .ToList();

            // With no receipts, both receipt numbers become "-" and all sums are 0. The discount
            // is TotalSales minus NetAmount per receipt and is not floored, while VAT is floored
            // at zero. The device serial, branch name and cashier name fall back to fixed labels
            // when not supplied. ReceiptsList hands the loaded receipt entities to the caller.
            return new PosDailyZReport
            {
                ReportDate = date.Date,
                PosSerial = branch?.SerialDevice ?? "POS-MAIN-001",
                BranchName = branch?.Name ?? "الفرع الرئيسي",
                CashierName = cashierName ?? "كاشير الوردية",
                StartReceiptNumber = receipts.FirstOrDefault()?.ReceiptNumber ?? "-",
                EndReceiptNumber = receipts.LastOrDefault()?.ReceiptNumber ?? "-",
                ReceiptsCount = receipts.Count,
                TotalSales = receipts.Sum(r => r.TotalSales),
                TotalDiscount = receipts.Sum(r => r.TotalSales - r.NetAmount),
                NetAmount = receipts.Sum(r => r.NetAmount),
                VatAmount = receipts.Sum(r => Math.Max(0, r.TotalAmount - r.NetAmount)),
                TotalAmount = receipts.Sum(r => r.TotalAmount),
                ReceiptsList = receipts
            };
        }

        // ==== EXCEL EXPORT FORM 10 ====
        public void ExportVatReturnToExcel(VatReturnReport r, string filePath)
        {
            // The workbook is disposed at the end of the method by the using declaration, after
            // SaveAs has written the file. Any exception from ClosedXML or the file system
            // propagates to the caller.
            using var wb = new XLWorkbook();
            // The sheet is set to right-to-left because every label is Arabic. Column 1 therefore
            // appears at the right edge in Excel.
            var ws = wb.Worksheets.Add("إقرار ض.ق.م نموذج 10");
            ws.RightToLeft = true;

            // Title rows 1 to 3 are merged across columns 1 to 5, while section headers below are
            // merged across only 1 to 4.
            ws.Cell(1, 1).Value = "جمهورية مصر العربية - مصلحة الضرائب المصرية";
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 13;
            ws.Range(1, 1, 1, 5).Merge();

            ws.Cell(2, 1).Value = $"إقرار ضريبة القيمة المضافة وضريبة الجدول (نموذج 10) - الفترة من {r.FromDate:yyyy-MM-dd} إلى {r.ToDate:yyyy-MM-dd}";
            ws.Cell(2, 1).Style.Font.Bold = true;
            ws.Cell(2, 1).Style.Font.FontSize = 12;
            ws.Cell(2, 1).Style.Font.FontColor = XLColor.FromArgb(232, 85, 35);
            ws.Range(2, 1, 2, 5).Merge();

            ws.Cell(3, 1).Value = $"الشركة: {r.CompanyName} | رقم التسجيل الضريبي: {r.RegistrationNumber}";
            ws.Range(3, 1, 3, 5).Merge();

            // Row 4 is left empty as a spacer. From here on the shared counter is advanced by
            // SetExcelRow through ref, and by explicit increments after each section header.
            int row = 5;
            // Outgoing Section
            ws.Cell(row, 1).Value = "أولاً: المبيعات والمخرجات (Output VAT)";
            // The section header is styled on the single cell before merging. ClosedXML keeps the
            // top-left cell's style for the merged range.
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Fill.BackgroundColor = XLColor.FromArgb(30, 41, 59);
            ws.Cell(row, 1).Style.Font.FontColor = XLColor.White;
            ws.Range(row, 1, row, 4).Merge();
            row++;

            // Counts are passed as strings, so SetExcelRow writes them as text without currency
            // formatting. Only double values take the numeric path.
            SetExcelRow(ws, ref row, "عدد فواتير المبيعات (B2B)", r.InvoicesCount.ToString());
            SetExcelRow(ws, ref row, "عدد إيصالات الكاشير (B2C)", r.ReceiptsCount.ToString());
            SetExcelRow(ws, ref row, "إجمالي قيمة المبيعات قبل الخصم", r.SalesGrossAmount, true);
            SetExcelRow(ws, ref row, "إجمالي الخصم التجاري الممنوح", r.SalesDiscountAmount, true);
            SetExcelRow(ws, ref row, "صافي وعاء المبيعات الخاضع للضريبة", r.SalesNetAmount, true);
            SetExcelRow(ws, ref row, "ضريبة القيمة المضافة المحصلة (14% T1)", r.OutputVatAmount, true, XLColor.FromArgb(16, 185, 129));
            SetExcelRow(ws, ref row, "خصم تحت حساب الضريبة مخصوم من العملاء (1% T4)", r.SalesWhtDeductedByCustomers, true);
            // An empty row separates the output section from the input section.
            row++;

            // Incoming Section
            ws.Cell(row, 1).Value = "ثانياً: المشتريات والمدخلات القابلة للخصم (Input VAT)";
            // The input section header repeats the same dark fill and white font as the output
            // section header.
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Fill.BackgroundColor = XLColor.FromArgb(30, 41, 59);
            ws.Cell(row, 1).Style.Font.FontColor = XLColor.White;
            ws.Range(row, 1, row, 4).Merge();
            row++;

            // The purchases discount exists on the report but is not written to the sheet. Only
            // count, gross, net, input VAT and withholding appear.
            SetExcelRow(ws, ref row, "عدد فواتير المشتريات المعتمدة من المصلحة", r.ReceivedInvoicesCount.ToString());
            SetExcelRow(ws, ref row, "إجمالي قيمة المشتريات قبل الخصم", r.PurchasesGrossAmount, true);
            SetExcelRow(ws, ref row, "صافي وعاء المشتريات الخاضع للضريبة", r.PurchasesNetAmount, true);
            SetExcelRow(ws, ref row, "ضريبة المدخلات القابلة للخصم والمقاصة (14% T1)", r.InputVatDeductible, true, XLColor.FromArgb(2, 132, 199));
            SetExcelRow(ws, ref row, "ضرائب الخصم والتحصيل المخصومة للموردين (1% T4)", r.PurchasesWhtDeductedFromSuppliers, true);
            // Another blank spacer row precedes the settlement section.
            row++;

            // Summary Section
            ws.Cell(row, 1).Value = "ثالثاً: التسوية الصافية لضريبة القيمة المضافة";
            // The settlement header uses the orange fill that the title row uses as font colour,
            // setting it apart from the two dark section headers.
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Fill.BackgroundColor = XLColor.FromArgb(232, 85, 35);
            ws.Cell(row, 1).Style.Font.FontColor = XLColor.White;
            ws.Range(row, 1, row, 4).Merge();
            row++;

            // IsCreditBalance, NetVatDue and NetWhtPayableToEta are read from the report object
            // and are not computed in this method. The label and colour switch on the credit flag.
            string vatLabel = r.IsCreditBalance ? "رصيد دائن مسترد / مرحل للفترة القادمة" : "صافي ضريبة القيمة المضافة المستحقة واجبة السداد للمصلحة";
            var vatColor = r.IsCreditBalance ? XLColor.FromArgb(37, 99, 235) : XLColor.FromArgb(220, 38, 38);
            // The absolute value is written so that a credit balance is shown as a positive
            // amount. Its direction is carried by the label and colour chosen above.
            SetExcelRow(ws, ref row, vatLabel, Math.Abs(r.NetVatDue), true, vatColor, isBold: true);
            SetExcelRow(ws, ref row, "ضريبة الخصم والتحصيل الواجبة التوريد بنموذج 41", r.NetWhtPayableToEta, true, XLColor.FromArgb(220, 38, 38), isBold: true);

            // Columns are sized to their content last, after every cell is filled, so the widths
            // reflect the final text.
            ws.Columns().AdjustToContents();
            wb.SaveAs(filePath);
        }

        // ==== EXCEL EXPORT FORM 41 COMPLETE MASTER ====
        public void ExportWhtForm41ToExcel(WhtForm41Report r, string filePath)
        {
            // The quarter number becomes part of the sheet name. Title rows are merged across nine
            // columns, while the table below uses ten.
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add($"نموذج 41 ضرائب الربع {r.Quarter}");
            ws.RightToLeft = true;

            ws.Cell(1, 1).Value = "مصلحة الضرائب المصرية - الإدارة العامة لتجميع نماذج الخصم والتحصيل";
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 13;
            ws.Range(1, 1, 1, 9).Merge();

            ws.Cell(2, 1).Value = $"نموذج 41 ضرائب - بيان التعاملات عن الربع ({r.Quarter}) لسنة {r.Year}";
            ws.Cell(2, 1).Style.Font.Bold = true;
            ws.Cell(2, 1).Style.Font.FontSize = 12;
            ws.Cell(2, 1).Style.Font.FontColor = XLColor.FromArgb(232, 85, 35);
            ws.Range(2, 1, 2, 9).Merge();

            ws.Cell(3, 1).Value = $"الممول: {r.CompanyName} | رقم التسجيل: {r.RegistrationNumber} | رقم الملف: {r.TaxFileNumber}";
            ws.Range(3, 1, 3, 9).Merge();

            // Row 4 is a spacer, the header sits on row 5, and data rows start on row 6.
            int row = 5;
            // The header order fixes the column layout used by the data and total rows below.
            // Reordering it means renumbering every ws.Cell column index in this method.
            var headers = new[] { "م", "رقم التسجيل الضريبي للمورد", "اسم المورد / الجهة", "رقم الفاتورة", "تاريخ التعامل", "طبيعة التعامل", "القيمة الإجمالية", "الصافي الخاضع للخصم", "النسبة", "قيمة الضريبة المخصومة" };
            for (int i = 0; i < headers.Length; i++)
            {
                var cell = ws.Cell(row, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromArgb(30, 41, 59);
                cell.Style.Font.FontColor = XLColor.White;
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }
            row++;

            // One row is written per Form 41 line in the order stored in the report, which
            // GenerateWhtForm41 sorts by date.
            foreach (var ln in r.Lines)
            {
                ws.Cell(row, 1).Value = ln.Sequence;
                ws.Cell(row, 2).Value = ln.SupplierRin;
                ws.Cell(row, 3).Value = ln.SupplierName;
                ws.Cell(row, 4).Value = ln.DocumentNumber;
                // The date is written as text in year-month-day form, so Excel will not treat it
                // as a date value.
                ws.Cell(row, 5).Value = ln.DocumentDate.ToString("yyyy-MM-dd");
                ws.Cell(row, 6).Value = ln.NatureOfDeal;
                ws.Cell(row, 7).Value = ln.GrossAmount;
                ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 8).Value = ln.NetAmount;
                ws.Cell(row, 8).Style.NumberFormat.Format = "#,##0.00";
                // The rate is written as text with a percent sign. A rate of 1.0 is written as
                // "1%", which leaves column 9 out of numeric sums.
                ws.Cell(row, 9).Value = $"{ln.TaxRate}%";
                ws.Cell(row, 10).Value = ln.TaxAmount;
                ws.Cell(row, 10).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 10).Style.Font.Bold = true;
                row++;
            }

            // The totals label is merged across columns 1 to 6 so that the sums line up under
            // gross, net and tax.
            ws.Cell(row, 1).Value = "الإجمالي العام:";
            ws.Range(row, 1, row, 6).Merge();
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // TotalGross, TotalNet and TotalTaxWithheld are read from the report object rather
            // than re-added here. Column 9 is left empty because a rate has no meaningful sum.
            ws.Cell(row, 7).Value = r.TotalGross;
            ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
            ws.Cell(row, 7).Style.Font.Bold = true;
            ws.Cell(row, 8).Value = r.TotalNet;
            ws.Cell(row, 8).Style.NumberFormat.Format = "#,##0.00";
            ws.Cell(row, 8).Style.Font.Bold = true;
            ws.Cell(row, 10).Value = r.TotalTaxWithheld;
            ws.Cell(row, 10).Style.NumberFormat.Format = "#,##0.00";
            ws.Cell(row, 10).Style.Font.Bold = true;
            ws.Cell(row, 10).Style.Font.FontColor = XLColor.FromArgb(220, 38, 38);

            ws.Columns().AdjustToContents();
            wb.SaveAs(filePath);
        }

        // ==== EXCEL EXPORT RECEIVED INVOICES LOG ====
        public void ExportReceivedInvoicesToExcel(IEnumerable<StoredReceivedDocument> docs, string filePath)
        {
            // The method takes any sequence of received documents and does no filtering of its
            // own, so rejected ones appear if the caller passes them.
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("فواتير المشتريات المستلمة");
            ws.RightToLeft = true;

            ws.Cell(1, 1).Value = "سجل فواتير المشتريات المستلمة من مصلحة الضرائب المصرية";
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 13;
            // The title is merged across nine columns, although twelve header columns follow.
            ws.Range(1, 1, 1, 9).Merge();

            // Row 2 is a spacer, headers go on row 3, and data starts on row 4.
            int row = 3;
            var headers = new[] { "معرّف ETA (UUID)", "رقم الفاتورة", "اسم المورد", "رقم تسجيل المورد", "تاريخ الإصدار", "إجمالي المشتريات", "الخصم", "الصافي", "ض.ق.م 14%", "خصم 1% T4", "الإجمالي النهائي", "الحالة" };
            for (int i = 0; i < headers.Length; i++)
            {
                var cell = ws.Cell(row, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromArgb(232, 85, 35);
                cell.Style.Font.FontColor = XLColor.White;
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }
            row++;

            // The sequence is enumerated once as it is written. A deferred query passed in runs
            // during this loop.
            foreach (var d in docs)
            {
                ws.Cell(row, 1).Value = d.Uuid;
                ws.Cell(row, 2).Value = d.InternalId;
                ws.Cell(row, 3).Value = d.IssuerName;
                ws.Cell(row, 4).Value = d.IssuerId;
                // The issue time is written as text including hours and minutes.
                ws.Cell(row, 5).Value = d.DateTimeIssued.ToString("yyyy-MM-dd HH:mm");
                ws.Cell(row, 6).Value = d.TotalSales;
                ws.Cell(row, 6).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 7).Value = d.TotalDiscount;
                ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 8).Value = d.NetAmount;
                ws.Cell(row, 8).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 9).Value = d.VatAmount;
                ws.Cell(row, 9).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 10).Value = d.WhtAmount;
                ws.Cell(row, 10).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 11).Value = d.TotalAmount;
                ws.Cell(row, 11).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 11).Style.Font.Bold = true;
                // Only the statuses Valid and Rejected get a translated label. Any other status
                // string is written unchanged.
                ws.Cell(row, 12).Value = d.Status == "Valid" ? "معتمدة (Valid)" : (d.Status == "Rejected" ? "مرفوضة (Rejected)" : d.Status);
                row++;
            }

            ws.Columns().AdjustToContents();
            wb.SaveAs(filePath);
        }

        // ==== EXPORT SENT INVOICES LOG ====
        public void ExportSentInvoicesToExcel(IEnumerable<StoredDocument> docs, string filePath)
        {
            // The workbook holds two sheets: a per-invoice summary and a per-line detail sheet.
            // Both are filled in a single pass over the documents. The input is copied to a list
            // so it is enumerated only once and the summary row number can come from the index.
            using var wb = new XLWorkbook();
            // The direction flag is set on the workbook and again on each sheet, so both sheets
            // open right-to-left.
            wb.RightToLeft = true;
            var list = docs.ToList();

            var ws = wb.Worksheets.Add("ملخص_الفواتير_الشامل");
            ws.RightToLeft = true;

            ws.Cell(1, 1).Value = "سجل فواتير المبيعات الصادرة الشامل (Sent E-Invoices - Comprehensive Master)";
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 13;
            ws.Cell(1, 1).Style.Font.FontColor = XLColor.White;
            // Title row 1 of the summary sheet is merged across all 24 columns and given a dark
            // row-wide fill.
            ws.Range(1, 1, 1, 24).Merge();
            ws.Row(1).Height = 28;
            ws.Row(1).Style.Fill.BackgroundColor = XLColor.FromArgb(30, 41, 59);

            var headers = new[] {
                "م", "الرقم الداخلي (Internal ID)", "معرّف المصلحة (UUID)", "رقم الإرسال (Submission ID)", "نوع المستند", "تاريخ الإصدار", "الحالة بـ ETA",
                "رقم تسجيل البائع", "اسم البائع", "نوع العميل", "رقم هوية/تسجيل العميل", "اسم العميل", "عنوان العميل",
                "العملة", "سعر الصرف", "إجمالي المبيعات", "إجمالي الخصم", "المبلغ الصافي", "ضريبة القيمة المضافة T1", "ضريبة الخصم T4", "إجمالي الضرائب", "المبلغ الإجمالي النهائي", "عدد البنود", "أمر الشراء / المرجع"
            };
            // All 24 header cells share one style of orange fill, centred text and a thin light
            // border.
            for (int i = 0; i < headers.Length; i++)
            {
                var c = ws.Cell(2, i + 1);
                c.Value = headers[i];
                c.Style.Font.Bold = true;
                c.Style.Fill.BackgroundColor = XLColor.FromArgb(232, 85, 35);
                c.Style.Font.FontColor = XLColor.White;
                c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                c.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                c.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                c.Style.Border.OutsideBorderColor = XLColor.FromHtml("#CBD5E1");
            }
            // The header row is given a fixed height so the bold, centred labels are not clipped.
            ws.Row(2).Height = 26;

            // second sheet: detailed line items
            var wsItems = wb.Worksheets.Add("تفاصيل_بنود_الفواتير");
            // The detail sheet gets its own twenty-column header in row 2, styled like the summary
            // header.
            wsItems.RightToLeft = true;

            wsItems.Cell(1, 1).Value = "تفاصيل بنود فواتير المبيعات الصادرة (All Invoice Line Items Detailed)";
            wsItems.Cell(1, 1).Style.Font.Bold = true;
            wsItems.Cell(1, 1).Style.Font.FontSize = 13;
            wsItems.Cell(1, 1).Style.Font.FontColor = XLColor.White;
            wsItems.Range(1, 1, 1, 20).Merge();
            wsItems.Row(1).Height = 28;
            wsItems.Row(1).Style.Fill.BackgroundColor = XLColor.FromArgb(30, 41, 59);

            var headersItems = new[] {
                "م", "الرقم الداخلي للفاتورة", "معرّف المصلحة (UUID)", "تاريخ الفاتورة", "اسم العميل", "كود الصنف (Item Code)", "نوع الكود (EGS/GS1)",
                "اسم ووصف الصنف", "كود الوحدة", "الكمية", "سعر الوحدة", "العملة", "المبيعات قبل الخصم", "قيمة الخصم",
                "الصافي الخاضع للضريبة", "نوع الضريبة", "النوع الفرعي", "نسبة الضريبة %", "قيمة الضريبة", "إجمالي البند شامل الضريبة"
            };
            for (int i = 0; i < headersItems.Length; i++)
            {
                var c = wsItems.Cell(2, i + 1);
                c.Value = headersItems[i];
                c.Style.Font.Bold = true;
                c.Style.Fill.BackgroundColor = XLColor.FromArgb(232, 85, 35);
                c.Style.Font.FontColor = XLColor.White;
                c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                c.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                c.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                c.Style.Border.OutsideBorderColor = XLColor.FromHtml("#CBD5E1");
            }
            wsItems.Row(2).Height = 26;

            // Both sheets start data on row 3. The counters advance independently because one
            // invoice gives one summary row but any number of detail rows.
            int rowS = 3;
            int rowItem = 3;
            // The detail sheet numbers lines across all invoices, continuing from one invoice to
            // the next.
            int itemCounter = 1;
            
            // Running totals are built while writing. Discount, VAT, withholding and total tax
            // come from the parsed document where available, so they cannot be read back from the
            // stored fields.
            double totalSales = 0, totalDisc = 0, totalNet = 0, totalVat = 0, totalWht = 0, totalFullTax = 0, totalAmt = 0;

            for (int i = 0; i < list.Count; i++)
            {
                // Each stored document is processed independently of the others.
                var d = list[i];

                // Deserialize full C# document to parse lines
                Document? fullDoc = null;
                // The stored JSON is parsed to get receiver details, line items and tax totals
                // that the stored row lacks. Empty JSON, or JSON that throws during parsing,
                // leaves fullDoc null, and the rest of the iteration falls back to stored totals
                // and defaults.
                if (!string.IsNullOrWhiteSpace(d.RawJson))
                {
                    try
                    {
                        fullDoc = System.Text.Json.JsonSerializer.Deserialize<Document>(d.RawJson);
                    }
                    catch { }
                }

                // Known document type codes map to labels, and both "ei" and "EX-Invoice" share
                // the export label. Unknown codes are written as stored.
                string translatedDocType = d.DocumentType switch
                {
                    "I" => "فاتورة مبيعات (I)",
                    "C" => "إشعار دائن (C)",
                    "D" => "إشعار مدين (D)",
                    "ei" or "EX-Invoice" => "فاتورة تصدير (EX-Invoice)",
                    _ => d.DocumentType
                };

                // Without a parsed document the receiver type defaults to "B". An unrecognized
                // type is written as its raw code.
                string receiverType = fullDoc?.Receiver.Type ?? "B";
                string translatedReceiverType = receiverType switch
                {
                    "B" => "شركة (B)",
                    "P" => "فرد (P)",
                    "F" => "أجنبي (F)",
                    _ => fullDoc?.Receiver.Type ?? "B"
                };

                // The address stays empty when there is no parsed document or no address.
                string receiverAddressStr = "";
                var addr = fullDoc?.Receiver.Address;
                if (addr != null)
                {
                    // Trimming spaces and hyphens removes separators left by empty trailing parts.
                    // A country of EG with every other part empty becomes "EG" rather than "EG -
                    // -  -". Empty middle parts still leave doubled separators inside the string.
                    receiverAddressStr = $"{addr.Country} - {addr.Governate} - {addr.RegionCity} - {addr.Street} {addr.BuildingNumber}".Trim(' ', '-');
                }

                // Currency and exchange rate are taken from the first invoice line only. They
                // default to EGP and 1.0 when there is no parsed document or it has no lines.
                string currency = fullDoc?.InvoiceLines.FirstOrDefault()?.UnitValue.CurrencySold ?? "EGP";
                double exch = fullDoc?.InvoiceLines.FirstOrDefault()?.UnitValue.CurrencyExchangeRate ?? 1.0;

                // Without a parsed document the discount is 0, since the stored row is not read
                // for a discount here.
                double discount = fullDoc?.TotalDiscountAmount ?? 0.0;
                // With a parsed document, VAT is the amount of the first T1 tax total, or 0 if
                // none exists. Without one it is 14% of the stored net, rounded to 2 places, so a
                // net of 1000 gives 140.00.
                double vat = fullDoc != null ? fullDoc.TaxTotals.FirstOrDefault(t => t.TaxType == "T1")?.Amount ?? 0.0 : Math.Round(d.NetAmount * 0.14, 2);
                // Withholding is read only from a T4 tax total and is 0 when there is no parsed
                // document.
                double wht = fullDoc?.TaxTotals.FirstOrDefault(t => t.TaxType == "T4")?.Amount ?? 0.0;
                // Total tax is the sum of every tax total when parsed. Otherwise it is stored
                // total minus stored net, rounded, and not floored at zero.
                double fullTax = fullDoc != null ? fullDoc.TaxTotals.Sum(t => t.Amount) : Math.Round(d.TotalAmount - d.NetAmount, 2);
                // The item count defaults to 1 without a parsed document, matching the single
                // synthetic line written to the detail sheet.
                int itemsCount = fullDoc?.InvoiceLines.Count ?? 1;

                // Sales, net and total amounts always come from the stored row, while the other
                // totals follow the parsed-or-fallback values above. The totals row thus sums
                // exactly what each summary row shows.
                totalSales += d.TotalSales;
                totalDisc += discount;
                totalNet += d.NetAmount;
                totalVat += vat;
                totalWht += wht;
                totalFullTax += fullTax;
                totalAmt += d.TotalAmount;

                // --- SHEET 1: SUMMARY ---
                ws.Cell(rowS, 1).Value = i + 1;
                ws.Cell(rowS, 2).Value = d.InternalId;
                ws.Cell(rowS, 3).Value = d.Uuid;
                ws.Cell(rowS, 4).Value = d.SubmissionId;
                ws.Cell(rowS, 5).Value = translatedDocType;
                ws.Cell(rowS, 6).Value = d.DateTimeIssued.ToString("yyyy-MM-dd HH:mm");
                ws.Cell(rowS, 7).Value = d.Status;
                
                ws.Cell(rowS, 8).Value = d.IssuerId;
                ws.Cell(rowS, 9).Value = d.IssuerName;
                
                ws.Cell(rowS, 10).Value = translatedReceiverType;
                ws.Cell(rowS, 11).Value = d.ReceiverId;
                ws.Cell(rowS, 12).Value = d.ReceiverName;
                ws.Cell(rowS, 13).Value = receiverAddressStr;

                ws.Cell(rowS, 14).Value = currency;
                ws.Cell(rowS, 15).Value = exch;

                ws.Cell(rowS, 16).Value = d.TotalSales;
                ws.Cell(rowS, 17).Value = discount;
                ws.Cell(rowS, 18).Value = d.NetAmount;
                ws.Cell(rowS, 19).Value = vat;
                ws.Cell(rowS, 20).Value = wht;
                ws.Cell(rowS, 21).Value = fullTax;
                ws.Cell(rowS, 22).Value = d.TotalAmount;

                ws.Cell(rowS, 23).Value = itemsCount;
                ws.Cell(rowS, 24).Value = fullDoc?.PurchaseOrderReference ?? "";

                // Columns 16 to 22 are the money columns. Exchange rate and item count stay in the
                // default format.
                for (int colIdx = 16; colIdx <= 22; colIdx++)
                {
                    ws.Cell(rowS, colIdx).Style.NumberFormat.Format = "#,##0.00";
                }
                ws.Cell(rowS, 22).Style.Font.Bold = true;
                rowS++;

                // --- SHEET 2: ITEMS ---
                if (fullDoc != null && fullDoc.InvoiceLines.Any())
                {
                    foreach (var ln in fullDoc.InvoiceLines)
                    {
                        // Only the first taxable item of each line is shown. When there is none,
                        // the line is labelled T1, V009 and 14%.
                        var tax = ln.TaxableItems.FirstOrDefault();
                        string taxType = tax?.TaxType ?? "T1";
                        string subType = tax?.SubType ?? "V009";
                        double rate = tax?.Rate ?? 14.0;
                        // A stored tax amount is used when present. Otherwise the tax is net times
                        // rate over 100, rounded, so a net of 250 at 14.0 gives 35.00.
                        double taxVal = tax?.Amount ?? Math.Round(ln.NetTotal * (rate / 100.0), 2);

                        wsItems.Cell(rowItem, 1).Value = itemCounter++;
                        wsItems.Cell(rowItem, 2).Value = d.InternalId;
                        wsItems.Cell(rowItem, 3).Value = d.Uuid;
                        wsItems.Cell(rowItem, 4).Value = d.DateTimeIssued.ToString("yyyy-MM-dd");
                        wsItems.Cell(rowItem, 5).Value = d.ReceiverName;
                        wsItems.Cell(rowItem, 6).Value = ln.ItemCode;
                        wsItems.Cell(rowItem, 7).Value = ln.ItemType;
                        wsItems.Cell(rowItem, 8).Value = ln.Description;
                        wsItems.Cell(rowItem, 9).Value = ln.UnitType;
                        wsItems.Cell(rowItem, 10).Value = ln.Quantity;
                        wsItems.Cell(rowItem, 11).Value = ln.UnitValue.AmountSold;
                        wsItems.Cell(rowItem, 12).Value = ln.UnitValue.CurrencySold;
                        wsItems.Cell(rowItem, 13).Value = ln.SalesTotal;
                        wsItems.Cell(rowItem, 14).Value = ln.Discount.Amount;
                        wsItems.Cell(rowItem, 15).Value = ln.NetTotal;
                        wsItems.Cell(rowItem, 16).Value = taxType;
                        wsItems.Cell(rowItem, 17).Value = subType;
                        wsItems.Cell(rowItem, 18).Value = rate;
                        wsItems.Cell(rowItem, 19).Value = taxVal;
                        wsItems.Cell(rowItem, 20).Value = ln.Total;

                        // Quantity takes the same thousands format as money, and the rate column
                        // gets a plain two-decimal format.
                        wsItems.Cell(rowItem, 10).Style.NumberFormat.Format = "#,##0.00";
                        wsItems.Cell(rowItem, 11).Style.NumberFormat.Format = "#,##0.00";
                        wsItems.Cell(rowItem, 13).Style.NumberFormat.Format = "#,##0.00";
                        wsItems.Cell(rowItem, 14).Style.NumberFormat.Format = "#,##0.00";
                        wsItems.Cell(rowItem, 15).Style.NumberFormat.Format = "#,##0.00";
                        wsItems.Cell(rowItem, 18).Style.NumberFormat.Format = "0.00";
                        wsItems.Cell(rowItem, 19).Style.NumberFormat.Format = "#,##0.00";
                        wsItems.Cell(rowItem, 20).Style.NumberFormat.Format = "#,##0.00";
                        wsItems.Cell(rowItem, 20).Style.Font.Bold = true;
                        rowItem++;
                    }
                }
                else
                {
                    // Single summary line when the document has no parsed lines
                    wsItems.Cell(rowItem, 1).Value = itemCounter++;
                    // The synthetic line uses fixed item code, code type, description and unit
                    // literals. Quantity is 1 and the unit price is the stored net.
                    wsItems.Cell(rowItem, 2).Value = d.InternalId;
                    wsItems.Cell(rowItem, 3).Value = d.Uuid;
                    wsItems.Cell(rowItem, 4).Value = d.DateTimeIssued.ToString("yyyy-MM-dd");
                    wsItems.Cell(rowItem, 5).Value = d.ReceiverName;
                    // The fixed item code literal stands in for a real item code on every
                    // synthetic line.
                    wsItems.Cell(rowItem, 6).Value = "EG-113355779-1001";
                    wsItems.Cell(rowItem, 7).Value = "EGS";
                    wsItems.Cell(rowItem, 8).Value = "بند فاتورة مبيعات";
                    wsItems.Cell(rowItem, 9).Value = "EA";
                    wsItems.Cell(rowItem, 10).Value = 1.0;
                    wsItems.Cell(rowItem, 11).Value = d.NetAmount;
                    wsItems.Cell(rowItem, 12).Value = "EGP";
                    wsItems.Cell(rowItem, 13).Value = d.TotalSales;
                    wsItems.Cell(rowItem, 14).Value = 0.0;
                    // The synthetic line shows net as both unit price and taxable amount, with
                    // discount fixed at 0 even when TotalSales differs from NetAmount.
                    wsItems.Cell(rowItem, 15).Value = d.NetAmount;
                    wsItems.Cell(rowItem, 16).Value = "T1";
                    wsItems.Cell(rowItem, 17).Value = "V009";
                    wsItems.Cell(rowItem, 18).Value = 14.0;
                    // The tax repeats the 14% of net fallback used for the summary VAT, rounded to
                    // 2 places.
                    wsItems.Cell(rowItem, 19).Value = Math.Round(d.NetAmount * 0.14, 2);
                    wsItems.Cell(rowItem, 20).Value = d.TotalAmount;
                    rowItem++;
                }
            }

            // --- GRANDTOTAL ROW SUMMARY ---
            ws.Cell(rowS, 1).Value = "الإجمالي العام";
            // The totals label spans columns 1 to 15 so that the seven sums sit under the money
            // columns 16 to 22.
            ws.Range(rowS, 1, rowS, 15).Merge();
            ws.Cell(rowS, 1).Style.Font.Bold = true;
            ws.Cell(rowS, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // The totals row sits on the first row after the last summary row. With no documents
            // it lands on row 3, showing zeros directly under the header.
            ws.Cell(rowS, 16).Value = totalSales;
            ws.Cell(rowS, 17).Value = totalDisc;
            ws.Cell(rowS, 18).Value = totalNet;
            ws.Cell(rowS, 19).Value = totalVat;
            ws.Cell(rowS, 20).Value = totalWht;
            ws.Cell(rowS, 21).Value = totalFullTax;
            ws.Cell(rowS, 22).Value = totalAmt;

            // The same number format is applied to the totals as to the data rows, plus bold.
            for (int col = 16; col <= 22; col++)
            {
                ws.Cell(rowS, col).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(rowS, col).Style.Font.Bold = true;
            }
            ws.Row(rowS).Height = 24;
            ws.Row(rowS).Style.Fill.BackgroundColor = XLColor.FromArgb(241, 245, 249);

            // The widths are sized to content but clamped between 12 and 45, so long UUIDs or
            // addresses do not produce very wide columns.
            ws.Columns().AdjustToContents(12, 45);
            wsItems.Columns().AdjustToContents(12, 45);
            wb.SaveAs(filePath);
        }

        // ==== EXPORT SENT RECEIPTS LOG ====
        public void ExportSentReceiptsToExcel(IEnumerable<StoredReceipt> receipts, string filePath)
        {
            // Each receipt is listed as given in a single sheet, with no filtering or totals row.
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("سجل إيصالات الكاشير");
            ws.RightToLeft = true;

            ws.Cell(1, 1).Value = "سجل إيصالات نقاط البيع والكاشير الصادرة (Sent POS Receipts)";
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 13;
            // The title is merged across eight columns, while nine header columns follow.
            ws.Range(1, 1, 1, 8).Merge();

            // Headers go on row 3 after a blank row, and data starts on row 4.
            int row = 3;
            var headers = new[] { "رقم الإيصال", "معرّف المصلحة (UUID)", "المشتري (العميل)", "النوع", "المبيعات", "الصافي", "المبلغ الإجمالي", "الحالة", "تاريخ ووقت الإصدار" };
            for (int i = 0; i < headers.Length; i++)
            {
                var cell = ws.Cell(row, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromArgb(232, 85, 35);
                cell.Style.Font.FontColor = XLColor.White;
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }
            row++;

            // Receipt type and status are written as stored, with no translation.
            foreach (var d in receipts)
            {
                ws.Cell(row, 1).Value = d.ReceiptNumber;
                ws.Cell(row, 2).Value = d.Uuid;
                ws.Cell(row, 3).Value = d.BuyerName;
                ws.Cell(row, 4).Value = d.ReceiptType;
                ws.Cell(row, 5).Value = d.TotalSales;
                ws.Cell(row, 5).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 6).Value = d.NetAmount;
                ws.Cell(row, 6).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 7).Value = d.TotalAmount;
                ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 7).Style.Font.Bold = true;
                ws.Cell(row, 8).Value = d.Status;
                // The issue time is placed last, in column 9, as text with hours and minutes.
                ws.Cell(row, 9).Value = d.DateTimeIssued.ToString("yyyy-MM-dd HH:mm");
                row++;
            }

            ws.Columns().AdjustToContents();
            wb.SaveAs(filePath);
        }

        // ==== EXCEL EXPORT SALES ANALYTICS ====
        public void ExportSalesAnalyticsToExcel(SalesAnalyticsReport r, string filePath)
        {
            // The customer rows are written in the order the report holds them: invoice customers
            // by descending total, then the receipt row.
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("تحليل المبيعات والعملاء");
            ws.RightToLeft = true;

            ws.Cell(1, 1).Value = $"تقرير تحليلي للمبيعات والعملاء - الفترة من {r.FromDate:yyyy-MM-dd} إلى {r.ToDate:yyyy-MM-dd}";
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 13;
            // The title spans seven columns, although eight header columns follow.
            ws.Range(1, 1, 1, 7).Merge();

            // The header sits on row 3 and the data starts on row 4.
            int row = 3;
            var headers = new[] { "اسم العميل / القناة", "رقم التسجيل / القومي", "النوع", "عدد العمليات", "إجمالي المبيعات", "الصافي", "ضريبة القيمة المضافة", "الإجمالي النهائي" };
            for (int i = 0; i < headers.Length; i++)
            {
                var c = ws.Cell(row, i + 1);
                c.Value = headers[i];
                c.Style.Font.Bold = true;
                c.Style.Fill.BackgroundColor = XLColor.FromArgb(30, 41, 59);
                c.Style.Font.FontColor = XLColor.White;
            }
            row++;

            // No totals row is written here. The report's grand totals are not exported by this
            // method.
            foreach (var s in r.CustomerSummaries)
            {
                ws.Cell(row, 1).Value = s.CustomerName;
                ws.Cell(row, 2).Value = s.CustomerRin;
                ws.Cell(row, 3).Value = s.CustomerType;
                ws.Cell(row, 4).Value = s.TransactionCount;
                ws.Cell(row, 5).Value = s.TotalSales;
                ws.Cell(row, 5).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 6).Value = s.NetAmount;
                ws.Cell(row, 6).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 7).Value = s.VatAmount;
                ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 8).Value = s.TotalAmount;
                ws.Cell(row, 8).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 8).Style.Font.Bold = true;
                row++;
            }

            ws.Columns().AdjustToContents();
            wb.SaveAs(filePath);
        }

        // ==== EXCEL EXPORT PURCHASES ANALYTICS ====
        public void ExportPurchasesAnalyticsToExcel(PurchasesAnalyticsReport r, string filePath)
        {
            // The supplier rows are written in the report's descending GrandTotal order, with no
            // totals row.
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("تحليل المشتريات والموردين");
            ws.RightToLeft = true;

            ws.Cell(1, 1).Value = $"تقرير تحليلي للمشتريات والموردين - الفترة من {r.FromDate:yyyy-MM-dd} إلى {r.ToDate:yyyy-MM-dd}";
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 13;
            // The title is merged across seven of the eight columns used by the table.
            ws.Range(1, 1, 1, 7).Merge();

            // The header row is 3 and the supplier rows start at 4.
            int row = 3;
            var headers = new[] { "اسم المورد", "رقم التسجيل الضريبي", "عدد الفواتير", "إجمالي المشتريات", "الصافي الخاضع", "ضريبة المدخلات 14%", "خصم 1% T4", "الإجمالي النهائي" };
            for (int i = 0; i < headers.Length; i++)
            {
                var c = ws.Cell(row, i + 1);
                c.Value = headers[i];
                c.Style.Font.Bold = true;
                c.Style.Fill.BackgroundColor = XLColor.FromArgb(232, 85, 35);
                c.Style.Font.FontColor = XLColor.White;
            }
            row++;

            foreach (var s in r.SupplierSummaries)
            {
                ws.Cell(row, 1).Value = s.SupplierName;
                ws.Cell(row, 2).Value = s.SupplierRin;
                ws.Cell(row, 3).Value = s.InvoicesCount;
                ws.Cell(row, 4).Value = s.TotalPurchases;
                ws.Cell(row, 4).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 5).Value = s.NetAmount;
                ws.Cell(row, 5).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 6).Value = s.VatInputAmount;
                ws.Cell(row, 6).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 7).Value = s.WhtAmount;
                ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 8).Value = s.GrandTotal;
                ws.Cell(row, 8).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 8).Style.Font.Bold = true;
                row++;
            }

            ws.Columns().AdjustToContents();
            wb.SaveAs(filePath);
        }

        // ==== EXCEL EXPORT POS Z-REPORT ====
        public void ExportPosDailyZToExcel(PosDailyZReport r, string filePath)
        {
            // The receipt list in the report is not exported. Only the summary figures are written
            // as label/value rows.
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("تقرير Z اليومي لنقطة البيع");
            ws.RightToLeft = true;

            ws.Cell(1, 1).Value = $"تقرير الإغلاق المالي اليومي Z-Report - تاريخ {r.ReportDate:yyyy-MM-dd}";
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 13;
            ws.Range(1, 1, 1, 6).Merge();

            // Branch, device serial and cashier are joined into one merged line under the title.
            ws.Cell(2, 1).Value = $"الفرع: {r.BranchName} | جهاز POS: {r.PosSerial} | الكاشير: {r.CashierName}";
            ws.Range(2, 1, 2, 6).Merge();

            // Rows 4 to 11 are filled through SetExcelRow, one row per call.
            int row = 4;
            SetExcelRow(ws, ref row, "عدد الإيصالات المصدرة خلال الوردية", r.ReceiptsCount.ToString());
            // Receipt numbers are passed as strings and so land as text, including the "-"
            // placeholder for an empty day.
            SetExcelRow(ws, ref row, "أول إيصال بالوردية", r.StartReceiptNumber);
            SetExcelRow(ws, ref row, "آخر إيصال بالوردية", r.EndReceiptNumber);
            SetExcelRow(ws, ref row, "إجمالي المبيعات قبل الخصم", r.TotalSales, true);
            SetExcelRow(ws, ref row, "إجمالي الخصومات", r.TotalDiscount, true);
            SetExcelRow(ws, ref row, "صافي وعاء المبيعات", r.NetAmount, true);
            SetExcelRow(ws, ref row, "ضريبة القيمة المضافة 14%", r.VatAmount, true, XLColor.FromArgb(16, 185, 129));
            // The sixth argument is isBold, passed by position here, so only the final amount row
            // is bold.
            SetExcelRow(ws, ref row, "الإجمالي النهائي المقبوض", r.TotalAmount, true, XLColor.FromArgb(232, 85, 35), true);

            ws.Columns().AdjustToContents();
            wb.SaveAs(filePath);
        }

        /// <summary>
        /// Quarters 1 to 4 map to fixed calendar ranges, and any other quarter number falls back to
        /// the full year. A year outside the range DateTime accepts makes the constructor throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static (DateTime Start, DateTime End) GetQuarterDates(int quarter, int year)
        {
            switch (quarter)
            {
                case 1: return (new DateTime(year, 1, 1), new DateTime(year, 3, 31));
                case 2: return (new DateTime(year, 4, 1), new DateTime(year, 6, 30));
                case 3: return (new DateTime(year, 7, 1), new DateTime(year, 9, 30));
                case 4: return (new DateTime(year, 10, 1), new DateTime(year, 12, 31));
                default: return (new DateTime(year, 1, 1), new DateTime(year, 12, 31));
            }
        }

        /// <summary>
        /// Writes the label in column 1, merged with column 2, and the value in column 3, then
        /// advances the caller's row by one. The ref parameter lets calls be chained to stack rows
        /// without the caller counting.
        /// </summary>
        private static void SetExcelRow(IXLWorksheet ws, ref int row, string label, object value, bool isCurrency = false, XLColor? textColor = null, bool isBold = false)
        {
            ws.Cell(row, 1).Value = label;
            ws.Cell(row, 1).Style.Font.Bold = isBold;
            // The label range is merged on every call, so two calls on the same row would merge an
            // already merged range.
            ws.Range(row, 1, row, 2).Merge();

            var cell = ws.Cell(row, 3);
            // Only a boxed double is written as a number. Any other type, including int, is
            // written through ToString as text.
            if (value is double d)
            {
                cell.Value = d;
                if (isCurrency)
                {
                    // The currency format shows two decimals with thousands separators and an EGP
                    // suffix, so 1234.5 displays as 1,234.50 EGP.
                    cell.Style.NumberFormat.Format = "#,##0.00 \"EGP\"";
                }
            }
            else
            {
                cell.Value = value.ToString();
            }

            // Bold and colour apply only to the value cell here, while the label's bold was set
            // above.
            if (isBold) cell.Style.Font.Bold = true;
            if (textColor != null) cell.Style.Font.FontColor = textColor;
            
            // The shared counter is advanced last, so the next call writes to the following row.
            row++;
        }
    }
}
