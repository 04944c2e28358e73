/*
 * A modal review dialog for the result of an Excel import, with one constructor for invoice lines
 * and one for receipt items. Each constructor fills the same total, valid and invalid counters and
 * grid. The import button asks the user to confirm when some rows will be skipped, and then closes
 * with a true DialogResult. Callers read IsConfirmed or the ShowDialog result to decide whether to
 * import the valid rows.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Eta.Domain.Models;
using Eta.Infrastructure.Excel;

using Eta.Desktop.UI;

namespace Eta.Desktop
{
    public partial class ExcelReviewWindow : Window
    {
        /// <summary>
        /// Stays false if the window is closed any way other than a confirmed import.
        /// </summary>
        public bool IsConfirmed { get; private set; } = false;
        private readonly IEnumerable<object> _rows;
        private readonly int _validCount;
        private readonly int _invalidCount;

        public ExcelReviewWindow(ExcelImportResult<InvoiceLine> invoiceResult)
        {
            InitializeComponent();
            _rows = invoiceResult.Rows;
            _validCount = invoiceResult.ValidRowsCount;
            _invalidCount = invoiceResult.InvalidRowsCount;

            TxtTotalRows.Text = invoiceResult.TotalRows.ToString();
            TxtValidRows.Text = _validCount.ToString();
            TxtInvalidRows.Text = _invalidCount.ToString();

            DgReview.ItemsSource = invoiceResult.Rows;

            // The button is disabled when there are no valid rows, and the click handler also
            // checks this before it continues.
            BtnImportValid.IsEnabled = _validCount > 0;
            BtnImportValid.Content = $"✅ استيراد البنود الصالحة ({_validCount} بند)";
        }

        public ExcelReviewWindow(ExcelImportResult<ReceiptItemData> receiptResult)
        {
            InitializeComponent();
            _rows = receiptResult.Rows;
            _validCount = receiptResult.ValidRowsCount;
            _invalidCount = receiptResult.InvalidRowsCount;

            TxtTotalRows.Text = receiptResult.TotalRows.ToString();
            TxtValidRows.Text = _validCount.ToString();
            TxtInvalidRows.Text = _invalidCount.ToString();

            DgReview.ItemsSource = receiptResult.Rows;

            BtnImportValid.IsEnabled = _validCount > 0;
            BtnImportValid.Content = $"✅ استيراد البنود الصالحة ({_validCount} بند)";
        }

        private void BtnImportValid_Click(object sender, RoutedEventArgs e)
        {
            if (_validCount == 0)
            {
                AppMessageBox.Show("لا توجد بنود صالحة للاستيراد. يرجى مراجعة الأخطاء في ملف الإكسيل وتصحيحها.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The prompt appears only when some rows will be skipped. Any answer other than Yes
            // leaves the dialog open.
            if (_invalidCount > 0)
            {
                var result = AppMessageBox.Show(
                    $"يحتوي الملف على {_invalidCount} بند غير صالح سيتم تخطيها واستيراد {_validCount} بند صالح فقط.\nهل تريد المتابعة؟",
                    "تأكيد الاستيراد",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                    return;
            }

            IsConfirmed = true;
            // In WPF, setting DialogResult requires the window to have been opened with
            // ShowDialog, and it ends the dialog.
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
}
