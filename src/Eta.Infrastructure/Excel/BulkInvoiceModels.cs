using System.Collections.Generic;
using ClosedXML.Excel;
using Eta.Domain.Models;

namespace Eta.Infrastructure.Excel
{
    /// <summary>
    /// مسجل مكون بيانات الفواتير غير الصالحة لإظهار مسببات الخطأ واسترداد وحفظ بيانات الفاتورة وتصحيحها قبل الإرسال.
    /// </summary>
    public class InvalidInvoiceRecord
    {
        /// <summary>
        /// قائمة الأخطاء التي أدت لرفض الفاتورة.
        /// </summary>
        public List<string> Errors { get; set; } = new List<string>();

        /// <summary>
        /// الرقم الداخلي للفاتورة.
        /// </summary>
        public string InternalId { get; set; } = "";

        /// <summary>
        /// اسم العميل.
        /// </summary>
        public string ReceiverName { get; set; } = "";

        /// <summary>
        /// بيان بيانات وتفاصيل الفاتورة المعطوبة لاسترداد واستكمال بياناتها.
        /// </summary>
        public Document Document { get; set; }

        /// <summary>
        /// الصف الأول بالجدول الأصلي (لغرض توجيه المستخدم).
        /// </summary>
        public int StartRow { get; set; } = 0;
    }

    public class BulkInvoiceItem
    {
        /// <summary>
        /// Starts as an empty Document, so it is non-null after construction, unlike
        /// InvalidInvoiceRecord.Document, which is null until assigned.
        /// </summary>
        public Document Document { get; set; } = new Document();
        public List<string> Errors { get; set; } = new List<string>();
        public int StartRow { get; set; } = 0;
        public string InternalId { get; set; } = "";
        public string ReceiverName { get; set; } = "";
        /// <summary>
        /// Defaults to "B" when no receiver type is supplied.
        /// </summary>
        public string ReceiverType { get; set; } = "B";
        public string ReceiverId { get; set; } = "";
        /// <summary>
        /// Defaults to false, so an item counts as invalid until something sets this flag.
        /// </summary>
        public bool IsValid { get; set; }
    }

    /// <summary>
    /// بيانات صف تصدير الفاتورة إلى ملف Excel بعد تحويلها إلى منظومة الضريبة المصرية (ETA).
    /// يشمل بيانات الفاتورة، الحالة من مصلحة الضرائب، الكود الباروكودي (UUID) والأخطاء إن وجدت.
    /// </summary>
    public class BulkInvoiceExportRecord
    {
        public string ReceiverType { get; set; } = "B";
        public string ReceiverId { get; set; } = "";
        /// <summary>
        /// Defaults to "I" when no document type is supplied.
        /// </summary>
        public string DocumentType { get; set; } = "I";
        public string InternalId { get; set; } = "";
        /// <summary>
        /// Kept as text as given; no date parsing or format check happens here.
        /// </summary>
        public string IssueDate { get; set; } = "";
        public string ReceiverName { get; set; } = "";
        public string Status { get; set; } = "";
        public string Uuid { get; set; } = "";
        public string SubmissionId { get; set; } = "";
        public string ErrorOrNotes { get; set; } = "";

        public double NetAmount { get; set; }
        public double TaxAmount { get; set; }
        public double ExtraDiscount { get; set; }
        public double TotalAmount { get; set; }
        public int LinesCount { get; set; }
    }

    public class BulkInvoiceImportResult
    {
        public List<Document> ValidInvoices { get; set; } = new List<Document>();
        public List<InvalidInvoiceRecord> InvalidInvoices { get; set; } = new List<InvalidInvoiceRecord>();
        public List<BulkInvoiceItem> AllItems { get; set; } = new List<BulkInvoiceItem>();
        public List<string> GlobalWarnings { get; set; } = new List<string>();

        /// <summary>
        /// Set separately and not computed from the two lists, so it is not guaranteed to equal
        /// valid plus invalid.
        /// </summary>
        public int TotalInvoicesCount { get; set; }
        /// <summary>
        /// Derived from the list sizes on every read, so they always match the lists; adding or
        /// removing items updates them with no extra bookkeeping.
        /// </summary>
        public int ValidInvoicesCount => ValidInvoices.Count;
        public int InvalidInvoicesCount => InvalidInvoices.Count;

        public int TotalLinesCount { get; set; }
        public double TotalSalesAmount { get; set; }
        public double TotalDiscountAmount { get; set; }
        public double TotalNetAmount { get; set; }
        public double TotalTaxAmount { get; set; }
        public double TotalInvoiceAmount { get; set; }
    }
}
