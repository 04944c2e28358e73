/*
 * Shows the result of a bulk invoice import in a review grid and lets the user confirm or cancel
 * it. The constructor puts the valid documents and the invalid rows into one list of
 * BulkInvoiceRowViewModel, with valid rows first. It binds that list to the grid and fills the
 * summary texts from the import result. After the window closes, the caller reads DialogResult or
 * IsConfirmed and takes ConfirmedInvoices, which holds the valid list only when ValidInvoicesCount
 * was not zero.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Eta.Domain.Models;
using Eta.Infrastructure.Excel;

namespace Eta.Desktop
{
    public partial class BulkInvoiceReviewWindow : Window
    {
        /// <summary>
        /// Becomes true only through the confirm button, so closing the window any other way leaves
        /// it false.
        /// </summary>
        public bool IsConfirmed { get; private set; } = false;
        /// <summary>
        /// Starts as an empty list and is replaced by result.ValidInvoices only in the
        /// constructor's else branch, so a caller never gets null here.
        /// </summary>
        public List<Document> ConfirmedInvoices { get; private set; } = new List<Document>();

        public BulkInvoiceReviewWindow(BulkInvoiceImportResult result)
        {
            InitializeComponent();

            var displayList = new ObservableCollection<BulkInvoiceRowViewModel>();

            // 1. إضافة الفواتير السليمة
            foreach (var doc in result.ValidInvoices)
            {
                // Each valid row's tax is the sum of the document's TaxTotals amounts, or 0 when
                // that list is null; for example, amounts of 14 and 5 show as 19. A missing
                // receiver gives a placeholder name and an empty id.
                displayList.Add(new BulkInvoiceRowViewModel
                {
                    InternalId = doc.InternalId,
                    DocumentType = doc.DocumentType,
                    DateTimeIssued = doc.DateTimeIssued,
                    ReceiverName = doc.Receiver?.Name ?? "غير محدد",
                    ReceiverId = doc.Receiver?.Id ?? "",
                    LinesCount = doc.InvoiceLines?.Count ?? 0,
                    NetAmount = doc.NetAmount,
                    TaxAmount = doc.TaxTotals?.Sum(t => t.Amount) ?? 0.0,
                    TotalAmount = doc.TotalAmount,
                    IsValid = true,
                    Document = doc
                });
            }

            // 2. إضافة الفواتير التي بها أخطاء
            foreach (var invalid in result.InvalidInvoices)
            {
                // Invalid rows carry only the id, the receiver name and the errors joined with " |
                // ". Their amounts stay 0, Document stays null and DocumentType keeps its "I"
                // default.
                displayList.Add(new BulkInvoiceRowViewModel
                {
                    InternalId = invalid.InternalId,
                    ReceiverName = invalid.ReceiverName,
                    IsValid = false,
                    ErrorMessages = string.Join(" | ", invalid.Errors)
                });
            }

            DgInvoicesReview.ItemsSource = displayList;

            // عرض الملخص
            TxtTotalInvoices.Text = (result.ValidInvoicesCount + result.InvalidInvoicesCount).ToString("N0");
            TxtValidInvoices.Text = result.ValidInvoicesCount.ToString("N0");
            TxtInvalidInvoices.Text = result.InvalidInvoicesCount.ToString("N0");
            // The total shown is taken from result.TotalInvoiceAmount, not summed from the grid
            // rows.
            TxtTotalAmount.Text = $"{result.TotalInvoiceAmount:N2} EGP";

            // With no valid invoice the confirm button is disabled, so the dialog can only end as
            // cancelled and ConfirmedInvoices stays empty.
            if (result.ValidInvoicesCount == 0)
            {
                BtnConfirmImport.IsEnabled = false;
                BtnConfirmImport.Content = "⚠️ لا توجد فواتير صالحة للاستيراد";
            }
            else
            {
                ConfirmedInvoices = result.ValidInvoices;
            }
        }

        private void BtnConfirmImport_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = true;
            // In WPF, setting DialogResult works only on a window opened with ShowDialog and
            // throws otherwise. Setting it also closes the dialog.
            this.DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = false;
            this.DialogResult = false;
            this.Close();
        }
    }

    /// <summary>
    /// نموذج بيانات العرض المؤقت لنافذة معاينة الدفعة
    /// </summary>
    public class BulkInvoiceRowViewModel
    {
        public string InternalId { get; set; } = "";
        public string DocumentType { get; set; } = "I";
        public string DateTimeIssued { get; set; } = "";
        public string ReceiverName { get; set; } = "";
        public string ReceiverId { get; set; } = "";
        public int LinesCount { get; set; }
        public double NetAmount { get; set; }
        public double TaxAmount { get; set; }
        public double TotalAmount { get; set; }
        public bool IsValid { get; set; }
        public string ErrorMessages { get; set; } = "";
        public Document? Document { get; set; }

        /// <summary>
        /// Derived from IsValid alone, so it never shows a sending or server status.
        /// </summary>
        public string StatusText => IsValid ? "✅ صالحة" : "❌ خطأ";
    }
}
