/*
 * Handles the sent-documents side of the main window. Submitting the current receipt authenticates
 * with the POS credentials, posts a one-receipt package, and then stores the receipt and a
 * transmission log row as either Rejected or Submitted. The two sync handlers use the branch's
 * invoice credentials: one re-checks statuses of local documents, and the other pages through sent
 * documents and inserts any that are missing locally. Every handler shares the `_db` context and
 * `_etaApi` client, and changes are committed with one `SaveChangesAsync` per run. The credit and
 * debit note handlers pass "C" or "D" to `CreateReturnDocumentForSentInv`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Eta.Core.Security;
using Eta.Core.Serialization;
using Eta.Core.Validation;
using Eta.Desktop.Services.Printing;
using Eta.Desktop.UI;
using Eta.Domain.Enums;
using Eta.Domain.Models;
using Eta.Infrastructure.Http;
using Eta.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Eta.Desktop
{
    public partial class MainWindow : Window
    {
        private async void BtnSubmitReceipt_Click(object sender, RoutedEventArgs e)
        {
            // When the license check fails, the handler stops before any network call or database
            // write.
            if (!CheckAndApplyLicenseState(false))
            {
                AppMessageBox.Show("لا يمكن إرسال الإيصال: ترخيص المنظومة موقوف أو غير مفعّل على هذا الجهاز.", "تنبيه أمني", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // If no receipt has been built yet, the generate handler runs first. If
            // `_lastConstructedReceipt` is still null after that, this handler returns without
            // showing a message of its own.
            if (_lastConstructedReceipt == null)
            {
                BtnGenerateReceipt_Click(sender, e);
                if (_lastConstructedReceipt == null)
                    return;
            }

            // Only the first branch row is read. `branch` may be null, so the credential lookups
            // below reach it through null-conditional access.
            var branch = _db.Branches.FirstOrDefault();
            // A device picked in the selector takes priority. Otherwise the first active device is
            // used, then any device; `posDevice` can still end up null.
            var posDevice = CmbPosDevicesSelector?.SelectedItem as PosDevice;
            if (posDevice == null)
            {
                posDevice = _db.PosDevices.Where(d => d.IsActive).FirstOrDefault() ?? _db.PosDevices.FirstOrDefault();
            }

            // Each credential comes from the device when it is non-blank and from the branch's POS
            // fields otherwise. For example, a blank device `ClientId` with a branch `ClientIdPos`
            // of "A1" gives "A1". The OS falls back to "1.0" only when the device value is blank
            // and the branch `SystemVersion` is null.
            var clientId = !string.IsNullOrWhiteSpace(posDevice?.ClientId) ? posDevice.ClientId : branch?.ClientIdPos;
            var clientSecret = !string.IsNullOrWhiteSpace(posDevice?.ClientSecret) ? posDevice.ClientSecret : branch?.ClientSecretPos;
            var clientSecret2 = !string.IsNullOrWhiteSpace(posDevice?.ClientSecret2) ? posDevice.ClientSecret2 : branch?.ClientSecretPos2;
            var serial = !string.IsNullOrWhiteSpace(posDevice?.SerialNumber) ? posDevice.SerialNumber : branch?.SerialDevice;
            var os = !string.IsNullOrWhiteSpace(posDevice?.OsVersion) ? posDevice.OsVersion : (branch?.SystemVersion ?? "1.0");

            // Only the client id and secret are required here. The serial and the second secret
            // may still be null when passed on.
            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            {
                AppMessageBox.Show("يرجى إدخال ClientId و ClientSecret الخاصة بنقطة البيع (POS) المحددة في الإعدادات.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Declared outside the try so the catch block can log the sent payload. It stays empty
            // if authentication or submission throws before it is assigned.
            var reqJson = "";
            string? errorReason = null;
            try
            {
                // Any `EnvironmentType` other than exactly "Production", including null, selects
                // Preproduction.
                var env = (branch?.EnvironmentType == "Production") ? EtaEnvironment.Production : EtaEnvironment.Preproduction;
                var tokenResp = await _etaApi.AuthenticatePosAsync(clientId, clientSecret, serial!, os, env, clientSecret2);

                var package = new ReceiptSubmissionPackage { Receipts = new List<Receipt> { _lastConstructedReceipt } };
                // The call returns the parsed response, the JSON that was actually sent, and the
                // raw response text. The sent and raw texts feed the log row and the error
                // extraction.
                var (submitResp, sentJson, rawResponse) = await _etaApi.SubmitReceiptsDetailedAsync(package, tokenResp.AccessToken, branch!.DocumentTypeVersionPos!, env);
                reqJson = sentJson;

                // The receipt counts as rejected when any rejected document is reported or no
                // accepted document is present. So a response where both lists are null is also
                // treated as a rejection.
                bool isRejected = (submitResp.RejectedDocuments?.FirstOrDefault() != null) || submitResp.AcceptedDocuments?.FirstOrDefault() == null;

                // The receipt is serialized separately with relaxed options for the stored copy,
                // so `RawJson` can differ from `sentJson`.
                string rawJson = System.Text.Json.JsonSerializer.Serialize(_lastConstructedReceipt, EtaJsonOptions.Relaxed);

                if (isRejected)
                {
                    errorReason = EtaErrorTranslator.ExtractEtaErrorMessage(rawResponse);
                    // A rejected receipt is still saved, with status "Rejected" and the extracted
                    // reason. `DateTime.Parse` throws on a malformed issue date, which sends
                    // control to the catch block.
                    _db.Receipts.Add(new StoredReceipt
                    {
                        Uuid = _lastConstructedReceipt.Header.Uuid, PreviousUuid = _lastConstructedReceipt.Header.PreviousUuid, ReceiptNumber = _lastConstructedReceipt.Header.ReceiptNumber,
                        ReceiptType = _lastConstructedReceipt.DocumentType.ReceiptType ?? "S", DateTimeIssued = DateTime.Parse(_lastConstructedReceipt.Header.DateTimeIssued),
                        SellerRin = _lastConstructedReceipt.Seller.Rin, BuyerName = _lastConstructedReceipt.Buyer.Name, TotalSales = _lastConstructedReceipt.TotalSales, NetAmount = _lastConstructedReceipt.NetAmount, TotalAmount = _lastConstructedReceipt.TotalAmount,
                        Status = "Rejected", ErrorMessage = errorReason, RawJson = rawJson
                    });
                    // The status code 202 is a fixed value, not read from the response.
                    // `IsSuccess` is what marks this log row as a rejection.
                    _db.TransmissionLogs.Add(new EtaTransmissionLog
                    {
                        DocumentType = "Receipt", InternalId = _lastConstructedReceipt.Header.ReceiptNumber, Uuid = _lastConstructedReceipt.Header.Uuid, SubmissionId = submitResp.SubmissionId ?? "",
                        Endpoint = "/api/v1/receiptsubmissions", Method = "POST", Environment = branch.EnvironmentType, StatusCode = 202, IsSuccess = false,
                        RequestPayloadJson = sentJson, ResponsePayloadJson = rawResponse, ErrorMessage = errorReason, Timestamp = DateTime.UtcNow
                    });
                    // One save commits the receipt and the log together. Unlike the accepted path,
                    // `branch.LastReceiptUuid` is left unchanged here.
                    await _db.SaveChangesAsync();
                    RefreshSentReceiptsList(); UpdateDashboardStats();
                    AppMessageBox.Show("تم رفض الإيصال من قبل منظومة مصلحة الضرائب المصرية:\n\n" + errorReason + "\n\nتم حفظ الإيصال بحالة (Rejected) وتسجيل تفاصيل الرفض في سجل الإرسال (Logs).", "رفض الإيصال من مصلحة الضرائب", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _db.Receipts.Add(new StoredReceipt
                {
                    Uuid = _lastConstructedReceipt.Header.Uuid, PreviousUuid = _lastConstructedReceipt.Header.PreviousUuid, ReceiptNumber = _lastConstructedReceipt.Header.ReceiptNumber,
                    ReceiptType = _lastConstructedReceipt.DocumentType.ReceiptType ?? "S", DateTimeIssued = DateTime.Parse(_lastConstructedReceipt.Header.DateTimeIssued),
                    SellerRin = _lastConstructedReceipt.Seller.Rin, BuyerName = _lastConstructedReceipt.Buyer.Name, TotalSales = _lastConstructedReceipt.TotalSales, NetAmount = _lastConstructedReceipt.NetAmount, TotalAmount = _lastConstructedReceipt.TotalAmount,
                    Status = "Submitted", ErrorMessage = null, RawJson = rawJson
                });
                _db.TransmissionLogs.Add(new EtaTransmissionLog
                {
                    DocumentType = "Receipt", InternalId = _lastConstructedReceipt.Header.ReceiptNumber, Uuid = _lastConstructedReceipt.Header.Uuid, SubmissionId = submitResp.SubmissionId ?? "",
                    Endpoint = "/api/v1/receiptsubmissions", Method = "POST", Environment = branch.EnvironmentType, StatusCode = 202, IsSuccess = true,
                    RequestPayloadJson = sentJson, ResponsePayloadJson = rawResponse, Timestamp = DateTime.UtcNow
                });
                // Only an accepted receipt advances the branch's last receipt UUID. It is
                // committed in the same save as the receipt row and its log.
                branch.LastReceiptUuid = _lastConstructedReceipt.Header.Uuid;
                await _db.SaveChangesAsync();

                if (AppMessageBox.Show($"✅ تم إرسال واعتماد الإيصال بنجاح من مصلحة الضرائب المصرية!\n\nمعرّف الإيصال (UUID):\n{_lastConstructedReceipt.Header.Uuid}\n\nالرقم الداخلي: {_lastConstructedReceipt.Header.ReceiptNumber}\n\nهل ترغب في طباعة بون الإيصال (80mm) الآن؟", "نجاح الإرسال والاعتماد", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    _printService.PrintReceipt(_lastConstructedReceipt, branch, null);
                }

                // Current lines are cleared only after acceptance, while a rejected receipt keeps
                // its lines for editing. `_lastConstructedReceipt` itself is not reset here.
                _currentReceiptLines.Clear();
                UpdateReceiptSummary(); UpdateDashboardStats(); RefreshSentReceiptsList();
                if (AppMessageBox.Show("هل ترغب في فتح وتجهيز إيصال جديد الآن؟", "إيصال جديد", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    BtnNewReceipt_Click(sender, e);
            }
            catch (Exception ex)
            {
                // The exception message goes through the same extractor used for rejection
                // responses.
                errorReason = EtaErrorTranslator.ExtractEtaErrorMessage(ex.Message);
                // Writing the log has its own try with an empty catch, so a failure to log cannot
                // replace the error message shown to the user.
                try
                {
                    // Failure logs use status code 500 and null-safe receipt fields. No
                    // `StoredReceipt` row is written on this path.
                    _db.TransmissionLogs.Add(new EtaTransmissionLog
                    {
                        DocumentType = "Receipt", InternalId = _lastConstructedReceipt?.Header?.ReceiptNumber ?? "", Uuid = _lastConstructedReceipt?.Header?.Uuid ?? "", SubmissionId = "",
                        Endpoint = "/api/v1/receiptsubmissions", Method = "POST", Environment = branch.EnvironmentType, StatusCode = 500, IsSuccess = false,
                        RequestPayloadJson = reqJson, ResponsePayloadJson = ex.ToString(), ErrorMessage = errorReason, Timestamp = DateTime.UtcNow
                    });
                    await _db.SaveChangesAsync();
                } catch {}

                AppMessageBox.Show("تعذر إرسال الإيصال:\n" + errorReason, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs two phases against the invoice API. The first updates local documents from the
        /// recent list; the second queries each selected or pending document by UUID.
        /// `checkedCount` and `updatedCount` accumulate across both phases.
        /// </summary>
        private async void BtnRefreshSentInvFromEta_Click(object sender, RoutedEventArgs e)
        {
            var branch = _db.Branches.FirstOrDefault();
            // Requires the branch's invoice `ClientId` and `ClientSecret`, not the POS credentials
            // used for receipts.
            if (branch == null || string.IsNullOrWhiteSpace(branch.ClientId) || string.IsNullOrWhiteSpace(branch.ClientSecret))
            {
                AppMessageBox.Show("يرجى إدخال بيانات الاعتماد في شاشة الإعدادات أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The wait cursor is cleared in the finally block on every exit from the try.
                Mouse.OverrideCursor = Cursors.Wait;
                var env = (branch.EnvironmentType == "Production") ? EtaEnvironment.Production : EtaEnvironment.Preproduction;

                var token = await _etaApi.GetInvoiceTokenAsync(branch.ClientId, branch.ClientSecret, env);
                int updatedCount = 0;
                int checkedCount = 0;

                // 1. جلب وتحديث الفواتير المرسلة حديثاً من المصلحة
                try
                {
                    // Phase one reads only the first page of 50 recent documents. The whole phase
                    // sits in a try with an empty catch, so a failure skips to phase two and keeps
                    // any counts already made.
                    var recentDocs = await _etaApi.GetRecentDocumentsAsync(token.AccessToken, branch.DocumentTypeVersion, env, 1, 50);
                    foreach (var doc in recentDocs)
                    {
                        // Local documents are matched by UUID or internal id, with one query per
                        // remote document.
                        var localDoc = _db.Documents.FirstOrDefault(d => d.Uuid == doc.Uuid || d.InternalId == doc.InternalId);
                        if (localDoc != null)
                        {
                            checkedCount++;
                            // Only a status difference counts as an update. The UUID is copied
                            // only when the local one is blank, and the error message is cleared
                            // when the new status is "Valid".
                            if (localDoc.Status != doc.Status)
                            {
                                localDoc.Status = doc.Status!;
                                if (string.IsNullOrWhiteSpace(localDoc.Uuid) && !string.IsNullOrWhiteSpace(doc.Uuid))
                                    localDoc.Uuid = doc.Uuid;
                                if (doc.Status == "Valid")
                                    localDoc.ErrorMessage = null;
                                updatedCount++;
                            }
                        }
                    }
                }
                catch { }

                // 2. التحقق من الفواتير المحددة في الواجهة، أو فواتير معلقة/مسودة محددة
                var selectedDocs = DgSentInvoices.ItemsSource as IEnumerable<StoredDocument> ?? _db.Documents.ToList();
                var selected = selectedDocs.Where(d => d.IsSelected).ToList();
                // Selected rows are checked when any exist. Otherwise up to 25 Submitted, Pending
                // or Draft documents that have a UUID are checked. A document seen in phase one
                // can be counted again here.
                var toCheck = selected.Any()
                    ? selected
                    : _db.Documents.Where(d => (d.Status == "Submitted" || d.Status == "Pending" || d.Status == "Draft") && !string.IsNullOrWhiteSpace(d.Uuid)).Take(25).ToList();

                foreach (var doc in toCheck)
                {
                    // Selected documents without a UUID are skipped and not counted as checked.
                    if (string.IsNullOrWhiteSpace(doc.Uuid)) continue;

                    checkedCount++;
                    // Documents are queried one at a time. An exception ends the loop in the outer
                    // catch before `SaveChangesAsync`, so nothing from this run is saved.
                    var (etaStatus, pubUrl, rejReason, _) = await _etaApi.GetDocumentDetailsAsync(doc.Uuid, token.AccessToken, branch.DocumentTypeVersion, env);

                    // A blank remote status leaves the local document untouched.
                    if (!string.IsNullOrWhiteSpace(etaStatus))
                    {
                        bool statusChanged = doc.Status != etaStatus;
                        if (statusChanged)
                        {
                            doc.Status = etaStatus;
                            updatedCount++;
                        }

                        // A changed public URL does not add to `updatedCount`. It is saved only
                        // when another counted change in the same run triggers the save.
                        if (!string.IsNullOrWhiteSpace(pubUrl) && doc.PublicUrl != pubUrl)
                            doc.PublicUrl = pubUrl;

                        // The reason comes from the ETA or falls back to a fixed message. If the
                        // status was already Invalid but the stored message differs, that still
                        // counts as one update.
                        if (etaStatus == "Invalid" || etaStatus == "Rejected")
                        {
                            string reason = !string.IsNullOrWhiteSpace(rejReason) ? rejReason : "تم تصنيف الفاتورة كغير صالحة من مصلحة الضرائب.";
                            if (!statusChanged && doc.ErrorMessage != reason)
                                updatedCount++;
                            doc.ErrorMessage = reason;
                        }
                        else if (etaStatus == "Valid")
                        {
                            doc.ErrorMessage = null;
                        }
                    }
                }

                // The save and the list and dashboard refresh run only when at least one counted
                // change happened. The summary below is shown either way.
                if (updatedCount > 0)
                {
                    await _db.SaveChangesAsync();
                    RefreshSentInvoicesList();
                    UpdateDashboardStats();
                }

                AppMessageBox.Show($"تم التحقق من حالات الفواتير مع مصلحة الضرائب المصرية بنجاح.\n\n" +
                                $"• عدد الفواتير التي تم فحصها: {checkedCount}\n" +
                                $"• عدد الفواتير التي تم تحديث حالاتها: {updatedCount}",
                                "استعلام وتدقيق ETA", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Errors here go through `Translate`, whereas submission errors go through
                // `ExtractEtaErrorMessage`.
                AppMessageBox.Show("حدث خطأ أثناء الاستعلام من المصلحة:\n" + EtaErrorTranslator.Translate(ex.Message), "خطأ استعلام", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Pages through sent documents in the chosen date range. Documents missing locally are
        /// inserted, and existing ones get their status or blank UUID updated. Everything is saved
        /// once after the loop.
        /// </summary>
        private async void BtnFetchSentInvoicesOvertimeFromEta_Click(object sender, RoutedEventArgs e)
        {
            var branch = _db.Branches.FirstOrDefault();
            if (branch == null || string.IsNullOrWhiteSpace(branch.ClientId) || string.IsNullOrWhiteSpace(branch.ClientSecret))
            {
                AppMessageBox.Show("يرجى إدخال بيانات الاعتماد في شاشة الإعدادات أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // The button is disabled during the run so a second click cannot start another
                // fetch; the finally block restores it and its label.
                BtnFetchSentInvoicesOvertimeFromEta.IsEnabled = false;
                BtnFetchSentInvoicesOvertimeFromEta.Content = "⏳ جارٍ جلب الفواتير الصادرة...";

                var env = (branch.EnvironmentType == "Production") ? EtaEnvironment.Production : EtaEnvironment.Preproduction;

                var token = await _etaApi.GetInvoiceTokenAsync(branch.ClientId, branch.ClientSecret, env);

                // Either date may be unset, and an unset date is passed to the search as null.
                var fromDate = DpSentInvFrom.SelectedDate;
                var toDate = DpSentInvTo.SelectedDate;
                if (toDate.HasValue)
                {
                    // Makes the end date inclusive: a selected day D becomes D at 23:59:59.
                    toDate = toDate.Value.Date.AddDays(1).AddSeconds(-1);
                }

                int newCount = 0;
                int updatedCount = 0;
                int pageNo = 1;
                int pageSize = 50;
                bool hasMore = true;
                int totalFetched = 0;

                // The page cap limits one run to 40 pages of 50, at most 2000 documents.
                while (hasMore && pageNo <= 40)
                {
                    var docs = await _etaApi.SearchDocumentsAsync(
                        token.AccessToken, 
                        branch.DocumentTypeVersion, 
                        env, 
                        null, 
                        branch.RegistrationNumber, 
                        fromDate, 
                        toDate, 
                        "Sent", 
                        pageNo, 
                        pageSize);

                    // Only an empty first page falls back to the recent-documents list. That list
                    // ignores the date range and is filtered to the branch's registration number,
                    // while documents with a blank issuer are kept.
                    if (!docs.Any())
                    {
                        if (pageNo == 1)
                        {
                            docs = await _etaApi.GetRecentDocumentsAsync(
                                token.AccessToken, 
                                branch.DocumentTypeVersion, 
                                env, 
                                pageNo: 1, 
                                pageSize: pageSize);

                            if (!string.IsNullOrWhiteSpace(branch.RegistrationNumber))
                            {
                                docs = docs.Where(r => r.IssuerId == branch.RegistrationNumber || string.IsNullOrWhiteSpace(r.IssuerId)).ToList();
                            }
                        }
                    }

                    // `totalFetched` counts documents after the issuer filter, not the raw
                    // response size.
                    totalFetched += docs.Count;

                    foreach (var rec in docs)
                    {
                        // Internal ids are compared only when the remote one is non-empty, so two
                        // blank internal ids never count as a match.
                        var localDoc = _db.Documents.FirstOrDefault(d => d.Uuid == rec.Uuid || (!string.IsNullOrEmpty(rec.InternalId) && d.InternalId == rec.InternalId));

                        if (localDoc == null)
                        {
                            // An issue date that cannot be parsed falls back to the current local
                            // time, which also becomes `CreatedAt`.
                            DateTime issueDate = DateTime.TryParse(rec.DateTimeIssued, out var dt) ? dt : DateTime.Now;

                            // Missing values get fallbacks. A blank internal id becomes "ETA-"
                            // plus the first eight UUID characters, or the whole UUID if it is
                            // shorter. Amounts of zero or less fall back to the other total, the
                            // type defaults to "I", and the status to "Valid".
                            _db.Documents.Add(new StoredDocument
                            {
                                Uuid = rec.Uuid,
                                InternalId = !string.IsNullOrWhiteSpace(rec.InternalId) ? rec.InternalId : "ETA-" + rec.Uuid.Substring(0, Math.Min(8, rec.Uuid.Length)),
                                SubmissionId = rec.SubmissionUuid ?? "",
                                DocumentType = rec.DocumentTypeName ?? rec.TypeName ?? "I",
                                DateTimeIssued = issueDate,
                                IssuerId = rec.IssuerId,
                                IssuerName = !string.IsNullOrWhiteSpace(rec.IssuerName) ? rec.IssuerName : branch.Name,
                                ReceiverId = rec.ReceiverId,
                                ReceiverName = !string.IsNullOrWhiteSpace(rec.ReceiverName) ? rec.ReceiverName : "عميل مسجل",
                                TotalSales = rec.TotalSales > 0 ? rec.TotalSales : rec.Total,
                                NetAmount = rec.NetAmount > 0 ? rec.NetAmount : rec.Total,
                                TotalAmount = rec.Total > 0 ? rec.Total : rec.TotalSales,
                                Status = rec.Status ?? "Valid",
                                CreatedAt = issueDate
                            });
                            newCount++;
                        }
                        else
                        {
                            // Existing documents change only in status, and only when the remote
                            // status is non-blank. The UUID is filled only when the local one is
                            // blank, and other fields are left as stored.
                            bool changed = false;
                            if (!string.IsNullOrWhiteSpace(rec.Status) && localDoc.Status != rec.Status)
                            {
                                localDoc.Status = rec.Status;
                                changed = true;
                            }
                            if (string.IsNullOrWhiteSpace(localDoc.Uuid) && !string.IsNullOrWhiteSpace(rec.Uuid))
                            {
                                localDoc.Uuid = rec.Uuid;
                                changed = true;
                            }
                            if (changed)
                            {
                                updatedCount++;
                            }
                        }
                    }

                    // A full page of 50 may mean more remain, so the next page is requested. A
                    // short or empty page ends the loop; for example, a fallback page of 50 still
                    // moves on to search page 2.
                    if (docs.Count < pageSize)
                    {
                        hasMore = false;
                    }
                    else
                    {
                        pageNo++;
                    }
                }

                // A failure on any page jumps to the catch block, which skips this save, so
                // nothing from the run is committed.
                if (newCount > 0 || updatedCount > 0)
                {
                    await _db.SaveChangesAsync();
                    RefreshSentInvoicesList();
                    UpdateDashboardStats();
                }

                // The `yyyy/MM/dd` format drops the time, so the end-of-day shift is not visible.
                // An unset date prints as empty text.
                string dateRangeText = (fromDate.HasValue || toDate.HasValue) 
                    ? $"خلال الفترة المحددة ({fromDate:yyyy/MM/dd} إلى {toDate:yyyy/MM/dd})"
                    : "لكافة الفترات السابقة";

                AppMessageBox.Show($"تم فحص وجلب الفواتير الصادرة من منظومة مصلحة الضرائب {dateRangeText} بنجاح:\n\n" +
                                $"• إجمالي الفواتير المسترجعة من المصلحة: {totalFetched}\n" +
                                $"• فواتير جديدة تمت إضافتها: {newCount}\n" +
                                $"• فواتير حالية تم تحديث حالاتها: {updatedCount}",
                                "اكتمال المزامنة والجلب من ETA", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("حدث خطأ أثناء جلب الفواتير الصادرة من المصلحة:\n" + EtaErrorTranslator.Translate(ex.Message), "خطأ في الجلب", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnFetchSentInvoicesOvertimeFromEta.IsEnabled = true;
                BtnFetchSentInvoicesOvertimeFromEta.Content = "📥 جلب الفواتير الصادرة من المصلحة (ETA)";
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// The button and menu item handlers differ only in the letter they pass: "C" for a credit
        /// note and "D" for a debit note.
        /// </summary>
        private void BtnCreateCreditNoteFromSentInv_Click(object sender, RoutedEventArgs e)
        {
            CreateReturnDocumentForSentInv("C");
        }

        private void BtnCreateDebitNoteFromSentInv_Click(object sender, RoutedEventArgs e)
        {
            CreateReturnDocumentForSentInv("D");
        }

        private void MenuItemCreateCreditNoteForSentInv_Click(object sender, RoutedEventArgs e)
        {
            CreateReturnDocumentForSentInv("C");
        }

        private void MenuItemCreateDebitNoteForSentInv_Click(object sender, RoutedEventArgs e)
        {
            CreateReturnDocumentForSentInv("D");
        }
    }
}
