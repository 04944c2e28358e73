/*
 * Runs the bulk receipts tab from an in-memory list, _bulkReceipts, of BulkReceiptRowItem rows.
 * The rows are filtered into the DgBulkReceipts grid, summed into count and amount labels, edited,
 * removed, exported to Excel and submitted. RefreshBulkReceiptsGrid and UpdateBulkReceiptStats are
 * two views over that shared list, so each handler that edits, removes or clears rows calls both
 * afterward. Submission authenticates once, then sends the chosen rows one at a time, chaining
 * each receipt's UUID to the last accepted one. Every outcome is recorded as a StoredReceipt and a
 * transmission log, and all of them are saved together after the loop. A row whose EtaStatus is
 * "Accepted" cannot be edited, selected or sent again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Eta.Core.Chaining;
using Eta.Core.Serialization;
using Eta.Core.Validation;
using Eta.Desktop.UI;
using Eta.Domain.Models;
using Eta.Domain.Enums;
using Eta.Infrastructure.Excel;
using Eta.Infrastructure.Http;
using Eta.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using QRCoder;
using System.Text.Json;

namespace Eta.Desktop
{
    public partial class MainWindow : Window
    {
        #region Bulk Receipts Upload to ETA Logic
        /// <summary>
        /// Rebuilds the grid's item list from _bulkReceipts using the filter combo's Tag and the
        /// search box. The grid gets a new list on each call, so later changes to _bulkReceipts
        /// only appear after another call.
        /// </summary>
        private void RefreshBulkReceiptsGrid()
        {
            // Returns early when the grid control does not exist yet, so nothing below touches a
            // null grid.
            if (this.DgBulkReceipts == null) return;
            // A missing combo, selection or Tag falls back to "All". "All" matches none of the
            // branches below, so every row is kept.
            var filterTag = (this.CmbBulkRecFilter?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "All";
            var search = (this.TxtBulkRecSearch?.Text ?? "").Trim();
            var query = _bulkReceipts.AsEnumerable();
            // "Sent" means the row has a final outcome, Accepted or Rejected. A failed send
            // attempt also sets Rejected, so those rows count here too.
            if (filterTag == "Valid") query = query.Where(x => x.IsValid);
            else if (filterTag == "Errors") query = query.Where(x => !x.IsValid);
            else if (filterTag == "Sent") query = query.Where(x => x.EtaStatus == "Accepted" || x.EtaStatus == "Rejected");
            // The search text is trimmed and matched without regard to case. A box that is blank
            // or holds only whitespace applies no text filter.
            if (!string.IsNullOrWhiteSpace(search))
            {
                // Null fields are treated as empty strings, so they never match. A row matches if
                // the text appears in its number, buyer, UUID or messages. For example, searching
                // "inv" matches ReceiptNumber "INV-001".
                query = query.Where(x =>
                    (x.ReceiptNumber ?? "").Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    (x.BuyerName ?? "").Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    (x.EtaUuid ?? "").Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    (x.ErrorMessages ?? "").Contains(search, StringComparison.OrdinalIgnoreCase));
            }
            // ToList runs the filter now. The grid gets a fixed List, which also satisfies the
            // IEnumerable<BulkReceiptRowItem> check in the select-all handler.
            this.DgBulkReceipts.ItemsSource = query.ToList();
        }
        /// <summary>
        /// Computes the summary labels from the full _bulkReceipts list and ignores the grid's
        /// current filter and search.
        /// </summary>
        private void UpdateBulkReceiptStats()
        {
            if (this.LblBulkRecTotalCount == null) return;
            int total = _bulkReceipts.Count;
            int valid = _bulkReceipts.Count(x => x.IsValid);
            // Valid and error rows split the list between them, so valid plus errors always equals
            // total.
            int errors = _bulkReceipts.Count(x => !x.IsValid);
            // Uses the same Accepted-or-Rejected rule as the "Sent" filter, so this count matches
            // what that filter shows.
            int sent = _bulkReceipts.Count(x => x.EtaStatus == "Accepted" || x.EtaStatus == "Rejected");
            // Only valid rows add to the amount. For example, valid rows of 100 and 50.5 plus an
            // invalid row of 30 give 150.5, formatted to two decimals before " EGP".
            double sumAmount = _bulkReceipts.Where(x => x.IsValid).Sum(x => x.TotalAmount);
            this.LblBulkRecTotalCount.Text = total.ToString("N0");
            this.LblBulkRecValidCount.Text = valid.ToString("N0");
            this.LblBulkRecErrorCount.Text = errors.ToString("N0");
            this.LblBulkRecSentCount.Text = sent.ToString("N0");
            this.LblBulkRecTotalAmount.Text = $"{sumAmount:N2} EGP";
        }
        /// <summary>
        /// Applies the header checkbox only to the rows now in the grid. Rows hidden by the filter
        /// or the search keep their selection.
        /// </summary>
        private void ChkBulkRecSelectAll_Changed(object sender, RoutedEventArgs e)
        {
            if (this.DgBulkReceipts?.ItemsSource is IEnumerable<BulkReceiptRowItem> items)
            {
                // An indeterminate (null) checkbox state counts as unchecked and clears the
                // selection.
                bool check = this.ChkBulkRecSelectAll.IsChecked ?? false;
                foreach (var item in items)
                {
                    // Accepted rows are skipped so they can never be selected again. Invalid rows
                    // are still toggled here, but the submit filter leaves them out.
                    if (item.EtaStatus != "Accepted")
                        item.IsSelected = check;
                }
            }
        }
        private void CmbBulkRecFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Until _isInitialized is set, selection changes do not refresh the grid.
            if (!_isInitialized) return;
            RefreshBulkReceiptsGrid();
        }
        private void TxtBulkRecSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same guard as the filter combo: text changes before initialization do not rebuild
            // the grid.
            if (!_isInitialized) return;
            RefreshBulkReceiptsGrid();
        }
        private void BtnEditBulkReceiptRow_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button carries its data item in Tag. Any other sender or Tag type is
            // ignored.
            if (sender is Button btn && btn.Tag is BulkReceiptRowItem item)
            {
                OpenBulkReceiptEditDialog(item);
            }
        }
        private void DgBulkReceipts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Opens the grid's selected row. If nothing is selected, the double-click does
            // nothing.
            if (this.DgBulkReceipts.SelectedItem is BulkReceiptRowItem item)
            {
                OpenBulkReceiptEditDialog(item);
            }
        }
        /// <summary>
        /// Opens the modal editor on the row's Receipt. When the user confirms, the row is reset so
        /// it can be checked and sent again.
        /// </summary>
        private void OpenBulkReceiptEditDialog(BulkReceiptRowItem row)
        {
            // Accepted receipts are locked. The user gets a notice and no dialog opens.
            if (row.EtaStatus == "Accepted")
            {
                AppMessageBox.Show("تم قبول هذا الإيصال بالفعل لدى مصلحة الضرائب ولا يمكن تعديله.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // ErrorMessages holds the errors joined by " | ", so they are split back into a list.
            // For example, "A | B" gives ["A", "B"], and a blank value gives an empty list.
            var initialErrors = string.IsNullOrWhiteSpace(row.ErrorMessages) 
                ? new List<string>() 
                : row.ErrorMessages.Split(" | ", StringSplitOptions.RemoveEmptyEntries).ToList();
            // Setting Owner ties the modal dialog to this window.
            var dlg = new BulkReceiptEditDialog(row.Receipt, initialErrors) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                // Clearing EtaStatus drops any earlier Rejected state. The row then leaves the
                // "Sent" filter and count until it is submitted again.
                row.EtaStatus = "";
                // The dialog's ValidationErrors are passed in to recompute the row's display and
                // validity. The row is then selected only if it came out valid.
                row.RefreshFromReceipt(dlg.ValidationErrors);
                row.IsSelected = row.IsValid;
                RefreshBulkReceiptsGrid();
                UpdateBulkReceiptStats();
            }
        }
        private void BtnRemoveBulkReceiptRow_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is BulkReceiptRowItem item)
            {
                // Removes the row from the source list. The grid shows the change only after the
                // refresh below, because its ItemsSource is a separate list.
                _bulkReceipts.Remove(item);
                RefreshBulkReceiptsGrid();
                UpdateBulkReceiptStats();
            }
        }
        private void BtnClearBulkRecList_Click(object sender, RoutedEventArgs e)
        {
            // An empty list does nothing and shows no confirmation. Otherwise everything is
            // cleared only after the user answers Yes.
            if (!_bulkReceipts.Any()) return;
            var res = AppMessageBox.Show("هل أنت متأكد من مسح جميع الإيصالات من هذه القائمة؟", "تأكيد المسح", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (res == MessageBoxResult.Yes)
            {
                _bulkReceipts.Clear();
                RefreshBulkReceiptsGrid();
                UpdateBulkReceiptStats();
            }
        }
        private void BtnExportBulkRecResults_Click(object sender, RoutedEventArgs e)
        {
            // With no rows there is nothing to export, so the user is told and no save dialog
            // opens.
            if (!_bulkReceipts.Any())
            {
                AppMessageBox.Show("لا توجد إيصالات في القائمة لتصديرها.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The default file name carries the local time as yyyyMMdd_HHmm, so exports made in
            // different minutes get different suggested names.
            var sfdlg = new SaveFileDialog
            {
                FileName = $"نتائج_إيصالات_الإكسيل_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                Filter = "ملفات إكسيل (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                Title = "تصدير نتائج فحص وإرسال الإيصالات المجمعة"
            };
            if (sfdlg.ShowDialog() == true)
            {
                try
                {
                    // Maps every row, not just the filtered view, to an export record.
                    // PreviousUuid comes from the receipt header and is empty when the header or
                    // value is null.
                    var records = _bulkReceipts.Select(x => new BulkReceiptExportRecord
                    {
                        Status = x.StatusText,
                        ReceiptNumber = x.ReceiptNumber,
                        Uuid = x.EtaUuid,
                        PreviousUuid = x.Receipt.Header?.PreviousUuid ?? "",
                        SubmissionId = x.EtaSubmissionId,
                        ReceiptType = x.ReceiptTypeName,
                        IssueDateTime = x.DateTimeIssued,
                        BuyerName = x.BuyerName,
                        BuyerType = x.BuyerTypeName,
                        BuyerId = x.BuyerId,
                        PaymentMethod = x.PaymentMethodName,
                        LinesCount = x.LinesCount,
                        NetAmount = x.NetAmount,
                        TaxAmount = x.TaxAmount,
                        ExtraDiscount = x.ExtraDiscountAmount,
                        TotalAmount = x.TotalAmount,
                        ErrorOrNotes = x.ErrorMessages
                    });
                    _bulkReceiptExcelService.ExportSubmissionResults(sfdlg.FileName, records);
                    if (AppMessageBox.Show(
                        $"تم تصدير التقرير بنجاح إلى:\n{sfdlg.FileName}\n\nهل ترغب في فتح الملف الآن؟",
                        "تم التصدير",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        // UseShellExecute hands the path to the shell, which opens it with the
                        // program associated with .xlsx.
                        var psi = new ProcessStartInfo(sfdlg.FileName) { UseShellExecute = true };
                        Process.Start(psi);
                    }
                }
                catch (Exception ex)
                {
                    // Failures from the export or from opening the file end up here. The message
                    // goes through EtaErrorTranslator before it is shown.
                    AppMessageBox.Show($"تعذر التصدير: {EtaErrorTranslator.Translate(ex.Message)}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        /// <summary>
        /// Sends the chosen rows one by one, chaining each receipt's UUID and recording each
        /// result. The UI is updated between awaits, so the user sees progress.
        /// </summary>
        private async void BtnSubmitBulkReceiptsToEta_Click(object sender, RoutedEventArgs e)
        {
            // Sending is refused unless the license state check passes.
            if (!CheckAndApplyLicenseState(false))
            {
                Eta.Desktop.UI.AppMessageBox.Show("لا يمكن الإرسال: ترخيص المنظومة موقوف أو غير مفعّل على هذا الجهاز.", "تنبيه أمني", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Only rows that are selected, valid and not yet Accepted are sent, so rows that were
            // Rejected earlier are retried.
            var toSend = _bulkReceipts.Where(x => x.IsSelected && x.IsValid && x.EtaStatus != "Accepted").ToList();
            if (!toSend.Any())
            {
                AppMessageBox.Show("يرجى تحديد إيصال صالح واحد على الأقل للإرسال إلى مصلحة الضرائب.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The first branch supplies the environment, the start of the UUID chain and fallback
            // credentials.
            var branch = _db.Branches.FirstOrDefault();
            // The device is chosen in this order: the combo's selection, then the first active
            // device, then any device. If it is still null, every value below falls back to the
            // branch.
            var selectedDev = this.CmbBulkReceiptPosDevice?.SelectedItem as PosDevice 
                ?? _db.PosDevices.FirstOrDefault(d => d.IsActive) 
                ?? _db.PosDevices.FirstOrDefault();
            // Each setting takes the device's non-blank value first, else the branch's. osVersion
            // falls back to "1.0" when the branch value is also null.
            string clientId = !string.IsNullOrWhiteSpace(selectedDev?.ClientId) ? selectedDev.ClientId : branch?.ClientIdPos!;
            string clientSecret = !string.IsNullOrWhiteSpace(selectedDev?.ClientSecret) ? selectedDev.ClientSecret : branch?.ClientSecretPos!;
            string clientSecret2 = !string.IsNullOrWhiteSpace(selectedDev?.ClientSecret2) ? selectedDev.ClientSecret2 : branch?.ClientSecretPos2;
            string? posSerial = !string.IsNullOrWhiteSpace(selectedDev?.SerialNumber) ? selectedDev.SerialNumber : branch?.SerialDevice;
            string osVersion = !string.IsNullOrWhiteSpace(selectedDev?.OsVersion) ? selectedDev.OsVersion : branch?.SystemVersion ?? "1.0";
            // Sending needs a branch and a non-blank client id and secret. The serial and second
            // secret may be missing.
            if (branch == null || string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            {
                AppMessageBox.Show("يرجى إدخال ClientId و ClientSecret الخاصة بنقطة البيع (POS) في الإعدادات أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (AppMessageBox.Show(
                $"سيتم الآن تشفير التسلسل الزمني (UUID Chaining) وإرسال عدد ({toSend.Count}) إيصال صالح إلى منظومة الإيصال الإلكتروني ({branch.EnvironmentType}).\n\nهل أنت متأكد من المتابعة؟",
                "تأكيد الإرسال لمصلحة الضرائب",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Both buttons stay disabled for the whole run, so no second submission or Excel load
            // can start. The finally block enables them again.
            BtnSubmitBulkReceiptsToEta.IsEnabled = false;
            BtnBulkUploadReceiptExcel.IsEnabled = false;
            PnlBulkRecProgress.Visibility = Visibility.Visible;
            ProgBulkRecSend.Value = 0;
            int acceptedCount = 0;
            int rejectedCount = 0;
            try
            {
                // Any environment value other than "Production" sends to preproduction.
                var env = branch.EnvironmentType == "Production" ? EtaEnvironment.Production : EtaEnvironment.Preproduction;
                TxtBulkRecProgressLabel.Text = "جارٍ المصادقة مع خادم نقاط البيع (POS)...";
                // One token is fetched before the loop and reused for every receipt. If
                // authentication fails, the loop is skipped and the outer catch reports the error.
                var posToken = await _etaApi.AuthenticatePosAsync(clientId!, clientSecret!, posSerial ?? "", osVersion, env, clientSecret2);
                // The chain starts from the branch's last accepted UUID, or empty if there is
                // none. It moves forward only when a receipt is accepted, so a rejected receipt
                // never becomes the previous link.
                string previousUuid = branch.LastReceiptUuid ?? "";
                for (int i = 0; i < toSend.Count; i++)
                {
                    var item = toSend[i];
                    var rec = item.Receipt;
                    // Seller fields are overwritten with device settings, then branch settings.
                    // "0" and "4650" are the last-resort values for branch code and activity code.
                    rec.Seller.BranchCode = !string.IsNullOrWhiteSpace(selectedDev?.BranchCode) ? selectedDev.BranchCode : (!string.IsNullOrWhiteSpace(branch.BranchId) ? branch.BranchId : "0");
                    rec.Seller.DeviceSerialNumber = !string.IsNullOrWhiteSpace(posSerial) ? posSerial : "0";
                    rec.Seller.ActivityCode = !string.IsNullOrWhiteSpace(selectedDev?.ActivityCode) ? selectedDev.ActivityCode : (!string.IsNullOrWhiteSpace(branch.ActivityCode) ? branch.ActivityCode : "4650");
                    if (rec.Seller.BranchAddress != null)
                    {
                        // These address changes are made before the UUID is computed from the
                        // receipt below.
                        rec.Seller.BranchAddress.BranchId = null;
                        if (string.IsNullOrWhiteSpace(rec.Seller.BranchAddress.BuildingNumber))
                            rec.Seller.BranchAddress.BuildingNumber = "0";
                    }
                    TxtBulkRecProgressLabel.Text = $"جارٍ معالجة وإرسال الإيصال ({i + 1} من {toSend.Count}): {rec.Header.ReceiptNumber}...";
                    // The current receipt counts as done. For example, with 3 receipts, the 1st
                    // shows 33% (33.3 rounded) and the 2nd shows 67% (66.7 rounded).
                    int progress = (int)Math.Round(((double)(i + 1) / toSend.Count) * 100);
                    TxtBulkRecProgressPercent.Text = $"{progress}%";
                    ProgBulkRecSend.Value = progress;
                    item.StatusText = "⏳ جارٍ الإرسال...";
                    item.StatusColor = "#2563EB";
                    try
                    {
                        // The UUID is computed from the receipt and the previous accepted UUID
                        // before the request is sent.
                        string uuid = _chainingService.ComputeAndChainUuid(rec, previousUuid);
                        item.EtaUuid = uuid;
                        // Each receipt goes out in its own one-receipt package, so the first
                        // accepted or rejected entry in the response belongs to it.
                        var package = new ReceiptSubmissionPackage { Receipts = new List<Receipt> { rec } };
                        var (response, reqJson, respJson) = await _etaApi.SubmitReceiptsDetailedAsync(package, posToken.AccessToken, branch.DocumentTypeVersionPos ?? "1.2", env);
                        // The receipt is serialized after chaining, so the stored JSON includes
                        // the computed UUID fields.
                        string recordJson = JsonSerializer.Serialize(rec, EtaJsonOptions.Relaxed);
                        var rejectedRecord = response.RejectedDocuments?.FirstOrDefault();
                        var acceptedRecord = response.AcceptedDocuments?.FirstOrDefault();
                        // A receipt counts as accepted only when no rejection came back and an
                        // accepted entry exists. A response with neither is treated as a
                        // rejection.
                        if (rejectedRecord != null || acceptedRecord == null)
                        {
                            // The rejection reason is pulled from the raw response JSON, not from
                            // the parsed response object.
                            string rejectionReason = EtaErrorTranslator.ExtractEtaErrorMessage(respJson);
                            item.EtaStatus = "Rejected";
                            item.EtaSubmissionId = response.SubmissionId ?? "";
                            item.StatusText = "❌ مرفوض (Rejected)";
                            item.StatusColor = "#DC2626";
                            item.ErrorMessages = rejectionReason;
                            rejectedCount++;
                            // Rejected receipts are stored too, with their reason and JSON, so the
                            // local history covers every attempt.
                            _db.Receipts.Add(new StoredReceipt
                            {
                                Uuid = rec.Header.Uuid,
                                PreviousUuid = rec.Header.PreviousUuid,
                                ReceiptNumber = rec.Header.ReceiptNumber,
                                ReceiptType = rec.DocumentType.ReceiptType ?? "S",
                                DateTimeIssued = DateTime.TryParse(rec.Header.DateTimeIssued, out var dIss) ? dIss : DateTime.UtcNow,
                                SellerRin = rec.Seller.Rin,
                                BuyerName = rec.Buyer.Name,
                                TotalSales = rec.TotalSales,
                                NetAmount = rec.NetAmount,
                                TotalAmount = rec.TotalAmount,
                                Status = "Rejected",
                                ErrorMessage = rejectionReason,
                                RawJson = recordJson
                            });
                            // The log keeps the raw request and response JSON together with the
                            // submission id.
                            _db.TransmissionLogs.Add(new EtaTransmissionLog
                            {
                                DocumentType = "Receipt",
                                InternalId = rec.Header.ReceiptNumber,
                                Uuid = rec.Header.Uuid,
                                SubmissionId = response.SubmissionId ?? "",
                                Endpoint = "/api/v1/receiptsubmissions",
                                Method = "POST",
                                Environment = branch.EnvironmentType,
                                StatusCode = 202,
                                IsSuccess = false,
                                RequestPayloadJson = reqJson,
                                ResponsePayloadJson = respJson,
                                ErrorMessage = rejectionReason,
                                Timestamp = DateTime.UtcNow
                            });
                        }
                        else
                        {
                            // Moving the chain forward here makes the next receipt link to this
                            // accepted one. Updating branch.LastReceiptUuid lets a later batch
                            // continue from it once changes are saved.
                            previousUuid = uuid;
                            branch.LastReceiptUuid = uuid;
                            item.EtaStatus = "Accepted";
                            item.EtaSubmissionId = response.SubmissionId ?? "";
                            item.StatusText = "✅ مقبول (Accepted)";
                            item.StatusColor = "#16A34A";
                            item.ErrorMessages = $"تم الإرسال بنجاح - Submission ID: {response.SubmissionId}";
                            // Deselecting the row, together with its Accepted status, keeps it out
                            // of any later send.
                            item.IsSelected = false;
                            acceptedCount++;
                            _db.Receipts.Add(new StoredReceipt
                            {
                                Uuid = rec.Header.Uuid,
                                PreviousUuid = rec.Header.PreviousUuid,
                                ReceiptNumber = rec.Header.ReceiptNumber,
                                ReceiptType = rec.DocumentType.ReceiptType ?? "S",
                                DateTimeIssued = DateTime.TryParse(rec.Header.DateTimeIssued, out var dIss) ? dIss : DateTime.UtcNow,
                                SellerRin = rec.Seller.Rin,
                                BuyerName = rec.Buyer.Name,
                                TotalSales = rec.TotalSales,
                                NetAmount = rec.NetAmount,
                                TotalAmount = rec.TotalAmount,
                                Status = "Submitted",
                                ErrorMessage = null,
                                RawJson = recordJson
                            });
                            _db.TransmissionLogs.Add(new EtaTransmissionLog
                            {
                                DocumentType = "Receipt",
                                InternalId = rec.Header.ReceiptNumber,
                                Uuid = rec.Header.Uuid,
                                SubmissionId = response.SubmissionId ?? "",
                                Endpoint = "/api/v1/receiptsubmissions",
                                Method = "POST",
                                Environment = branch.EnvironmentType,
                                StatusCode = 202,
                                IsSuccess = true,
                                RequestPayloadJson = reqJson,
                                ResponsePayloadJson = respJson,
                                Timestamp = DateTime.UtcNow
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception from chaining, the request or handling the response fails
                        // only this receipt. The loop goes on with the next one, and previousUuid
                        // does not move.
                        string errTrans = EtaErrorTranslator.Translate(ex.Message);
                        item.EtaStatus = "Rejected";
                        item.StatusText = "❌ تعذر الإرسال";
                        item.StatusColor = "#DC2626";
                        item.ErrorMessages = errTrans;
                        rejectedCount++;
                        // Every part of the receipt is read null-safely here, with empty strings
                        // as fallbacks.
                        _db.Receipts.Add(new StoredReceipt
                        {
                            Uuid = rec.Header?.Uuid ?? "",
                            PreviousUuid = rec.Header?.PreviousUuid ?? "",
                            ReceiptNumber = rec.Header?.ReceiptNumber ?? "",
                            ReceiptType = rec.DocumentType?.ReceiptType ?? "S",
                            DateTimeIssued = DateTime.TryParse(rec.Header?.DateTimeIssued, out var dIss) ? dIss : DateTime.UtcNow,
                            SellerRin = rec.Seller?.Rin ?? "",
                            BuyerName = rec.Buyer?.Name ?? "",
                            TotalSales = rec.TotalSales,
                            NetAmount = rec.NetAmount,
                            TotalAmount = rec.TotalAmount,
                            Status = "Rejected",
                            ErrorMessage = errTrans,
                            RawJson = JsonSerializer.Serialize(rec, EtaJsonOptions.Relaxed)
                        });
                        // With no server response available, the exception message is logged as
                        // the response payload.
                        _db.TransmissionLogs.Add(new EtaTransmissionLog
                        {
                            DocumentType = "Receipt",
                            InternalId = rec.Header?.ReceiptNumber ?? "",
                            Uuid = rec.Header?.Uuid ?? "",
                            SubmissionId = "",
                            Endpoint = "/api/v1/receiptsubmissions",
                            Method = "POST",
                            Environment = branch.EnvironmentType,
                            StatusCode = 400,
                            IsSuccess = false,
                            RequestPayloadJson = JsonSerializer.Serialize(rec, EtaJsonOptions.Relaxed),
                            ResponsePayloadJson = ex.Message,
                            ErrorMessage = errTrans,
                            Timestamp = DateTime.UtcNow
                        });
                    }
                    // Counts are refreshed after each receipt, so the labels change while the
                    // batch runs.
                    UpdateBulkReceiptStats();
                }
                // Every record and branch change added in the loop is written by this single save
                // after the last receipt.
                await _db.SaveChangesAsync();
                // Refreshes the sent-receipts list and dashboard, then redraws the grid and labels
                // with the final statuses.
                RefreshSentReceiptsList();
                UpdateDashboardStats();
                RefreshBulkReceiptsGrid();
                UpdateBulkReceiptStats();
                // The summary uses a warning icon when at least one receipt was rejected or could
                // not be sent.
                AppMessageBox.Show(
                    $"اكتملت عملية الإرسال المجمع للإيصالات إلى مصلحة الضرائب:\n\n" +
                    $"✅ إيصالات مقبولة بنجاح: {acceptedCount}\n" +
                    $"❌ إيصالات مرفوضة أو تعذر إرسالها: {rejectedCount}\n\n" +
                    $"يمكنك مراجعة حالة كل إيصال ورقمه التسلسلي (UUID) في الجدول أو تصدير التقرير إلى Excel.",
                    "نتائج إرسال الإيصالات لمصلحة الضرائب",
                    MessageBoxButton.OK,
                    rejectedCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-receipt handling, such as authentication or the
                // final save.
                AppMessageBox.Show($"تعذر الاتصال بمصلحة الضرائب:\n{EtaErrorTranslator.Translate(ex.Message)}", "خطأ في الاتصال", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every path, so the buttons are always enabled again and the progress
                // panel is always hidden.
                BtnSubmitBulkReceiptsToEta.IsEnabled = true;
                BtnBulkUploadReceiptExcel.IsEnabled = true;
                PnlBulkRecProgress.Visibility = Visibility.Collapsed;
            }
        }
        #endregion
    }
}
