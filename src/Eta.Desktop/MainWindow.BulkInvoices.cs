/*
 * Handles the bulk-invoice screen of the main window: it reads an Excel workbook of invoices
 * through _bulkExcelService, then either saves the reviewed documents as draft StoredDocument rows
 * or loads them into the in-memory _bulkInvoices list for checking and editing. That list is the
 * state the handlers share, and each handler that changes it then calls RefreshBulkInvoicesGrid to
 * rebuild the grid's filtered view and UpdateBulkStats to recount the summary labels. Rows can be
 * edited through a dialog that re-validates them, removed, cleared, or exported with their status
 * to a results workbook. Both import paths require CheckAndApplyLicenseState(false) to pass before
 * a file can be chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Eta.Desktop.UI;
using Eta.Domain.Models;
using Eta.Infrastructure.Excel;
using Eta.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Eta.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Imports an Excel file into the database as draft documents, with a review window in between.
    /// The steps are: license check, file pick, parse, stop if there are no rows at all, review
    /// dialog, then a loop over the confirmed invoices that adds each new one to the context. A
    /// single SaveChangesAsync commits them. Any exception from parsing or saving reaches the outer
    /// catch, which resets the cursor and shows the translated message.
    /// </summary>
    private async void BtnImportBulkInvoicesExcel_Click(object sender, RoutedEventArgs e)
    {
        if (!CheckAndApplyLicenseState(false))
        {
            AppMessageBox.Show("لا يمكن الاستيراد: ترخيص المنظومة موقوف أو غير مفعّل على هذا الجهاز.", "تنبيه أمني", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "ملفات إكسيل (*.xlsx)|*.xlsx",
            Title = "اختر ملف الإكسيل لاستيراد الفواتير المجمعة"
        };

        if (openFileDialog.ShowDialog() != true) return;

        // Only the first branch in the table is used. When there is none, an empty Branch is
        // passed so the parser still gets an object.
        var branch = _db.Branches.FirstOrDefault() ?? new Branch();

        try
        {
            // The wait cursor covers the synchronous parse only and is cleared before any dialog
            // opens.
            Mouse.OverrideCursor = Cursors.Wait;
            var result = _bulkExcelService.ImportBulkInvoices(openFileDialog.FileName, branch);
            Mouse.OverrideCursor = null;

            // Invalid invoices count as content, so a file with only bad invoices still opens the
            // review window. The global warnings, or the generic empty-file message, are shown
            // only when both counts are zero.
            if (result.ValidInvoicesCount == 0 && result.InvalidInvoicesCount == 0)
            {
                AppMessageBox.Show(result.GlobalWarnings.Any() ? string.Join("\n", result.GlobalWarnings) : "الملف المختار فارغ أو لا يحتوي على صفوف بيانات فواتير صالحة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // فتح نافذة تدقيق الفواتير أولاً قبل حفظها في قاعدة البيانات
            var reviewWindow = new BulkInvoiceReviewWindow(result)
            {
                Owner = this
            };

            // Nothing is saved unless the dialog returns true and IsConfirmed is also set.
            if (reviewWindow.ShowDialog() == true && reviewWindow.IsConfirmed)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                int importedCount = 0;
                int skippedDuplicates = 0;

                foreach (var inv in reviewWindow.ConfirmedInvoices)
                {
                    // The duplicate check runs one query per invoice against rows already stored.
                    // For example, 10 confirmed invoices with 3 InternalIds already in the table
                    // give importedCount 7 and skippedDuplicates 3.
                    bool exists = await _db.Documents.AnyAsync(d => d.InternalId == inv.InternalId);
                    if (exists)
                    {
                        skippedDuplicates++;
                        continue;
                    }

                    // The whole invoice is kept as JSON in RawJson, next to the flattened columns
                    // used for listing.
                    string rawJson = JsonSerializer.Serialize(inv);
                    // Uuid and SubmissionId are empty and Status is "Draft" because nothing has
                    // been submitted yet, and IsSelected pre-ticks the draft for sending.
                    // DateTimeIssued falls back to the current UTC time when the issued text does
                    // not parse.
                    var stored = new StoredDocument
                    {
                        Uuid = "",
                        SubmissionId = "",
                        InternalId = inv.InternalId,
                        DocumentType = inv.DocumentType,
                        DateTimeIssued = DateTime.TryParse(inv.DateTimeIssued, out var dt) ? dt : DateTime.UtcNow,
                        IssuerId = inv.Issuer.Id,
                        IssuerName = inv.Issuer.Name,
                        ReceiverId = inv.Receiver.Id,
                        ReceiverName = inv.Receiver.Name,
                        TotalSales = inv.TotalSalesAmount,
                        NetAmount = inv.NetAmount,
                        TotalAmount = inv.TotalAmount,
                        Status = "Draft",
                        RawJson = rawJson,
                        IsSelected = true
                    };

                    _db.Documents.Add(stored);
                    importedCount++;
                }

                try
                {
                    // Everything added in the loop is committed in this one call after the loop.
                    await _db.SaveChangesAsync();
                }
                catch
                {
                    // إلغاء تتبع المسودات التي تعذر حفظها حتى لا تعيد عمليات الحفظ اللاحقة محاولة حفظها
                    foreach (var entry in _db.ChangeTracker.Entries<StoredDocument>().Where(en => en.State == EntityState.Added).ToList()) entry.State = EntityState.Detached;
                    // After the failed entries are detached, the exception is rethrown so the
                    // outer catch reports it.
                    throw;
                }
                Mouse.OverrideCursor = null;

                // تحديث جدول الفواتير المرسلة وعدادات لوحة التحكم
                RefreshSentInvoicesList();
                // Both refreshes run only after a successful save, so the sent-invoices list and
                // the dashboard counts include the new drafts.
                UpdateDashboardStats();

                string successMsg = $"تم استيراد وحفظ {importedCount} فاتورة إلكترونية بنجاح كمسودات غير مرسلة (محددة تلقائياً وجاهزة للإرسال والتوقيع بالتوكن)!";
                if (skippedDuplicates > 0)
                {
                    successMsg += $"\n(تم تخطي {skippedDuplicates} فاتورة لأن رقمها الداخلي مسجل بالفعل مسبقاً لمنع الازدواجية).";
                }

                AppMessageBox.Show(successMsg, "تم الاستيراد بنجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            AppMessageBox.Show($"حدث خطأ أثناء معالجة ملف الإكسيل:\n{Eta.Core.Validation.EtaErrorTranslator.Translate(ex.Message)}", "خطأ في الاستيراد", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Loads an Excel file into the in-memory bulk list rather than the database. The previous list
    /// is cleared only after a non-empty parse, so an empty file or a parse exception keeps the
    /// current rows. Each parsed item becomes a BulkInvoiceRowItem, pre-selected only when valid,
    /// and RefreshFromDocument fills its display fields from the document and its error list.
    /// </summary>
    private void BtnBulkUploadExcel_Click(object sender, RoutedEventArgs e)
    {
        if (!CheckAndApplyLicenseState(false))
        {
            AppMessageBox.Show("لا يمكن الاستيراد: ترخيص المنظومة موقوف أو غير مفعّل على هذا الجهاز.", "تنبيه أمني", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "ملفات إكسيل (*.xlsx)|*.xlsx",
            Title = "اختر ملف الإكسيل لرفع الفواتير المجمعة"
        };

        if (openFileDialog.ShowDialog() != true) return;

        var branch = _db.Branches.FirstOrDefault() ?? new Branch();

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var result = _bulkExcelService.ImportBulkInvoices(openFileDialog.FileName, branch);
            Mouse.OverrideCursor = null;

            // This emptiness test uses AllItems, whereas the database import tests the valid and
            // invalid counts.
            if (result.AllItems.Count == 0)
            {
                AppMessageBox.Show(result.GlobalWarnings.Any() ? string.Join("\n", result.GlobalWarnings) : "الملف المختار فارغ أو لا يحتوي على صفوف بيانات فواتير صالحة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The old rows are replaced, not merged with the new ones.
            _bulkInvoices.Clear();
            foreach (var item in result.AllItems)
            {
                var row = new BulkInvoiceRowItem
                {
                    Document = item.Document,
                    IsSelected = item.IsValid // تحديد الفواتير الصالحة تلقائياً
                };
                row.RefreshFromDocument(item.Errors);
                _bulkInvoices.Add(row);
            }

            RefreshBulkInvoicesGrid();
            UpdateBulkStats();

            // Any invalid invoice turns the summary into a warning that gives both counts;
            // otherwise a success message gives the valid count.
            if (result.InvalidInvoicesCount > 0)
            {
                AppMessageBox.Show($"تم استيراد {result.AllItems.Count} فاتورة.\n" +
                    $"✅ فواتير صالحة: {result.ValidInvoicesCount}\n" +
                    $"❌ فواتير بها أخطاء: {result.InvalidInvoicesCount}\n\n" +
                    "تم تمييز الفواتير التي تحتوي على أخطاء باللون الأحمر. " +
                    "يمكنك الضغط على زر (✏️ تعديل) بجانب أي فاتورة لتصحيح بياناتها قبل الإرسال.",
                    "نتائج الفحص والتدقيق", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                AppMessageBox.Show($"تم استيراد وفحص {result.ValidInvoicesCount} فاتورة بنجاح وجميعها مطابقة لاشتراطات مصلحة الضرائب المصرية وجاهزة للإرسال!",
                    "تم الفحص بنجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            AppMessageBox.Show($"حدث خطأ أثناء قراءة ملف الإكسيل:\n{Eta.Core.Validation.EtaErrorTranslator.Translate(ex.Message)}",
                "خطأ في القراءة", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Rebuilds the grid's ItemsSource from _bulkInvoices each time it runs. It applies the filter
    /// combo's Tag first and then the search text, and the null checks let it run before those
    /// controls exist.
    /// </summary>
    private void RefreshBulkInvoicesGrid()
    {
        if (DgBulkInvoices == null) return;

        // The Tag values handled are "Valid", "Errors" and "Sent"; any other value, or no
        // selection, means "All".
        string filter = (CmbBulkFilter?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "All";
        string searchText = TxtBulkSearch?.Text?.Trim() ?? "";

        var filtered = _bulkInvoices.AsEnumerable();

        if (filter == "Valid")
            filtered = filtered.Where(x => x.IsValid);
        else if (filter == "Errors")
            filtered = filtered.Where(x => !x.IsValid);
        else if (filter == "Sent")
            filtered = filtered.Where(x => x.EtaStatus == "Accepted" || x.EtaStatus == "Rejected");

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // The search is a case-insensitive substring match on internal id, receiver name or
            // receiver id, with null fields treated as empty.
            filtered = filtered.Where(x =>
                (x.InternalId ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                (x.ReceiverName ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                (x.ReceiverId ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase));
        }

        // ToList takes a snapshot, so later changes to _bulkInvoices show only after this method
        // runs again.
        DgBulkInvoices.ItemsSource = filtered.ToList();
    }

    /// <summary>
    /// Recounts from the full list, not the filtered view, so the valid and error counts always add
    /// up to the total. The amount sums valid rows only. For example, valid rows of 100 and 250.5
    /// plus an invalid row of 40 show "350.50 EGP". Only LblBulkTotalCount is null-checked, and the
    /// other labels are used directly.
    /// </summary>
    private void UpdateBulkStats()
    {
        if (LblBulkTotalCount == null) return;

        int total = _bulkInvoices.Count;
        int validCount = _bulkInvoices.Count(x => x.IsValid);
        int errorCount = _bulkInvoices.Count(x => !x.IsValid);
        int sentCount = _bulkInvoices.Count(x => x.EtaStatus == "Accepted" || x.EtaStatus == "Rejected");
        double totalAmt = _bulkInvoices.Where(x => x.IsValid).Sum(x => x.TotalAmount);

        LblBulkTotalCount.Text = total.ToString("N0");
        LblBulkValidCount.Text = validCount.ToString("N0");
        LblBulkErrorCount.Text = errorCount.ToString("N0");
        LblBulkSentCount.Text = sentCount.ToString("N0");
        LblBulkTotalAmount.Text = $"{totalAmt:N2} EGP";
    }

    /// <summary>
    /// Works on the rows currently shown in the grid, so rows hidden by the filter or search keep
    /// their selection. Accepted rows are never changed.
    /// </summary>
    private void ChkBulkSelectAll_Changed(object sender, RoutedEventArgs e)
    {
        if (DgBulkInvoices?.ItemsSource is IEnumerable<BulkInvoiceRowItem> source)
        {
            bool isChecked = ChkBulkSelectAll.IsChecked == true;
            foreach (var row in source)
            {
                if (row.EtaStatus != "Accepted")
                {
                    row.IsSelected = isChecked;
                }
            }
        }
    }

    private void CmbBulkFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The refresh is skipped until _isInitialized is set.
        if (!_isInitialized) return;
        RefreshBulkInvoicesGrid();
    }

    private void TxtBulkSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_isInitialized) return;
        RefreshBulkInvoicesGrid();
    }

    private void BtnEditBulkInvoiceRow_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the row the button belongs to.
        if (sender is Button btn && btn.Tag is BulkInvoiceRowItem row)
        {
            OpenBulkInvoiceEditDialog(row);
        }
    }

    private void DgBulkInvoices_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // البحث عن الصف المحدد من جريد فواتير الدفعة الواحدة
        if (DgBulkInvoices.SelectedItem is BulkInvoiceRowItem row)
        {
            OpenBulkInvoiceEditDialog(row);
        }
    }

    /// <summary>
    /// Shared by the edit button and the grid double-click. Accepted rows are locked and only show
    /// a notice.
    /// </summary>
    private void OpenBulkInvoiceEditDialog(BulkInvoiceRowItem row)
    {
        if (row.EtaStatus == "Accepted")
        {
            AppMessageBox.Show("تم قبول هذه الفاتورة بالفعل لدى مصلحة الضرائب ولا يمكن تعديلها.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Rebuilds the error list by splitting ErrorMessages on " | ", which assumes the row joins
        // its errors with that separator.
        var errorsList = string.IsNullOrWhiteSpace(row.ErrorMessages) 
            ? new List<string>() 
            : row.ErrorMessages.Split(new[] { " | " }, StringSplitOptions.RemoveEmptyEntries).ToList();

        var editDialog = new BulkInvoiceEditDialog(row.Document, errorsList)
        {
            Owner = this
        };

        // On OK, the old status and rejection reason are cleared because the content may have
        // changed. The row is re-validated from the dialog's ValidationErrors and its selection is
        // set to follow validity.
        if (editDialog.ShowDialog() == true)
        {
            // إعادة حساب حالة الصف بعد التعديل
            row.EtaStatus = "";
            row.EtaRejectionReason = "";
            row.RefreshFromDocument(editDialog.ValidationErrors);
            
            // إذا تم تصحيح الفاتورة وأصبحت سليمة، يمكن تحديدها تلقائياً
            row.IsSelected = row.IsValid;

            RefreshBulkInvoicesGrid();
            UpdateBulkStats();
        }
    }

    private void BtnRemoveBulkInvoiceRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is BulkInvoiceRowItem row)
        {
            // Removes the row from the in-memory list only; no database row is touched.
            _bulkInvoices.Remove(row);
            RefreshBulkInvoicesGrid();
            UpdateBulkStats();
        }
    }

    private void BtnClearBulkList_Click(object sender, RoutedEventArgs e)
    {
        // With an empty list the method returns without asking for confirmation.
        if (!_bulkInvoices.Any()) return;

        var result = AppMessageBox.Show("هل أنت متأكد من مسح جميع الفواتير من هذه القائمة؟",
            "تأكيد المسح", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            _bulkInvoices.Clear();
            RefreshBulkInvoicesGrid();
            UpdateBulkStats();
        }
    }

    /// <summary>
    /// Exports every row in _bulkInvoices, whatever the current filter, search or selection, as one
    /// record per row. Afterwards it offers to open the saved file.
    /// </summary>
    private void BtnExportBulkResults_Click(object sender, RoutedEventArgs e)
    {
        if (!_bulkInvoices.Any())
        {
            AppMessageBox.Show("لا توجد فواتير في القائمة لتصديرها.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var saveFileDialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"نتائج_فواتير_الإكسيل_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
            Filter = "ملفات إكسيل (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            Title = "تصدير نتائج فحص وإرسال الفواتير المجمعة"
        };

        if (saveFileDialog.ShowDialog() == true)
        {
            try
            {
                // The Select is deferred, so the records are built while ExportSubmissionResults
                // enumerates them, inside this try block.
                var exportData = _bulkInvoices.Select(x => new BulkInvoiceExportRecord
                {
                    Status = x.StatusText,
                    InternalId = x.InternalId,
                    Uuid = x.EtaUuid,
                    SubmissionId = x.EtaSubmissionId,
                    DocumentType = x.DocumentTypeName,
                    IssueDate = x.DateTimeIssued,
                    ReceiverName = x.ReceiverName,
                    ReceiverType = x.ReceiverTypeName,
                    ReceiverId = x.ReceiverId,
                    LinesCount = x.LinesCount,
                    NetAmount = x.NetAmount,
                    TaxAmount = x.TaxAmount,
                    ExtraDiscount = x.ExtraDiscountAmount,
                    TotalAmount = x.TotalAmount,
                    ErrorOrNotes = x.ErrorMessages
                });

                _bulkExcelService.ExportSubmissionResults(saveFileDialog.FileName, exportData);

                var result = AppMessageBox.Show($"تم تصدير التقرير بنجاح إلى:\n{saveFileDialog.FileName}\n\nهل ترغب في فتح الملف الآن؟",
                    "تم التصدير", MessageBoxButton.YesNo, MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    // UseShellExecute lets the operating system open the .xlsx file with its
                    // associated application.
                    var psi = new System.Diagnostics.ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true };
                    System.Diagnostics.Process.Start(psi);
                }
            }
            catch (Exception ex)
            {
                AppMessageBox.Show($"تعذر التصدير: {Eta.Core.Validation.EtaErrorTranslator.Translate(ex.Message)}",
                    "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
