/*
 * Submits the invoice being edited to the tax authority's API as a single-document package, then
 * records the outcome locally. The handler runs a fixed gate sequence: license, non-empty lines,
 * document build and validation, branch credentials, then optional signing with the branch token
 * PIN. After an access token is fetched, the submission response decides whether a Rejected or
 * Submitted StoredDocument is saved alongside an EtaTransmissionLog row in one SaveChangesAsync.
 * Any exception in the network or save phase is logged as a 500 entry. The submit button is
 * disabled for the whole exchange and restored in the finally block.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Eta.Core.Validation;
using Eta.Desktop.UI;
using Eta.Domain.Enums;
using Eta.Domain.Models;
using Eta.Infrastructure.Http;
using Eta.Infrastructure.Persistence;

namespace Eta.Desktop
{
    public partial class MainWindow
    {
        private async void BtnSubmitInvoice_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckAndApplyLicenseState(false))
            {
                AppMessageBox.Show("لا يمكن إرسال الفاتورة: ترخيص المنظومة موقوف أو غير مفعّل على هذا الجهاز.", "تنبيه أمني", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Checked before building the document so an empty invoice never reaches validation or
            // the API.
            if (!_currentInvoiceLines.Any())
            {
                AppMessageBox.Show("يرجى إضافة بنود للفاتورة قبل الإرسال.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Every later step reads _lastConstructedDoc, and both stored records copy it, so the
            // build has to run before validation.
            BuildCurrentDocument();
            var validation = _validator.ValidateInvoice(_lastConstructedDoc);
            if (!validation.IsValid)
            {
                AppMessageBox.Show(string.Join("\n", validation.Errors), "أخطاء في الفاتورة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Perform auto-signing if enabled and not already signed
            var branch = _db.Branches.FirstOrDefault();
            // Only the first branch row is used. The ClientId and ClientSecret checked here are
            // what make the null-forgiving operators at the token request hold.
            if (branch == null || string.IsNullOrWhiteSpace(branch.ClientId) || string.IsNullOrWhiteSpace(branch.ClientSecret))
            {
                AppMessageBox.Show("يرجى ضبط بيانات الـ Client ID والـ Client Secret في شاشة الإعدادات أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Either the per-invoice checkbox or the branch setting turns signing on. The
            // null-conditional lets this work when the checkbox is absent, which counts as
            // unchecked.
            bool isAutoSignEnabled = ChkAutoSignSingleInvoice?.IsChecked == true || branch.AutoSignInvoiceOnSend;
            if (isAutoSignEnabled)
            {
                // A document counts as signed when any signature has a non-blank value. A list of
                // only empty values is signed again.
                bool isAlreadySigned = _lastConstructedDoc.Signatures != null && _lastConstructedDoc.Signatures.Any(s => !string.IsNullOrWhiteSpace(s.Value));
                if (!isAlreadySigned)
                {
                    // Without a stored PIN the token cannot be used, so the user chooses between
                    // sending unsigned and aborting. Only an explicit Yes continues.
                    if (string.IsNullOrWhiteSpace(branch.TokenPin))
                    {
                        var res = AppMessageBox.Show("التوقيع الإلكتروني التلقائي مفعل، لكن الرقم السري للتوكن (Token PIN) غير مسجل في إعدادات الشركة.\n\nهل ترغب في محاولة إرسال الفاتورة بدون توقيع؟ (قد ترفضها مصلحة الضرائب)", "تنبيه التوقيع الإلكتروني", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        if (res != MessageBoxResult.Yes) return;
                    }
                    else
                    {
                        try
                        {
                            // The canonical text is computed before Signatures is assigned below,
                            // so the signature covers the document without its own signature. Its
                            // UTF-8 bytes are what the token signs.
                            var canonicalString = _canonicalizer.Canonicalize(_lastConstructedDoc);
                            var canonicalBytes = System.Text.Encoding.UTF8.GetBytes(canonicalString);
                            _signedInvoiceBase64 = _signer.Sign(canonicalBytes, branch.TokenPin!);

                            // Replaces any existing signature list with exactly one entry of type
                            // "I". The same Base64 value is also kept in _signedInvoiceBase64.
                            _lastConstructedDoc.Signatures = new List<Signature>
                            {
                                new Signature { SignatureType = "I", Value = _signedInvoiceBase64 }
                            };
                        }
                        catch (Exception ex)
                        {
                            // A signing failure does not end the handler by itself. The user may
                            // still send unsigned, and any answer other than Yes returns before
                            // anything is transmitted or saved.
                            var translatedError = EtaErrorTranslator.Translate(ex.Message);
                            var res = AppMessageBox.Show($"تعذر التوقيع التلقائي للفاتورة عبر فلاشة التوكن:\n{translatedError}\n\nتأكد من تركيب فلاشة التوكن وصحة رمز الـ PIN.\n\nهل ترغب مع ذلك في محاولة إرسال الفاتورة بدون توقيع؟", "خطأ في التوقيع الإلكتروني بالتوكن", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                            if (res != MessageBoxResult.Yes) return;
                        }
                    }
                }
            }

            // Declared outside the try so the catch block can log whatever request body was
            // produced. It stays empty if the failure happens before the submission call returns.
            string requestLogJson = "";

            try
            {
                // Disabling the button blocks a second submission while awaits are pending. The
                // finally block re-enables it on every exit from this try, including the early
                // return after a rejection.
                BtnSubmitInvoice.IsEnabled = false;
                BtnSubmitInvoice.Content = "⏳ جارٍ الاتصال والإرسال...";

                // Only the exact string "Production" selects production. Any other value,
                // including null or a different casing, goes to preproduction.
                var env = branch.EnvironmentType == "Production" ? EtaEnvironment.Production : EtaEnvironment.Preproduction;
                var tokenResponse = await _etaApi.GetInvoiceTokenAsync(branch.ClientId!, branch.ClientSecret!, env);

                var package = new DocumentSubmissionPackage
                {
                    Documents = new List<Document> { _lastConstructedDoc }
                };

                // The raw request and response payloads come back with the parsed response so they
                // can be stored verbatim in the transmission log.
                var (submissionResponse, requestPayload, responsePayload) = await _etaApi.SubmitDocumentsDetailedAsync(package, tokenResponse.AccessToken, branch.DocumentTypeVersion, env);
                requestLogJson = requestPayload;

                // One document is sent, so only the first entry of each list is examined.
                var rejected = submissionResponse.RejectedDocuments?.FirstOrDefault();
                var accepted = submissionResponse.AcceptedDocuments?.FirstOrDefault();

                // The case where nothing was rejected but nothing was accepted either is also
                // treated as a rejection. It is stored with an empty Uuid.
                if (rejected != null || accepted == null)
                {
                    // The message is pulled from the raw response body rather than from the parsed
                    // response object.
                    var detailedError = EtaErrorTranslator.ExtractEtaErrorMessage(responsePayload);
                    
                    // DateTime.Parse uses the current culture. A value it cannot read throws into
                    // the outer catch, where the attempt is logged as a 500 failure instead of a
                    // rejection.
                    var rejectedEntry = new StoredDocument
                    {
                        Uuid = "",
                        SubmissionId = submissionResponse.SubmissionId ?? "",
                        InternalId = _lastConstructedDoc.InternalId,
                        DocumentType = _lastConstructedDoc.DocumentType,
                        DateTimeIssued = DateTime.Parse(_lastConstructedDoc.DateTimeIssued),
                        IssuerId = _lastConstructedDoc.Issuer.Id,
                        IssuerName = _lastConstructedDoc.Issuer.Name,
                        ReceiverId = _lastConstructedDoc.Receiver.Id,
                        ReceiverName = _lastConstructedDoc.Receiver.Name,
                        TotalSales = _lastConstructedDoc.TotalSalesAmount,
                        NetAmount = _lastConstructedDoc.NetAmount,
                        TotalAmount = _lastConstructedDoc.TotalAmount,
                        Status = "Rejected",
                        ErrorMessage = detailedError,
                        RawJson = System.Text.Json.JsonSerializer.Serialize(_lastConstructedDoc)
                    };
                    // The document row and the log row added next are committed by the single save
                    // below.
                    _db.Documents.Add(rejectedEntry);

                    // Record to Logs History
                    var rejectedLogEntry = new EtaTransmissionLog
                    {
                        DocumentType = "Invoice",
                        InternalId = _lastConstructedDoc.InternalId,
                        Uuid = "",
                        SubmissionId = submissionResponse.SubmissionId ?? "",
                        Endpoint = $"/api/v{branch.DocumentTypeVersion}/documentsubmissions",
                        Method = "POST",
                        Environment = branch.EnvironmentType,
                        StatusCode = 202,
                        IsSuccess = false,
                        RequestPayloadJson = requestPayload,
                        ResponsePayloadJson = responsePayload,
                        ErrorMessage = detailedError,
                        Timestamp = DateTime.UtcNow
                    };
                    // The API call itself completed, so this is logged with status 202 and
                    // IsSuccess false. That separates a document rejection from the 500 entries
                    // written when the call throws.
                    _db.TransmissionLogs.Add(rejectedLogEntry);
                    await _db.SaveChangesAsync();

                    // Lists and stats are refreshed only after the save, so they include the new
                    // Rejected row. The invoice lines are left in place for correction.
                    RefreshSentInvoicesList();
                    UpdateDashboardStats();

                    AppMessageBox.Show($"تم رفض الفاتورة من قبل منظومة مصلحة الضرائب المصرية:\n\n{detailedError}\n\nتم حفظ الفاتورة بحالة (Rejected) وتسجيل تفاصيل الرفض في سجل الإرسال (Logs).", "رفض من مصلحة الضرائب", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // accepted is non-null on this path, so the fallback only covers a missing Uuid on
                // the accepted entry.
                var finalUuid = accepted?.Uuid ?? "";

                var stored = new StoredDocument
                {
                    Uuid = finalUuid,
                    SubmissionId = submissionResponse.SubmissionId ?? "",
                    InternalId = _lastConstructedDoc.InternalId,
                    DocumentType = _lastConstructedDoc.DocumentType,
                    DateTimeIssued = DateTime.Parse(_lastConstructedDoc.DateTimeIssued),
                    IssuerId = _lastConstructedDoc.Issuer.Id,
                    IssuerName = _lastConstructedDoc.Issuer.Name,
                    ReceiverId = _lastConstructedDoc.Receiver.Id,
                    ReceiverName = _lastConstructedDoc.Receiver.Name,
                    TotalSales = _lastConstructedDoc.TotalSalesAmount,
                    NetAmount = _lastConstructedDoc.NetAmount,
                    TotalAmount = _lastConstructedDoc.TotalAmount,
                    Status = "Submitted",
                    ErrorMessage = null,
                    RawJson = System.Text.Json.JsonSerializer.Serialize(_lastConstructedDoc)
                };
                _db.Documents.Add(stored);

                // Record to Logs History
                var submittedLogEntry = new EtaTransmissionLog
                {
                    DocumentType = "Invoice",
                    InternalId = _lastConstructedDoc.InternalId,
                    Uuid = finalUuid,
                    SubmissionId = submissionResponse.SubmissionId ?? "",
                    Endpoint = $"/api/v{branch.DocumentTypeVersion}/documentsubmissions",
                    Method = "POST",
                    Environment = branch.EnvironmentType,
                    StatusCode = 202,
                    IsSuccess = true,
                    RequestPayloadJson = requestPayload,
                    ResponsePayloadJson = responsePayload,
                    Timestamp = DateTime.UtcNow
                };
                _db.TransmissionLogs.Add(submittedLogEntry);
                await _db.SaveChangesAsync();

                // Printing is offered only after both rows are saved. A print failure is caught
                // locally, so the form reset below still runs.
                if (AppMessageBox.Show($"تم إرسال الفاتورة بنجاح إلى مصلحة الضرائب المصرية!\nمعرّف المستند (UUID):\n{finalUuid}\n\nهل ترغب في طباعة الفاتورة الضريبية الآن؟", "نجاح الإرسال", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    try
                    {
                        _printService.PrintInvoice(_lastConstructedDoc, branch, finalUuid);
                    }
                    catch (Exception printEx)
                    {
                        AppMessageBox.Show("خطأ أثناء إعداد الطباعة:\n" + EtaErrorTranslator.Translate(printEx.Message), "خطأ طباعة", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }

                // The lines are cleared before RecalculateInvoiceTotals so the totals show zero
                // for the next invoice.
                _currentInvoiceLines.Clear();
                // New internal ids take a 14-digit local-time stamp in yyyyMMddHHmmss form, with
                // INV- and REC- prefixes.
                TxtInvoiceInternalId.Text = $"INV-{DateTime.Now:yyyyMMddHHmmss}";
                TxtReceiptInternalId.Text = $"REC-{DateTime.Now:yyyyMMddHHmmss}";
                RecalculateInvoiceTotals();
                RefreshSentInvoicesList();
                UpdateDashboardStats();
            }
            catch (Exception ex)
            {
                // Failures from the token request, the submission, date parsing or the saves all
                // arrive here. If the save at 194 threw, the Submitted document is still tracked
                // as Added, and the next save will try it again along with this log row.
                var translatedError = EtaErrorTranslator.ExtractEtaErrorMessage(ex.Message);
                try
                {
                    // branch is known non-null here because the handler returned earlier when it
                    // was missing.
                    _db.TransmissionLogs.Add(new EtaTransmissionLog
                    {
                        DocumentType = "Invoice",
                        InternalId = _lastConstructedDoc?.InternalId ?? "",
                        Uuid = "",
                        SubmissionId = "",
                        Endpoint = $"/api/v{branch.DocumentTypeVersion}/documentsubmissions",
                        Method = "POST",
                        Environment = branch.EnvironmentType,
                        StatusCode = 500,
                        IsSuccess = false,
                        RequestPayloadJson = requestLogJson,
                        ResponsePayloadJson = ex.ToString(),
                        ErrorMessage = translatedError,
                        Timestamp = DateTime.UtcNow
                    });
                    await _db.SaveChangesAsync();
                }
                catch
                {
                    /* Ignore logging errors, but stop tracking the unsaved entries so later saves do not retry them */
                    foreach (var entry in _db.ChangeTracker.Entries().Where(en => en.State == EntityState.Added).ToList()) entry.State = EntityState.Detached;
                }

                // The user sees the translated message even when writing the log entry failed.
                AppMessageBox.Show($"تعذر إرسال الفاتورة:\n{translatedError}", "خطأ في الإرسال", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Restores the button text and state on every exit from the try, whether it
                // succeeded, was rejected or threw.
                BtnSubmitInvoice.IsEnabled = true;
                BtnSubmitInvoice.Content = "🚀 إرسال لمصلحة الضرائب";
            }
        }
    }
}
