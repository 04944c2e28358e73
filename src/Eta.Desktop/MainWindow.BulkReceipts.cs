/*
 * Receipt (POS) counterpart of the bulk invoice screen. It saves a blank template workbook through
 * _bulkReceiptExcelService and loads a filled workbook into the in-memory _bulkReceipts list.
 * After loading it rebuilds the grid and summary through RefreshBulkReceiptsGrid and
 * UpdateBulkReceiptStats. Importing is gated by the license check, while downloading the template
 * is not.
 */
using System;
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
    /// Writes the template to the chosen path and offers to open it through the shell. Any failure
    /// is shown as a translated message and nothing else changes.
    /// </summary>
    private void BtnBulkDownloadReceiptTemplate_Click(object sender, RoutedEventArgs e)
    {
        var saveFileDialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"نموذج_استيراد_إيصالات_مجمعة_POS_Aspect.xlsx",
            Filter = "ملفات إكسيل (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            Title = "حفظ نموذج استيراد الإيصالات الإلكترونية (POS)"
        };

        if (saveFileDialog.ShowDialog() == true)
        {
            try
            {
                _bulkReceiptExcelService.GenerateBulkReceiptTemplate(saveFileDialog.FileName);

                var result = AppMessageBox.Show($"تم تنزيل نموذج الإيصالات الإلكترونية المعتمد بنجاح في:\n{saveFileDialog.FileName}\n\nهل ترغب في فتح الملف الآن لتعبئته؟",
                    "تم تنزيل النموذج", MessageBoxButton.YesNo, MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    var psi = new System.Diagnostics.ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true };
                    System.Diagnostics.Process.Start(psi);
                }
            }
            catch (Exception ex)
            {
                AppMessageBox.Show($"تعذر حفظ النموذج: {Eta.Core.Validation.EtaErrorTranslator.Translate(ex.Message)}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Follows the same flow as the bulk invoice upload. The receipt list is replaced only after a
    /// non-empty parse, so an empty file or an exception leaves the current rows as they are.
    /// </summary>
    private void BtnBulkUploadReceiptExcel_Click(object sender, RoutedEventArgs e)
    {
        if (!CheckAndApplyLicenseState(false))
        {
            AppMessageBox.Show("لا يمكن الاستيراد: ترخيص المنظومة موقوف أو غير مفعّل على هذا الجهاز.", "تنبيه أمني", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "ملفات إكسيل (*.xlsx)|*.xlsx",
            Title = "اختر ملف الإكسيل لرفع الإيصالات المجمعة"
        };

        if (openFileDialog.ShowDialog() != true) return;

        var branch = _db.Branches.FirstOrDefault() ?? new Branch();
        // The device is the one selected in the combo. If none is selected it falls back to the
        // first active POS device, then to any first device, and it can still be null when no
        // device exists; it is passed to the parser as is.
        var device = CmbBulkReceiptPosDevice?.SelectedItem as PosDevice ?? _db.PosDevices.FirstOrDefault(d => d.IsActive) ?? _db.PosDevices.FirstOrDefault();

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var result = _bulkReceiptExcelService.ImportBulkReceipts(openFileDialog.FileName, branch, device);
            Mouse.OverrideCursor = null;

            if (result.AllItems.Count == 0)
            {
                AppMessageBox.Show(result.GlobalWarnings.Any() ? string.Join("\n", result.GlobalWarnings) : "الملف المختار فارغ أو لا يحتوي على صفوف بيانات إيصالات صالحة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The old rows are cleared here, after the empty-file check, so that check keeps the
            // existing list.
            _bulkReceipts.Clear();
            foreach (var item in result.AllItems)
            {
                // Each row is pre-selected only when its receipt passed validation, and
                // RefreshFromReceipt fills the display fields from the receipt and its errors.
                var row = new BulkReceiptRowItem
                {
                    Receipt = item.Receipt,
                    IsSelected = item.IsValid
                };
                row.RefreshFromReceipt(item.Errors);
                _bulkReceipts.Add(row);
            }

            RefreshBulkReceiptsGrid();
            UpdateBulkReceiptStats();

            // Any invalid receipt turns the summary into a warning with both counts; otherwise a
            // success message gives the valid count.
            if (result.InvalidReceiptsCount > 0)
            {
                AppMessageBox.Show($"تم استيراد {result.AllItems.Count} إيصال.\n" +
                    $"✅ إيصالات صالحة: {result.ValidReceiptsCount}\n" +
                    $"❌ إيصالات بها أخطاء: {result.InvalidReceiptsCount}\n\n" +
                    "تم تمييز الإيصالات التي تحتوي على أخطاء باللون الأحمر. " +
                    "يمكنك الضغط على زر (✏️ تعديل) بجانب أي إيصال لتصحيح بياناته قبل الإرسال.",
                    "نتائج الفحص والتدقيق", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                AppMessageBox.Show($"تم استيراد وفحص {result.ValidReceiptsCount} إيصال بنجاح وجميعها مطابقة لاشتراطات مصلحة الضرائب وجاهزة للإرسال!",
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
}
