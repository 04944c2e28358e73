using System;
using System.Collections.Generic;
using System.Linq;
using Eta.Infrastructure.Persistence;

namespace Eta.Infrastructure.Reporting
{
    // ==== نموذج 10: إقرار ضريبة القيمة المضافة ====
    public class VatReturnReport
    {
        /// <summary>
        /// FromDate and ToDate keep the caller's values. The queries widen ToDate to the last tick
        /// of that day.
        /// </summary>
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public string CompanyName { get; set; } = "";
        public string RegistrationNumber { get; set; } = "";

        // المبيعات والمخرجات
        public int InvoicesCount { get; set; }
        public int ReceiptsCount { get; set; }
        public double SalesGrossAmount { get; set; }
        public double SalesDiscountAmount { get; set; }
        public double SalesNetAmount { get; set; }
        public double OutputVatAmount { get; set; }
        /// <summary>
        /// Filled by the service as 1% of invoice net amounts only. Receipts do not contribute.
        /// Example: invoice net 10,000 gives 100.
        /// </summary>
        public double SalesWhtDeductedByCustomers { get; set; }

        // المشتريات والمدخلات
        public int ReceivedInvoicesCount { get; set; }
        public double PurchasesGrossAmount { get; set; }
        public double PurchasesDiscountAmount { get; set; }
        public double PurchasesNetAmount { get; set; }
        /// <summary>
        /// Taken from the stored VatAmount of received documents, whereas OutputVatAmount is
        /// derived as total minus net.
        /// </summary>
        public double InputVatDeductible { get; set; }
        public double PurchasesWhtDeductedFromSuppliers { get; set; }

        // التسوية: ضريبة المخرجات ناقص ضريبة المدخلات القابلة للخصم (السالب رصيد دائن)
        public double NetVatDue => OutputVatAmount - InputVatDeductible;
        /// <summary>
        /// Exactly zero counts as payable, not credit. Example: output 1,400 and input 2,000 give
        /// NetVatDue -600, which is a credit balance.
        /// </summary>
        public bool IsCreditBalance => NetVatDue < 0;

        // ما خصمته المنشأة من مورديها يورَّد للمصلحة بنموذج 41
        public double NetWhtPayableToEta => PurchasesWhtDeductedFromSuppliers;
    }

    // ==== نموذج 41: الخصم والتحصيل تحت حساب الضريبة ====
    public class WhtForm41Report
    {
        public int Quarter { get; set; }
        public int Year { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public string CompanyName { get; set; } = "";
        public string RegistrationNumber { get; set; } = "";
        public string TaxFileNumber { get; set; } = "";
        public List<WhtForm41Line> Lines { get; set; } = new List<WhtForm41Line>();

        /// <summary>
        /// These totals are recomputed from Lines on every read. An empty list gives 0.
        /// </summary>
        public double TotalGross => Lines.Sum(l => l.GrossAmount);
        public double TotalNet => Lines.Sum(l => l.NetAmount);
        public double TotalTaxWithheld => Lines.Sum(l => l.TaxAmount);
    }

    public class WhtForm41Line
    {
        public int Sequence { get; set; }
        public string SupplierRin { get; set; } = "";
        public string SupplierName { get; set; } = "";
        public string DocumentNumber { get; set; } = "";
        public DateTime DocumentDate { get; set; }
        public string NatureOfDeal { get; set; } = "";
        public double GrossAmount { get; set; }
        public double NetAmount { get; set; }
        /// <summary>
        /// Held in percent units, so 1.0 means 1%. The export writes the number followed by "%".
        /// </summary>
        public double TaxRate { get; set; }
        public double TaxAmount { get; set; }
    }

    // ==== تحليل المبيعات والعملاء ====
    public class SalesAnalyticsReport
    {
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public int TotalInvoices { get; set; }
        public int TotalReceipts { get; set; }
        public double GrandTotalSales { get; set; }
        public double GrandTotalVat { get; set; }
        public double GrandTotalAmount { get; set; }
        public List<SalesCustomerSummary> CustomerSummaries { get; set; } = new List<SalesCustomerSummary>();
    }

    public class SalesCustomerSummary
    {
        public string CustomerName { get; set; } = "";
        public string CustomerRin { get; set; } = "";
        /// <summary>
        /// Defaults to "B2B". The service sets "B2C" only on the single row that pools all POS
        /// receipts.
        /// </summary>
        public string CustomerType { get; set; } = "B2B";
        public int TransactionCount { get; set; }
        public double TotalSales { get; set; }
        public double NetAmount { get; set; }
        public double VatAmount { get; set; }
        public double TotalAmount { get; set; }
    }

    // ==== تحليل المشتريات والموردين ====
    public class PurchasesAnalyticsReport
    {
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public int TotalReceivedInvoices { get; set; }
        public double GrandTotalPurchases { get; set; }
        public double GrandTotalInputVat { get; set; }
        public double GrandTotalWht { get; set; }
        public double GrandTotalAmount { get; set; }
        public List<SupplierPurchasesSummary> SupplierSummaries { get; set; } = new List<SupplierPurchasesSummary>();
    }

    public class SupplierPurchasesSummary
    {
        public string SupplierName { get; set; } = "";
        /// <summary>
        /// Suppliers are grouped by RIN and name together, so one RIN under two spellings gives two
        /// rows.
        /// </summary>
        public string SupplierRin { get; set; } = "";
        public int InvoicesCount { get; set; }
        public double TotalPurchases { get; set; }
        public double NetAmount { get; set; }
        public double VatInputAmount { get; set; }
        public double WhtAmount { get; set; }
        public double GrandTotal { get; set; }
    }

    // ==== تقرير Z اليومي لنقطة البيع ====
    public class PosDailyZReport
    {
        public DateTime ReportDate { get; set; }
        public string PosSerial { get; set; } = "";
        public string BranchName { get; set; } = "";
        public string CashierName { get; set; } = "";
        /// <summary>
        /// Stays "-" when the day has no receipts.
        /// </summary>
        public string StartReceiptNumber { get; set; } = "-";
        public string EndReceiptNumber { get; set; } = "-";
        public int ReceiptsCount { get; set; }
        public double TotalSales { get; set; }
        public double TotalDiscount { get; set; }
        public double NetAmount { get; set; }
        public double VatAmount { get; set; }
        public double TotalAmount { get; set; }
        /// <summary>
        /// Holds the receipts in issue-time order. StartReceiptNumber and EndReceiptNumber come
        /// from its first and last entries.
        /// </summary>
        public List<StoredReceipt> ReceiptsList { get; set; } = new List<StoredReceipt>();
    }
}
