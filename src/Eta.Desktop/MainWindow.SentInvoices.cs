/*
 * Event handlers for the sent-invoices grid (DgSentInvoices), each acting on stored documents from
 * the shared _db context. Most handlers first resolve one target document: the highlighted row, or
 * else the only checked row when exactly one is checked. They then prepare a credit or debit note
 * on the invoice page, open or download the official copy from the tax portal, print, or delete
 * local records. The other handlers show transmission logs, export the grid to Excel or save a
 * bulk-import template. Handlers that delete records refresh the list and the dashboard statistics
 * after the save completes.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using Eta.Domain.Models;
using Eta.Infrastructure.Persistence;
using Eta.Infrastructure.Excel;
using Eta.Core.Calculators;
using Eta.Desktop.Services.Printing;
using Eta.Desktop.UI;
using Eta.Infrastructure.Http;
using Microsoft.Win32;

namespace Eta.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fills the invoice-registration form for a return document linked to the selected sent
        /// invoice. The user adds the lines and submits the note. A docType of "C" means a credit
        /// note; any other value is treated as a debit note throughout.
        /// </summary>
        private void CreateReturnDocumentForSentInv(string docType)
        {
            // The highlighted row takes priority; the checkbox column is used only when no row is
            // highlighted, and only if exactly one item is checked. Zero or several checked items
            // leave selected null and show the warning.
            var selected = DgSentInvoices.SelectedItem as StoredDocument;
            if (selected == null)
            {
                var allDocs = DgSentInvoices.ItemsSource as System.Collections.Generic.IEnumerable<StoredDocument>;
                var selectedChecklist = allDocs?.Where(d => d.IsSelected).ToList();
                if (selectedChecklist != null && selectedChecklist.Count == 1)
                {
                    selected = selectedChecklist[0];
                }
            }
            if (selected == null)
            {
                AppMessageBox.Show("يرجى تحديد فاتورة من الجدول أولاً لإصدار إشعار دائن/مدين لها.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Go to invoice registration page
            Nav_Click(NavInvoice, new RoutedEventArgs());

            // Pre-select document type in combo box
            if (CmbDocType != null)
            {
                // Index 1 is used for a credit note and index 2 for any other type. This relies on
                // the item order in CmbDocType.
                CmbDocType.SelectedIndex = (docType == "C") ? 1 : 2;
            }

            // Pre-fill internal ID
            string prefix = (docType == "C") ? "CRN" : "DBN";
            // Builds a prefix followed by a 14-digit timestamp, e.g. "CRN-" plus yyyyMMddHHmmss.
            // Two notes created within the same second get the same ID.
            TxtInvoiceInternalId.Text = $"{prefix}-{DateTime.Now:yyyyMMddHHmmss}";

            // Pre-fill original invoice UUID and reference
            if (TxtOriginalInvoiceRef != null)
            {
                // Prefers the tax-authority UUID and falls back to the local internal ID when the
                // invoice was never accepted with a UUID.
                TxtOriginalInvoiceRef.Text = !string.IsNullOrWhiteSpace(selected.Uuid) ? selected.Uuid : selected.InternalId;
            }

            // Pre-fill return reason
            if (TxtReturnReason != null)
            {
                TxtReturnReason.Text = (docType == "C")
                    ? $"مردودات مبيعات للفاتورة رقم {selected.InternalId}"
                    : $"تسوية إضافة للفاتورة رقم {selected.InternalId}";
            }

            // Select customer in combo box
            if (CmbCustomers != null && !string.IsNullOrWhiteSpace(selected.ReceiverId))
            {
                // Only runs when ReceiverId is not blank. A customer matches on registration
                // number or on name, and the first match wins. If nothing matches, the combo keeps
                // its current selection.
                var cust = _db.Customers.FirstOrDefault(c => c.RegistrationNumber == selected.ReceiverId || c.Name == selected.ReceiverName);
                if (cust != null)
                {
                    CmbCustomers.SelectedItem = cust;
                }
            }

            string typeName = (docType == "C") ? "إشعار دائن (Credit Note)" : "إشعار مدين (Debit Note)";
            AppMessageBox.Show($"تم تجهيز بيانات {typeName} وربطه بالفاتورة الأصلية رقم ({selected.InternalId}) بنجاح.\n\nيرجى إضافة أو تعديل بنود المردودات المطلوبة ثم النقر على إرسال لمصلحة الضرائب.", "تم التجهيز", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Opens the official share link for the selected invoice in the default browser. The link
        /// is built from the invoice UUID, the environment of the first stored branch and the
        /// stored public URL.
        /// </summary>
        private void BtnOpenEtaOfficialPrint_Click(object sender, RoutedEventArgs e)
        {
            // An empty Branch stands in when no branch is stored, so its EnvironmentType is
            // whatever a new Branch holds.
            var branch = _db.Branches.FirstOrDefault() ?? new Branch();
            var selected = DgSentInvoices.SelectedItem as StoredDocument;
            if (selected == null)
            {
                var allDocs = DgSentInvoices.ItemsSource as System.Collections.Generic.IEnumerable<StoredDocument>;
                var selectedChecklist = allDocs?.Where(d => d.IsSelected).ToList();
                if (selectedChecklist != null && selectedChecklist.Count == 1)
                {
                    selected = selectedChecklist[0];
                }
            }
            if (selected == null)
            {
                AppMessageBox.Show("يرجى اختيار فاتورة من الجدول لعرض النسخة الرسمية على بوابة الضرائب.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A document with no UUID has no portal copy, so the handler stops before building any
            // link.
            if (string.IsNullOrWhiteSpace(selected.Uuid))
            {
                AppMessageBox.Show("هذه الفاتورة لا تحتوي على معرّف معتمد (UUID) من مصلحة الضرائب المصرية.\nيرجى إرسال الفاتورة للمصلحة أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                string url = PrintService.GetOfficialInvoiceShareUrl(
                    selected.Uuid,
                    branch.EnvironmentType,
                    selected.PublicUrl);

                // UseShellExecute must be true so the shell opens the URL in the default browser;
                // with it false, .NET would try to run the URL as an executable and throw.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // Failures from building the URL or launching the browser are caught and shown
                // with the raw exception message.
                AppMessageBox.Show("تعذر فتح رابط النسخة الرسمية للمصلحة:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes local records of invoices that are not Valid. Checked items are used first, then
        /// the highlighted row. With neither, every Failed, Rejected or Invalid record is offered
        /// for deletion.
        /// </summary>
        private async void BtnDeleteFailedSentInvoices_Click(object sender, RoutedEventArgs e)
        {
            // Falls back to every stored document when the grid is not bound to a StoredDocument
            // sequence. In that case the checked state comes from the loaded entities.
            var allDocs = DgSentInvoices.ItemsSource as System.Collections.Generic.IEnumerable<StoredDocument> ?? _db.Documents.ToList();
            var selectedChecklist = allDocs.Where(d => d.IsSelected).ToList();

            // Unlike the other handlers, checkboxes take priority here and the highlighted row is
            // used only when nothing is checked.
            if (!selectedChecklist.Any())
            {
                var selectedRow = DgSentInvoices.SelectedItem as StoredDocument;
                if (selectedRow != null)
                {
                    selectedChecklist.Add(selectedRow);
                }
            }

            // If no checkboxes or rows are selected, let's find all failed/rejected/invalid invoices automatically
            if (!selectedChecklist.Any())
            {
                // Status is compared exactly and case-sensitively against the three values.
                // Records in any other state, such as drafts or "valid" in lower case, are not
                // included in the automatic sweep.
                var failedAll = _db.Documents
                    .Where(d => d.Status == "Failed" || d.Status == "Rejected" || d.Status == "Invalid")
                    .ToList();

                if (!failedAll.Any())
                {
                    AppMessageBox.Show("لا توجد فواتير مرفوضة أو غير صالحة في السجلات المحلية لحذفها.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var confirmAll = AppMessageBox.Show($"هل ترغب في حذف جميع الفواتير المرفوضة وغير الصالحة من السجلات المحلية (العدد: {failedAll.Count} فاتورة)؟\n\nتنبيه: لا يتم حذف أي فواتير معتمدة (Valid).", "تنظيف الفواتير غير الصالحة", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirmAll != MessageBoxResult.Yes) return;

                // RemoveRange only marks the entities as deleted; SaveChangesAsync commits them.
                // The grid is refreshed afterwards so it reflects the saved state.
                _db.Documents.RemoveRange(failedAll);
                await _db.SaveChangesAsync();

                RefreshSentInvoicesList();
                UpdateDashboardStats();
                AppMessageBox.Show($"تم حذف {failedAll.Count} فاتورة مرفوضة بنجاح من قاعدة البيانات المحلية.", "تم الحذف", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // When state is SELECTED:
            // 1. Separate forbidden items (status "Valid")
            var validSelected = selectedChecklist.Where(d => string.Equals(d.Status, "Valid", StringComparison.OrdinalIgnoreCase)).ToList();
            // Valid is matched case-insensitively here, so "valid" in any case counts as
            // protected. Example: 5 checked items, 2 of them Valid, give a warning naming 2
            // protected invoices and then a confirmation to delete 3.
            var eligibleToDelete = selectedChecklist.Where(d => !string.Equals(d.Status, "Valid", StringComparison.OrdinalIgnoreCase)).ToList();

            // If there are valid items among the selection, we prevent deleting those
            if (validSelected.Any())
            {
                AppMessageBox.Show($"تحذير أمني وقانوني:\n" +
                    $"يمنع منعاً باتاً حذف الفواتير المعتمدة رسمياً (Valid) بموجب قانون الإجراءات الضريبية الموحد رقم 206 لسنة 2020.\n\n" +
                    $"• عدد الفواتير المعتمدة المحمية من الحذف: {validSelected.Count}\n" +
                    (eligibleToDelete.Any() ? $"• يمكنك فقط حذف الفواتير المرفوضة/غير الصالحة المتبقية ({eligibleToDelete.Count})." : "• يرجى تقديم طلب إلغاء رسمي للفاتورة المعتمدة خلال مهلة 72 ساعة بدلاً من الحذف."),
                    "حماية الفواتير المعتمدة", MessageBoxButton.OK, MessageBoxImage.Warning);

                // When every selected item is Valid, the warning is the last step and nothing is
                // deleted.
                if (!eligibleToDelete.Any())
                {
                    return;
                }
            }

            var confirm = AppMessageBox.Show($"هل أنت متأكد من حذف {eligibleToDelete.Count} فاتورة (مرفوضة / غير صالحة / مسودة) نهائياً من قاعدة البيانات المحلية؟\n\nيتيح لك ذلك تصحيح أخطاء التكويد والبيانات وإعادة استيرادها أو إرسالها.", "تأكيد حذف الفواتير", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            _db.Documents.RemoveRange(eligibleToDelete);
            await _db.SaveChangesAsync();

            RefreshSentInvoicesList();
            UpdateDashboardStats();
            AppMessageBox.Show($"تم حذف {eligibleToDelete.Count} فاتورة بنجاح.", "تم الحذف", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnShowTransmissionLogs_Click(object sender, RoutedEventArgs e)
        {
            // Only the super-admin role may open the logs; any other user gets the restriction
            // message and no window.
            if (!IsCurrentSuperAdmin())
            {
                AppMessageBox.Show("سجلات الإرسال والاستجابة اللحظية (ETA Transmission Logs) مخصصة حصرياً لمدير النظام الأعلى (Super Admin).", 
                                    "صلاحية مقيدة", 
                                    MessageBoxButton.OK, 
                                    MessageBoxImage.Warning);
                return;
            }
            // The log window receives the same _db context. As a modal dialog owned by this
            // window, it blocks the main window until it closes.
            var win = new EtaTransmissionLogWindow(_db);
            win.Owner = this;
            win.ShowDialog();
        }

        /// <summary>
        /// Prints the selected invoice through the print service. It uses the document stored in
        /// RawJson when that deserializes, or otherwise a one-line document rebuilt from the stored
        /// summary.
        /// </summary>
        private void BtnPrintSelectedSentInv_Click(object sender, RoutedEventArgs e)
        {
            var branch = _db.Branches.FirstOrDefault();
            if (branch == null)
            {
                // Placeholder issuer data used only for the printed header when no branch is
                // stored; it is not saved to the database.
                branch = new Branch { Name = "شركة نايلكرست التجارية", RegistrationNumber = "113355779" };
            }

            var selected = DgSentInvoices.SelectedItem as StoredDocument;
            if (selected == null)
            {
                var allDocs = DgSentInvoices.ItemsSource as System.Collections.Generic.IEnumerable<StoredDocument>;
                var selectedChecklist = allDocs?.Where(d => d.IsSelected).ToList();
                if (selectedChecklist != null && selectedChecklist.Count == 1)
                {
                    selected = selectedChecklist[0];
                }
            }
            if (selected == null)
            {
                AppMessageBox.Show("يرجى اختيار فاتورة من الجدول لطباعتها.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Document doc = null;
            if (!string.IsNullOrWhiteSpace(selected.RawJson))
            {
                try
                {
                    // A deserialization error is swallowed on purpose so that a corrupt or
                    // incompatible RawJson falls through to the rebuilt document below.
                    doc = System.Text.Json.JsonSerializer.Deserialize<Document>(selected.RawJson);
                }
                catch
                {
                }
            }

            if (doc == null)
            {
                // The rebuilt document has a single line carrying the whole net amount. That line
                // has one T1 tax at 14% of NetAmount, rounded to 2 places: a NetAmount of 1000
                // gives a tax of 140.
                doc = new Document
                {
                    InternalId = selected.InternalId,
                    DocumentType = selected.DocumentType,
                    DateTimeIssued = selected.DateTimeIssued.ToString("yyyy-MM-dd HH:mm"),
                    Issuer = new Issuer { Id = selected.IssuerId, Name = selected.IssuerName },
                    Receiver = new Receiver { Id = selected.ReceiverId, Name = selected.ReceiverName, Type = "B" },
                    TotalSalesAmount = selected.TotalSales,
                    NetAmount = selected.NetAmount,
                    TotalAmount = selected.TotalAmount,
                    InvoiceLines = new System.Collections.Generic.List<InvoiceLine>
                    {
                        new InvoiceLine
                        {
                            ItemCode = "EG-113355779-1001",
                            Description = "توريد منتجات وخدمات حسب الفاتورة المسجلة",
                            Quantity = 1.0,
                            UnitValue = new UnitValue { AmountEgp = selected.NetAmount, CurrencySold = "EGP" },
                            SalesTotal = selected.NetAmount,
                            NetTotal = selected.NetAmount,
                            Total = selected.TotalAmount,
                            TaxableItems = new System.Collections.Generic.List<TaxableItem>
                            {
                                new TaxableItem { TaxType = "T1", Rate = 14.0, Amount = Math.Round(selected.NetAmount * 0.14, 2) }
                            }
                        }
                    }
                };
                // Totals are calculated only for the rebuilt document; a document deserialized
                // from RawJson is printed with its stored figures.
                _taxCalc.CalculateDocumentTotals(doc);
            }

            try
            {
                // The UUID is passed as stored and may be empty for invoices never accepted by the
                // tax authority.
                _printService.PrintInvoice(doc, branch, selected.Uuid);
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("خطأ أثناء إعداد الطباعة:\n" + Eta.Core.Validation.EtaErrorTranslator.Translate(ex.Message), "خطأ طباعة", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Downloads the official Arabic PDF of the selected invoice from the tax API and writes it
        /// to the user's desktop. It requests a new access token on every call.
        /// </summary>
        private async void BtnDownloadSelectedSentInvPdf_Click(object sender, RoutedEventArgs e)
        {
            var selected = DgSentInvoices.SelectedItem as StoredDocument;
            if (selected == null)
            {
                var allDocs = DgSentInvoices.ItemsSource as System.Collections.Generic.IEnumerable<StoredDocument>;
                var selectedChecklist = allDocs?.Where(d => d.IsSelected).ToList();
                if (selectedChecklist != null && selectedChecklist.Count == 1)
                {
                    selected = selectedChecklist[0];
                }
            }
            if (selected == null)
            {
                AppMessageBox.Show("يرجى اختيار فاتورة من الجدول أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The API looks the PDF up by UUID, so an invoice that was never accepted cannot be
            // downloaded.
            if (string.IsNullOrWhiteSpace(selected.Uuid))
            {
                AppMessageBox.Show("هذه الفاتورة لم تصدر لها معرّف UUID من مصلحة الضرائب بعد. يرجى إرسالها أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var branch = _db.Branches.FirstOrDefault();
            // Without a stored branch or client ID there are no API credentials, and the handler
            // returns without showing any message.
            if (branch == null || string.IsNullOrWhiteSpace(branch.ClientId)) return;

            try
            {
                // The wait cursor is cleared in the finally block, whether the download succeeds
                // or throws.
                Mouse.OverrideCursor = Cursors.Wait;
                // Only the exact string "Production" selects production; any other value,
                // including null, targets preproduction.
                var env = branch.EnvironmentType == "Production" ? Eta.Domain.Enums.EtaEnvironment.Production : Eta.Domain.Enums.EtaEnvironment.Preproduction;
                var tokenResponse = await _etaApi.GetInvoiceTokenAsync(branch.ClientId, branch.ClientSecret, env, null);

                // The branch's DocumentTypeVersion and the language code "ar" are passed with the
                // UUID and the token just obtained.
                byte[] pdfBytes = await _etaApi.DownloadDocumentPdfAsync(selected.Uuid, tokenResponse.AccessToken, branch.DocumentTypeVersion, env, "ar");
                
                // The file name is built from InternalId, e.g. "INV-7" gives Invoice_INV-7.pdf on
                // the desktop. WriteAllBytesAsync overwrites an existing file with that name.
                string savePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Invoice_" + selected.InternalId + ".pdf");
                await File.WriteAllBytesAsync(savePath, pdfBytes);
                AppMessageBox.Show("تم تنزيل الفاتورة الرسمية PDF بنجاح على سطح المكتب:\n" + savePath, "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("تعذر تنزيل الـ PDF:\n" + Eta.Core.Validation.EtaErrorTranslator.Translate(ex.Message), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Exports the documents currently bound to the grid, or all stored documents when the grid
        /// is not bound to StoredDocument. The report service writes them to a user-chosen .xlsx
        /// file.
        /// </summary>
        private void BtnExportSentInvExcel_Click(object sender, RoutedEventArgs e)
        {
            var items = DgSentInvoices.ItemsSource as System.Collections.Generic.IEnumerable<StoredDocument>
                        ?? _db.Documents.ToList();
                        
            // An empty grid stops the export before the save dialog opens.
            if (!items.Any())
            {
                AppMessageBox.Show("لا توجد فواتير مبيعات متاحة للتصدير.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var saveDialog = new SaveFileDialog
            {
                Filter = "ملفات إكسيل (*.xlsx)|*.xlsx",
                FileName = $"فواتير_المبيعات_الصادرة_{DateTime.Now:yyyyMMdd}.xlsx",
                Title = "تصدير فواتير المبيعات الصادرة إلى ملف Excel"
            };

            // ShowDialog returns a nullable bool; only an explicit true proceeds, so cancelling or
            // closing the dialog does nothing.
            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    _reportService.ExportSentInvoicesToExcel(items, saveDialog.FileName);
                    if (AppMessageBox.Show("تم تصدير فواتير المبيعات إلى إكسيل بنجاح!\nهل ترغب في فتح الملف الآن؟", 
                                            "نجاح التصدير", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        // Opening the saved file through the shell launches whichever program is
                        // registered for .xlsx.
                        Process.Start(new ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true });
                    }
                }
                catch (Exception ex)
                {
                    AppMessageBox.Show("تعذر تصدير الملف: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Saves a blank bulk-invoice import workbook generated by the bulk Excel service to a
        /// user-chosen path. It then offers to open the workbook for filling in.
        /// </summary>
        private void BtnDownloadBulkInvoiceTemplate_Click(object sender, RoutedEventArgs e)
        {
            var saveDialog = new SaveFileDialog
            {
                FileName = "نموذج_استيراد_فواتير_مجمعة_شامل_Nilecrest.xlsx",
                Filter = "ملفات إكسيل (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                Title = "حفظ النموذج الشامل لاستيراد فواتير المبيعات الإلكترونية"
            };

            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    _bulkExcelService.GenerateBulkInvoiceTemplate(saveDialog.FileName);
                    
                    if (AppMessageBox.Show(
                        $"تم تنزيل النموذج الشامل المعتمد بنجاح في:\n{saveDialog.FileName}\n\n" +
                        "يحتوي الملف على ورقتين:\n" +
                        "1. ورقة بيانات الفواتير الشاملة (متعددة البنود والضرائب وتفاصيل المشترين)\n" +
                        "2. دليل أكواد المصلحة وأنواع الضرائب والوحدات.\n\n" +
                        "هل ترغب في فتح الملف الآن لتعبئته؟",
                        "تم تنزيل النموذج",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        Process.Start(new ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true });
                    }
                }
                catch (Exception ex)
                {
                    // Errors from generating or saving the template are shown after passing the
                    // message through EtaErrorTranslator.
                    AppMessageBox.Show("تعذر حفظ النموذج: " + Eta.Core.Validation.EtaErrorTranslator.Translate(ex.Message), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
