/*
 * Signs and submits the invoices checked in the sent-invoices grid to the tax authority's API in
 * batches, then records the outcome on each stored record and in a transmission log. The click
 * handler runs a fixed sequence of steps. It checks the license, the branch credentials and the
 * selection, and drops invoices already marked "Valid". It then fetches one access token and
 * processes chunks of 50. For each chunk it rebuilds or deserializes every document, optionally
 * signs it, submits the package, maps each result back to its record by InternalId, and saves. The
 * button and cursor are locked for the whole run and restored in the finally block.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Eta.Domain.Models;
using Eta.Domain.Enums;
using Eta.Infrastructure.Persistence;
using Eta.Infrastructure.Security;
using Eta.Infrastructure.Http;
using Eta.Core.Canonicalization;
using Eta.Core.Validation;
using Eta.Desktop.UI;
using Microsoft.EntityFrameworkCore;
using System.Text;

#nullable disable

namespace Eta.Desktop;
public partial class MainWindow
{
    private async void BtnSendSelectedInvoices_Click(object sender, RoutedEventArgs e)
    {
        
        // Sending is refused outright when the license check returns false; nothing is read from
        // the database before this point.
        if (!CheckAndApplyLicenseState(false))
        {
            AppMessageBox.Show("لا يمكن الإرسال: ترخيص المنظومة موقوف أو غير مفعّل على هذا الجهاز.", "تنبيه أمني", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Credentials and all environment, version and signing settings come from the first branch
        // row only; a missing row or blank client id or secret stops the send.
        var branch = _db.Branches.FirstOrDefault();
        if (branch == null || string.IsNullOrWhiteSpace(branch.ClientId) || string.IsNullOrWhiteSpace(branch.ClientSecret))
        {
            // Only a super admin is redirected to the settings tab through Nav_Click; other users
            // just get the warning.
            if (IsCurrentSuperAdmin())
            {
                AppMessageBox.Show("يرجى إدخال بيانات الاعتماد (Client ID & Secret) في تبويب إعدادات الربط أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                Nav_Click(NavSettings, new RoutedEventArgs());
            }
            else
            {
                AppMessageBox.Show("لم يتم ضبط بيانات الاعتماد والربط بالضرائب (Client ID & Secret) بعد. يرجى مراجعة مدير النظام الأعلى (Super Admin) لضبط الإعدادات.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return;
        }

        // 1. Gather all selected invoices
        var allInvoices = (DgSentInvoices.ItemsSource as IEnumerable<StoredDocument> ?? _db.Documents.ToList()).Where(d => d.IsSelected).ToList();

        if (!allInvoices.Any())
        {
            // With no checkboxes ticked, the highlighted row can still be sent after confirmation;
            // setting IsSelected makes it behave like a checked row, including being unchecked
            // later on acceptance.
            var highlighted = DgSentInvoices.SelectedItem as StoredDocument;
            if (highlighted != null)
            {
                if (AppMessageBox.Show($"لم تقم بتحديد مربعات الاختيار [✓].\nهل ترغب في إرسال الفاتورة المحددة حالياً ({highlighted.InternalId}) لمصلحة الضرائب؟", "تأكيد الإرسال", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    highlighted.IsSelected = true;
                    allInvoices.Add(highlighted);
                }
                else
                {
                    return;
                }
            }
            else
            {
                AppMessageBox.Show("يرجى تحديد فاتورة واحدة أو أكثر بالضغط على مربع الاختيار [✓] في الجدول لبدء الإرسال.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // Records whose Status is exactly "Valid" are split off and never resubmitted; every other
        // status, including Rejected and Failed, is eligible again.
        var validInvoices = allInvoices.Where(d => d.Status == "Valid").ToList();
        var eligibleInvoices = allInvoices.Where(d => d.Status != "Valid").ToList();

        if (!eligibleInvoices.Any())
        {
            AppMessageBox.Show("جميع الفواتير المحددة معتمدة مسبقاً لدى مصلحة الضرائب المصرية (حالتها Valid).\nلا يمكن إعادة إرسال فواتير معتمدة منعاً لأخطاء الازدواج.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string confirmMsg = $"أنت على وشك إرسال {eligibleInvoices.Count} فاتورة إلى مصلحة الضرائب المصرية.";
        if (validInvoices.Any())
        {
            confirmMsg += $"\n(تم استبعاد {validInvoices.Count} فاتورة معتمدة مسبقاً لتفادي تكرار التسجيل).";
        }
        confirmMsg += "\n\nهل ترغب في المتابعة وبدء الإرسال والتوقيع الإلكتروني الآن؟";

        if (AppMessageBox.Show(confirmMsg, "تأكيد إرسال الفواتير المحددة", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // UI is locked before the try so that the finally block restores it on every exit,
        // including the early returns inside the try.
        BtnSendSelectedInvoices.IsEnabled = false;
        BtnSendSelectedInvoices.Content = "⏳ جارٍ توقيع وإرسال الفواتير...";
        Mouse.OverrideCursor = Cursors.Wait;

        int acceptedCount = 0;
        int rejectedCount = 0;
        var errors = new List<string>();

        try
        {
            // Any EnvironmentType other than the exact string "Production" falls back to
            // preproduction.
            var env = branch.EnvironmentType == "Production" ? EtaEnvironment.Production : EtaEnvironment.Preproduction;
            // A single token is requested once and reused for every chunk; a failure here lands in
            // the outer catch before anything is sent.
            var tokenResp = await _etaApi.GetInvoiceTokenAsync(branch.ClientId, branch.ClientSecret, env);

            // Signing is on when either the checkbox or the branch setting asks for it; without a
            // stored PIN the user can cancel, or continue with signing turned off for the whole
            // run.
            bool shouldSign = ChkAutoSignInvoices?.IsChecked == true || branch.AutoSignInvoiceOnSend;
            if (shouldSign && string.IsNullOrWhiteSpace(branch.TokenPin))
            {
                if (AppMessageBox.Show("التوقيع التلقائي بالتوكن مفعل، لكن الرقم السري للتوكن (Token PIN) غير مسجل في شاشة الإعدادات.\n\nهل ترغب في متابعة إرسال الفواتير بدون توقيع؟ (مصلحة الضرائب قد ترفض الفواتير غير الموقعة)", "تنبيه التوقيع التلقائي", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }
                shouldSign = false;
            }

            // Chunk(50) splits the list into batches submitted one package at a time, so 120
            // invoices go out as packages of 50, 50 and 20, each saved before the next.
            var chunks = eligibleInvoices.Chunk(50);
            foreach (var chunk in chunks)
            {
                var validDocsInIteration = new List<Document>();
                var recordsInIteration = new List<StoredDocument>();
                // Reset for each chunk and set only after a submission call returns, for use in
                // the failure log entry.
                string? lastPayload = "";

                foreach (var record in chunk)
                {
                    Document? doc = null;
                    if (!string.IsNullOrWhiteSpace(record.RawJson))
                    {
                        // Stored JSON is preferred; a parse failure marks the record Failed and
                        // counts it as rejected, and the record is left out of the package.
                        try { doc = JsonSerializer.Deserialize<Document>(record.RawJson); }
                        catch (Exception jsonEx)
                        {
                            record.Status = "Failed";
                            record.ErrorMessage = EtaErrorTranslator.Translate(jsonEx.Message);
                            rejectedCount++;
                            if (!errors.Contains(record.ErrorMessage)) errors.Add(record.ErrorMessage);
                            continue;
                        }
                    }

                    // Reached when RawJson is blank or deserializes to null; a one-line document
                    // is then built from the record's summary fields and the branch settings.
                    if (doc == null)
                    {
                        doc = new Document
                        {
                            InternalId = record.InternalId,
                            DocumentType = record.DocumentType,
                            DocumentTypeVersion = branch.DocumentTypeVersion,
                            DateTimeIssued = record.DateTimeIssued.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"),
                            TaxpayerActivityCode = branch.ActivityCode,
                            Issuer = new Issuer { Id = branch.RegistrationNumber, Name = branch.Name, Type = "B" },
                            Receiver = new Receiver { Id = record.ReceiverId, Name = record.ReceiverName, Type = "B" },
                            TotalSalesAmount = record.TotalSales,
                            NetAmount = record.NetAmount,
                            TotalAmount = record.TotalAmount,
                            InvoiceLines = new List<InvoiceLine>
                            {
                                new InvoiceLine
                                {
                                    ItemCode = "EG-113355779-1001",
                                    Description = "بند فاتورة مبيعات",
                                    Quantity = 1,
                                    UnitValue = new UnitValue { AmountEgp = record.NetAmount, CurrencySold = "EGP" },
                                    SalesTotal = record.NetAmount,
                                    NetTotal = record.NetAmount,
                                    Total = record.TotalAmount,
                                    TaxableItems = new List<TaxableItem> { new TaxableItem { TaxType = "T1", Rate = 14, Amount = Math.Round(record.NetAmount * 0.14, 2) } }
                                }
                            }
                        };
                        // The built document is passed to _taxCalc before any signing, so whatever
                        // it changes is part of the canonical form that gets signed.
                        _taxCalc.CalculateDocumentTotals(doc);
                    }

                    if (shouldSign)
                    {
                        // Documents that already carry at least one non-blank signature value are
                        // sent as they are and never re-signed.
                        if (doc.Signatures == null || !doc.Signatures.Any(s => !string.IsNullOrWhiteSpace(s.Value)))
                        {
                            try
                            {
                                var canonical = _canonicalizer.Canonicalize(doc);
                                // The canonical string is signed as UTF-8 bytes with the branch
                                // PIN, and the result replaces any existing signature list with a
                                // single entry of type "I".
                                var sigBytes = _signer.Sign(Encoding.UTF8.GetBytes(canonical), branch.TokenPin);
                                doc.Signatures = new List<Signature>
                                {
                                    new Signature { SignatureType = "I", Value = sigBytes }
                                };
                                // The signed document is written back to RawJson so a later send
                                // reuses it instead of signing again.
                                record.RawJson = JsonSerializer.Serialize(doc);
                            }
                            catch (Exception sigEx)
                            {
                                var signError = EtaErrorTranslator.Translate(sigEx.Message);
                                // Answering Yes returns immediately, which skips SaveChangesAsync
                                // for the current chunk while earlier chunks stay saved.
                                if (AppMessageBox.Show($"تعذر التوقيع الإلكتروني للفاتورة ({record.InternalId}) بواسطة التوكن:\n{signError}\n\nتأكد من إدخال فلاشة التوكن (USB Token) وصحة الـ PIN.\n\nهل ترغب في إيقاف الإرسال لمعالجة المشكلة؟ (نعم = إيقاف، لا = الاستمرار وإرسال باقي الفواتير بدون توقيع)", "تنبيه التوقيع الإلكتروني", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
                                {
                                    return;
                                }
                                // Turning signing off here applies to every remaining record in
                                // this and later chunks; the record that failed to sign still
                                // falls through and is sent unsigned.
                                shouldSign = false;
                            }
                        }
                    }

                    validDocsInIteration.Add(doc);
                    recordsInIteration.Add(record);
                }

                if (validDocsInIteration.Any())
                {
                    try
                    {
                        var package = new DocumentSubmissionPackage { Documents = validDocsInIteration };

                        // Besides the parsed result, the raw request and response JSON are
                        // returned so they can be stored in the transmission log.
                        var (res, requestJson, responseJson) = await _etaApi.SubmitDocumentsDetailedAsync(package, tokenResp.AccessToken, branch.DocumentTypeVersion, env);
                        lastPayload = requestJson;

                        for (int i = 0; i < recordsInIteration.Count; i++)
                        {
                            var rec = recordsInIteration[i];
                            // Results are matched to records by InternalId; if several entries
                            // share an id, FirstOrDefault takes the first one.
                            var accepted = res.AcceptedDocuments?.FirstOrDefault(a => a.InternalId == rec.InternalId);
                            var rejected = res.RejectedDocuments?.FirstOrDefault(r => r.InternalId == rec.InternalId);

                            if (accepted != null)
                            {
                                rec.Uuid = accepted.Uuid;
                                rec.SubmissionId = res.SubmissionId ?? "";
                                rec.Status = "Submitted";
                                rec.ErrorMessage = null;
                                rec.IsSelected = false;
                                acceptedCount++;
                            }
                            else if (rejected != null)
                            {
                                // The single rejected entry is wrapped in a rejectedDocuments
                                // array and serialized, so the extractor reads only this
                                // document's reason rather than the whole response.
                                var translatedReason = EtaErrorTranslator.ExtractEtaErrorMessage(JsonSerializer.Serialize(new { rejectedDocuments = new[] { rejected } }));
                                rec.Status = "Rejected";
                                rec.ErrorMessage = translatedReason;
                                rec.IsSelected = false;
                                rejectedCount++;
                                if (!errors.Contains(translatedReason)) errors.Add(translatedReason);
                            }
                            else
                            {
                                // Positional fallback: when neither list names this InternalId,
                                // the accepted entry at the same index counts as this record's
                                // only if that entry has an empty InternalId. For example, record
                                // 2 of 3 then takes the Uuid at AcceptedDocuments[2].
                                if (res.AcceptedDocuments != null && res.AcceptedDocuments.Count > i && string.IsNullOrEmpty(res.AcceptedDocuments[i].InternalId))
                                {
                                    rec.Uuid = res.AcceptedDocuments[i].Uuid;
                                    rec.SubmissionId = res.SubmissionId ?? "";
                                    rec.Status = "Submitted";
                                    rec.ErrorMessage = null;
                                    rec.IsSelected = false;
                                    acceptedCount++;
                                }
                                else
                                {
                                    // Without any match, the reason is extracted from the whole
                                    // response body, and IsSelected is left as it was.
                                    var translatedReason = EtaErrorTranslator.ExtractEtaErrorMessage(responseJson);
                                    rec.Status = "Rejected";
                                    rec.ErrorMessage = translatedReason;
                                    rejectedCount++;
                                    if (!errors.Contains(translatedReason)) errors.Add(translatedReason);
                                }
                            }
                        }

                        _db.TransmissionLogs.Add(new EtaTransmissionLog
                        {
                            DocumentType = "Invoice",
                            InternalId = string.Join(", ", recordsInIteration.Take(5).Select(d => d.InternalId)) + (recordsInIteration.Count > 5 ? $" (+{recordsInIteration.Count - 5})" : ""),
                            Uuid = res.AcceptedDocuments?.FirstOrDefault()?.Uuid ?? "",
                            SubmissionId = res.SubmissionId ?? "",
                            Endpoint = $"/api/v{branch.DocumentTypeVersion}/documentsubmissions",
                            Method = "POST",
                            Environment = branch.EnvironmentType,
                            StatusCode = 202,
                            IsSuccess = recordsInIteration.All(d => d.Status == "Submitted"),
                            RequestPayloadJson = requestJson,
                            ResponsePayloadJson = responseJson,
                            ErrorMessage = recordsInIteration.Any(d => d.Status == "Rejected") ? string.Join("; ", recordsInIteration.Where(d => d.Status == "Rejected").Select(d => d.ErrorMessage).Distinct().Take(3)) : null,
                            Timestamp = DateTime.UtcNow
                        });
                    }
                    catch (Exception submitEx)
                    {
                        var translatedEx = EtaErrorTranslator.ExtractEtaErrorMessage(submitEx.Message);
                        // A thrown submission marks the whole chunk Failed with one shared
                        // message, and every record in it is added to the rejected count.
                        rejectedCount += recordsInIteration.Count;
                        errors.Add(translatedEx);

                        foreach (var record in recordsInIteration)
                        {
                            record.Status = "Failed";
                            record.ErrorMessage = translatedEx;
                        }

                        // Log creation is wrapped so that an exception while adding the entry does
                        // not escape this handler and stop the remaining chunks.
                        try
                        {
                            _db.TransmissionLogs.Add(new EtaTransmissionLog
                            {
                                DocumentType = "Invoice",
                                InternalId = string.Join(", ", recordsInIteration.Take(5).Select(d => d.InternalId)),
                                Endpoint = $"/api/v{branch.DocumentTypeVersion}/documentsubmissions",
                                Method = "POST",
                                Environment = branch.EnvironmentType,
                                StatusCode = 500,
                                IsSuccess = false,
                                RequestPayloadJson = lastPayload,
                                ResponsePayloadJson = submitEx.ToString(),
                                ErrorMessage = translatedEx,
                                Timestamp = DateTime.UtcNow
                            });
                        }
                        catch { }
                    }
                }

                // Saving per chunk persists status changes, RawJson updates and log entries before
                // the next batch, so a later failure does not undo earlier chunks.
                await _db.SaveChangesAsync();
            }

            // The grid and dashboard are refreshed only after all chunks finish normally, not on
            // the early returns.
            RefreshSentInvoicesList();
            UpdateDashboardStats();

            string resMsg = $"نتيجة إرسال الفواتير لمصلحة الضرائب المصرية:\n\n• تم إرسال واعتماد بنجاح: {acceptedCount} فاتورة";
            // The rejected count includes parse failures, rejections and failed chunks, but the
            // summary shows only the first two collected messages.
            if (rejectedCount > 0)
            {
                resMsg += $"\n• تعذر إرسال: {rejectedCount} فاتورة\n• السبب:\n{string.Join("\n", errors.Take(2))}";
            }
            AppMessageBox.Show(resMsg, "اكتمال الإرسال", MessageBoxButton.OK, rejectedCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Exceptions not handled per record or per chunk, such as a token or save failure, end
            // the run here. Chunks saved earlier keep their new statuses.
            AppMessageBox.Show("تعذر إتمام الإرسال للمصلحة:\n" + EtaErrorTranslator.Translate(ex.Message), "خطأ في الإرسال", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs after completion, after exceptions and after the early returns, so the cursor
            // and button are always restored.
            Mouse.OverrideCursor = null;
            BtnSendSelectedInvoices.IsEnabled = true;
            BtnSendSelectedInvoices.Content = "🚀 إرسال الفواتير المحددة إلى مصلحة الضرائب";
        }
    }
}
