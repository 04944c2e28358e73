/*
 * Submits the selected bulk-invoice grid rows through _etaApi one at a time, after checks on the
 * license, the branch credentials, the signing PIN and a user confirmation. One access token is
 * fetched first. Each invoice then gets its empty branch and building fields filled, is signed
 * over its canonical form when signing is on, and is sent as a one-document package. Every
 * outcome, exceptions included, updates the row and adds a StoredDocument plus an
 * EtaTransmissionLog to _db. Changes are saved after each invoice, so results already processed
 * stay stored if a later step aborts the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Eta.Core.Canonicalization;
using Eta.Desktop.UI;
using Eta.Core.Validation;
using Eta.Infrastructure.Integrations;
using Eta.Domain.Enums;
using Eta.Domain.Models;
using Eta.Infrastructure.Http;
using Eta.Infrastructure.Persistence;
using Eta.Infrastructure.Excel;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace Eta.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Async void click handler. Every exception after the confirmations is caught here, either
        /// per invoice or by the outer catch, so none escapes to the dispatcher.
        /// </summary>
        private async void OnSubmitBulkInvoicesClick(object sender, RoutedEventArgs e)
        {
            if (!CheckAndApplyLicenseState(false))
            {
                AppMessageBox.Show("لا يمكن الإرسال: ترخيص المنظومة موقوف أو غير مفعّل على هذا الجهاز.", "تنبيه أمني", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Rows already marked "Accepted" are excluded, but rows marked "Rejected" are still
            // eligible, so a failed invoice can be re-sent by selecting it again.
            var selectedInvoices = _bulkInvoices.Where(x => x.IsSelected && x.IsValid && x.EtaStatus != "Accepted").ToList();
            if (!selectedInvoices.Any())
            {
                AppMessageBox.Show("يرجى تحديد فاتورة صالحة واحدة على الأقل للإرسال إلى مصلحة الضرائب.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The first branch row supplies the credentials, environment, PIN and document version
            // for the whole batch.
            var activeBranch = _db.Branches.FirstOrDefault();
            if (activeBranch == null || string.IsNullOrWhiteSpace(activeBranch.ClientId) || string.IsNullOrWhiteSpace(activeBranch.ClientSecret))
            {
                AppMessageBox.Show("يرجى ضبط بيانات الـ Client ID والـ Client Secret في شاشة الإعدادات أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Signing is on if either the screen checkbox or the branch setting asks for it. A
            // null checkbox counts as unchecked.
            bool autoSign = ChkAutoSignBulkInvoices?.IsChecked == true || activeBranch.AutoSignInvoiceOnSend;
            // If the user answers Yes here, the run continues unsigned, because the signing step
            // below checks the PIN again and skips itself when it is empty.
            if (autoSign && string.IsNullOrWhiteSpace(activeBranch.TokenPin))
            {
                if (AppMessageBox.Show("التوقيع الإلكتروني التلقائي مفعل، لكن الرقم السري للتوكن (Token PIN) غير مسجل في إعدادات الشركة.\n\nهل ترغب في محاولة إرسال الفواتير بدون توقيع؟ (قد ترفضها مصلحة الضرائب)", "تنبيه التوقيع الإلكتروني", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }

            if (AppMessageBox.Show($"سيتم الآن إرسال عدد ({selectedInvoices.Count}) فاتورة صالحة إلى منظومة مصلحة الضرائب المصرية ({activeBranch.EnvironmentType}).\n\nهل أنت متأكد من المتابعة؟", 
                "تأكيد الإرسال لمصلحة الضرائب", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Upload and send stay disabled until the finally block, so no second batch or new
            // Excel import can start while this loop awaits.
            BtnSubmitBulkToEta.IsEnabled = false;
            BtnBulkUploadExcel.IsEnabled = false;
            PnlBulkProgress.Visibility = Visibility.Visible;
            ProgBulkSend.Value = 0;

            int successCount = 0;
            int rejectedCount = 0;

            try
            {
                // Only the exact, case-sensitive string "Production" selects production. Any other
                // value, including null, uses preproduction.
                var etaEnv = activeBranch.EnvironmentType == "Production" ? EtaEnvironment.Production : EtaEnvironment.Preproduction;

                TxtBulkProgressLabel.Text = "جارٍ المصادقة مع مصلحة الضرائب...";
                // The token is fetched once and reused for every invoice. If this call throws, the
                // outer catch reports a connection error and no invoice is sent.
                var tokenResponse = await _etaApi.GetInvoiceTokenAsync(activeBranch.ClientId, activeBranch.ClientSecret, etaEnv);

                for (int idx = 0; idx < selectedInvoices.Count; idx++)
                {
                    var rowItem = selectedInvoices[idx];
                    var invoice = rowItem.Document;

                    TxtBulkProgressLabel.Text = $"جارٍ معالجة وإرسال الفاتورة ({idx + 1} من {selectedInvoices.Count}): {invoice.InternalId}...";
                    // Progress counts the invoice being processed, not the ones finished. With 3
                    // invoices it shows 33, 67 and 100. With 8, the first value 12.5 rounds to 12,
                    // because Math.Round defaults to round-half-to-even.
                    int progress = (int)Math.Round((idx + 1.0) / selectedInvoices.Count * 100);
                    TxtBulkProgressPercent.Text = $"{progress}%";
                    ProgBulkSend.Value = progress;

                    rowItem.StatusText = "⏳ جارٍ الإرسال...";
                    rowItem.StatusColor = "#2563EB";

                    // A failure for one invoice is handled by the inner catch, so the loop goes on
                    // with the next invoice.
                    try
                    {
                        // 🏢 ضبط بيانات الفرع تلقائياً قبل ختم التوقيع والإرسال
                        if (invoice.Issuer?.Address != null)
                        {
                            if (string.IsNullOrWhiteSpace(invoice.Issuer.Address.BranchId))
                            {
                                // These defaults are written into the invoice itself before
                                // canonicalization. The signature therefore covers the filled
                                // values, and the serialized RawJson keeps them too.
                                invoice.Issuer.Address.BranchId = !string.IsNullOrWhiteSpace(activeBranch.BranchId) ? activeBranch.BranchId : "0";
                            }
                            if (string.IsNullOrWhiteSpace(invoice.Issuer.Address.BuildingNumber))
                            {
                                invoice.Issuer.Address.BuildingNumber = "0";
                            }
                        }
                        if (invoice.Receiver?.Address != null)
                        {
                            if (string.IsNullOrWhiteSpace(invoice.Receiver.Address.BuildingNumber))
                            {
                                invoice.Receiver.Address.BuildingNumber = "0";
                            }
                        }

                        // 🔏 التوقيع الإلكتروني التلقائي قبل الإرسال (إن كان مفعلاً)
                        if (autoSign && !string.IsNullOrWhiteSpace(activeBranch.TokenPin))
                        {
                            // Signing is done over the UTF-8 bytes of the canonical string. Any
                            // change to the invoice after this point would make it differ from
                            // what was signed.
                            string canonicalStr = _canonicalizer.Canonicalize(invoice);
                            byte[] canonicalBytes = System.Text.Encoding.UTF8.GetBytes(canonicalStr);
                            string signatureValue = _signer.Sign(canonicalBytes, activeBranch.TokenPin);
                            // A new list replaces any earlier signatures, so re-sending a rejected
                            // invoice does not pile up signatures. Without signing, the existing
                            // Signatures value is left untouched.
                            invoice.Signatures = new List<Signature>
                            {
                                new Signature
                                {
                                    SignatureType = "I",
                                    Value = signatureValue
                                }
                            };
                        }

                        // Each package holds exactly one document. That is why the first accepted
                        // or rejected record is taken to stand for this invoice.
                        var package = new DocumentSubmissionPackage
                        {
                            Documents = new List<Document> { invoice }
                        };

                        // requestJson and responseJson are the raw exchanged payloads. They are
                        // kept for the transmission log and for error extraction.
                        var (submissionResponse, requestJson, responseJson) = await _etaApi.SubmitDocumentsDetailedAsync(package, tokenResponse.AccessToken, activeBranch.DocumentTypeVersion ?? "1.0", etaEnv);
                        var acceptedRecord = submissionResponse.AcceptedDocuments?.FirstOrDefault();
                        var rejectedRecord = submissionResponse.RejectedDocuments?.FirstOrDefault();

                        // A response with a rejected record, or with no accepted record at all, is
                        // treated as rejected. If both record lists hold an entry, the rejection
                        // wins.
                        if (rejectedRecord != null || acceptedRecord == null)
                        {
                            // The error detail is taken from the raw response JSON, not from the
                            // deserialized record. The same text is used for the grid row, the
                            // stored document and the log.
                            string errorDetail = EtaErrorTranslator.ExtractEtaErrorMessage(responseJson);
                            rowItem.EtaStatus = "Rejected";
                            rowItem.EtaSubmissionId = submissionResponse.SubmissionId ?? "";
                            rowItem.StatusText = "❌ مرفوضة (Rejected)";
                            rowItem.StatusColor = "#DC2626";
                            rowItem.ErrorMessages = errorDetail;
                            rowItem.EtaRejectionReason = errorDetail;

                            rejectedCount++;

                            // Rejected documents are stored with an empty Uuid and the submission
                            // id, if any. If DateTimeIssued does not parse, the current UTC time
                            // is stored instead.
                            var storedDoc = new StoredDocument
                            {
                                Uuid = "",
                                SubmissionId = submissionResponse.SubmissionId ?? "",
                                InternalId = invoice.InternalId,
                                DocumentType = invoice.DocumentType,
                                DateTimeIssued = DateTime.TryParse(invoice.DateTimeIssued, out var dIssuedRej) ? dIssuedRej : DateTime.UtcNow,
                                IssuerId = invoice.Issuer.Id,
                                IssuerName = invoice.Issuer.Name,
                                ReceiverId = invoice.Receiver.Id,
                                ReceiverName = invoice.Receiver.Name,
                                TotalSales = invoice.TotalSalesAmount,
                                NetAmount = invoice.NetAmount,
                                TotalAmount = invoice.TotalAmount,
                                Status = "Rejected",
                                ErrorMessage = errorDetail,
                                RawJson = JsonSerializer.Serialize(invoice)
                            };
                            _db.Documents.Add(storedDoc);

                            // The log records 202 and IsSuccess false. The Endpoint path is built
                            // from DocumentTypeVersion as stored, without the "1.0" fallback used
                            // for the submit call.
                            var logEntry = new EtaTransmissionLog
                            {
                                DocumentType = "Invoice",
                                InternalId = invoice.InternalId,
                                Uuid = "",
                                SubmissionId = submissionResponse.SubmissionId ?? "",
                                Endpoint = $"/api/v{activeBranch.DocumentTypeVersion}/documentsubmissions",
                                Method = "POST",
                                Environment = activeBranch.EnvironmentType,
                                StatusCode = 202,
                                IsSuccess = false,
                                RequestPayloadJson = requestJson,
                                ResponsePayloadJson = responseJson,
                                ErrorMessage = errorDetail,
                                Timestamp = DateTime.UtcNow
                            };
                            _db.TransmissionLogs.Add(logEntry);
                        }
                        else if (acceptedRecord != null)
                        {
                            // The Uuid from the accepted record is the identifier the grid shows
                            // for later lookups.
                            rowItem.EtaStatus = "Accepted";
                            rowItem.EtaUuid = acceptedRecord.Uuid ?? "";
                            rowItem.EtaSubmissionId = submissionResponse.SubmissionId ?? "";
                            rowItem.StatusText = "✅ مقبولة (Accepted)";
                            rowItem.StatusColor = "#16A34A";
                            rowItem.ErrorMessages = $"تم الإرسال بنجاح - Submission ID: {submissionResponse.SubmissionId}";
                            // Deselecting an accepted row keeps it out of any later send, together
                            // with the "Accepted" filter on selection.
                            rowItem.IsSelected = false;

                            successCount++;

                            // Accepted invoices are stored with Status "Submitted", not
                            // "Accepted", while the grid row says "Accepted".
                            var storedDoc = new StoredDocument
                            {
                                Uuid = acceptedRecord.Uuid ?? "",
                                SubmissionId = submissionResponse.SubmissionId ?? "",
                                InternalId = invoice.InternalId,
                                DocumentType = invoice.DocumentType,
                                DateTimeIssued = DateTime.TryParse(invoice.DateTimeIssued, out var dIssued) ? dIssued : DateTime.UtcNow,
                                IssuerId = invoice.Issuer.Id,
                                IssuerName = invoice.Issuer.Name,
                                ReceiverId = invoice.Receiver.Id,
                                ReceiverName = invoice.Receiver.Name,
                                TotalSales = invoice.TotalSalesAmount,
                                NetAmount = invoice.NetAmount,
                                TotalAmount = invoice.TotalAmount,
                                Status = "Submitted",
                                RawJson = JsonSerializer.Serialize(invoice)
                            };

                            _db.Documents.Add(storedDoc);

                            var logEntry = new EtaTransmissionLog
                            {
                                DocumentType = "Invoice",
                                InternalId = invoice.InternalId,
                                Uuid = acceptedRecord.Uuid ?? "",
                                SubmissionId = submissionResponse.SubmissionId ?? "",
                                Endpoint = $"/api/v{activeBranch.DocumentTypeVersion}/documentsubmissions",
                                Method = "POST",
                                Environment = activeBranch.EnvironmentType,
                                StatusCode = 202,
                                IsSuccess = true,
                                RequestPayloadJson = requestJson,
                                ResponsePayloadJson = responseJson,
                                Timestamp = DateTime.UtcNow
                            };
                            _db.TransmissionLogs.Add(logEntry);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The translated message goes to the user and the stored record. The
                        // untranslated ex.Message is kept in the log's response payload.
                        string cleanMsg = EtaErrorTranslator.Translate(ex.Message);
                        rowItem.EtaStatus = "Rejected";
                        // EtaSubmissionId and EtaUuid are not set here, so the row keeps whatever
                        // values it had from before.
                        rowItem.StatusText = "❌ تعذر الإرسال";
                        rowItem.StatusColor = "#DC2626";
                        rowItem.ErrorMessages = cleanMsg;

                        rejectedCount++;

                        var failedStoredDoc = new StoredDocument
                        {
                            Uuid = "",
                            SubmissionId = "",
                            InternalId = invoice.InternalId,
                            DocumentType = invoice.DocumentType,
                            DateTimeIssued = DateTime.TryParse(invoice.DateTimeIssued, out var dIssuedFail) ? dIssuedFail : DateTime.UtcNow,
                            IssuerId = invoice.Issuer?.Id ?? "",
                            IssuerName = invoice.Issuer?.Name ?? "",
                            ReceiverId = invoice.Receiver?.Id ?? "",
                            ReceiverName = invoice.Receiver?.Name ?? "",
                            TotalSales = invoice.TotalSalesAmount,
                            NetAmount = invoice.NetAmount,
                            TotalAmount = invoice.TotalAmount,
                            Status = "Rejected",
                            ErrorMessage = cleanMsg,
                            RawJson = JsonSerializer.Serialize(invoice)
                        };
                        _db.Documents.Add(failedStoredDoc);

                        var failedLogEntry = new EtaTransmissionLog
                        {
                            DocumentType = "Invoice",
                            InternalId = invoice.InternalId,
                            Uuid = "",
                            SubmissionId = "",
                            Endpoint = $"/api/v{activeBranch.DocumentTypeVersion}/documentsubmissions",
                            Method = "POST",
                            Environment = activeBranch.EnvironmentType,
                            StatusCode = 400,
                            IsSuccess = false,
                            RequestPayloadJson = JsonSerializer.Serialize(invoice),
                            ResponsePayloadJson = ex.Message,
                            ErrorMessage = cleanMsg,
                            Timestamp = DateTime.UtcNow
                        };
                        _db.TransmissionLogs.Add(failedLogEntry);
                    }

                    // Saving after every invoice means that an exception from SaveChangesAsync or
                    // UpdateBulkStats goes to the outer catch and stops the remaining invoices.
                    // Invoices saved earlier keep their stored records.
                    await _db.SaveChangesAsync();
                    UpdateBulkStats();
                }

                // The sent list, dashboard and bulk grid are refreshed only after the whole loop
                // finishes successfully. An early abort through the outer catch skips them.
                RefreshSentInvoicesList();
                UpdateDashboardStats();
                RefreshBulkInvoicesGrid();
                UpdateBulkStats();

                // The counts cover only invoices processed in this run. rejectedCount includes
                // both rejections returned in the response and exceptions raised while sending.
                AppMessageBox.Show(
                    $"اكتملت عملية الإرسال المجمع إلى مصلحة الضرائب:\n\n" +
                    $"✅ فواتير مقبولة بنجاح: {successCount}\n" +
                    $"❌ فواتير مرفوضة أو تعذر إرسالها: {rejectedCount}\n\n" +
                    $"يمكنك مراجعة حالة كل فاتورة ورقمها (UUID) في الجدول أدناه أو تصدير التقرير إلى Excel.",
                    "نتائج الإرسال لمصلحة الضرائب",
                    MessageBoxButton.OK,
                    rejectedCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // This catch handles token failures and any exception escaping the loop, such as a
                // failed save. The user sees only the translated message, without partial counts.
                AppMessageBox.Show($"تعذر الاتصال بمصلحة الضرائب:\n{EtaErrorTranslator.Translate(ex.Message)}", "خطأ في الاتصال", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The progress bar value is not reset here. It is set back to 0 when the next run
                // starts.
                BtnSubmitBulkToEta.IsEnabled = true;
                BtnBulkUploadExcel.IsEnabled = true;
                PnlBulkProgress.Visibility = Visibility.Collapsed;
            }
        }
    }
}
