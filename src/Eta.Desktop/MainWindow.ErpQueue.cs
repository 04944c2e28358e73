/*
 * Handles the ERP invoice queue on the main window: rows in _erpInvoices are turned into tax
 * documents, signed, submitted through _etaApi and stored in _db, either one at a time or as a
 * batch. Both submit handlers build the Document the same way, from the first Branch row and the
 * fetched invoice. They then canonicalize it, sign the UTF-8 bytes with the branch token PIN,
 * request an access token and submit a one-document package. The accepted UUID is saved as a
 * StoredDocument before the row's Status becomes Submitted, and the source ERP is notified when
 * ErpSource matches one of the two supported values. Any failure sets the row's Status to Error
 * with the exception message, while the delete and clear handlers change only the in-memory queue
 * and its count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Eta.Core.Canonicalization;
using Eta.Desktop.UI;
using Eta.Domain.Enums;
using Eta.Domain.Models;
using Eta.Infrastructure.HardwareToken;
using Eta.Infrastructure.Http;
using Eta.Infrastructure.Persistence;
using Microsoft.Win32;

namespace Eta.Desktop
{
    public partial class MainWindow : Window
    {
        // ------------------------------------------------------------------
        //  Odoo & ERPNext استلام
        // ------------------------------------------------------------------
        private async void BtnSubmitSingleErpInvoice_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag carries the queue row; a click from any other control, or a
            // Tag of another type, does nothing.
            if (!(sender is Button btn) || !(btn.Tag is ErpFetchedInvoice inv)) return;
            // The license check runs before any branch or network work, so a stopped or inactive
            // license blocks submission with an error box.
            if (!CheckAndApplyLicenseState(false))
            {
                Eta.Desktop.UI.AppMessageBox.Show("لا يمكن إرسال الفاتورة: ترخيص المنظومة موقوف أو غير مفعّل على هذا الجهاز.", "تنبيه أمني", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Settings come only from the first Branch row. Without a client ID and token PIN
            // there is nothing to authenticate or sign with, so the handler stops here before
            // changing the cursor or button.
            Branch branch = _db.Branches.FirstOrDefault();
            if (branch == null || string.IsNullOrWhiteSpace(branch.ClientId) || string.IsNullOrWhiteSpace(branch.TokenPin))
            {
                AppMessageBox.Show("يرجى ضبط بيانات الـ Client ID والـ Token PIN في شاشة الإعدادات أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The disabled button cannot be clicked again while this submission is in flight,
                // and the finally block restores both the button and the cursor on success and on
                // failure.
                Mouse.OverrideCursor = Cursors.Wait;
                btn.IsEnabled = false;

                // A receiver counts as a business only when its tax ID is exactly nine characters
                // long: "123456789" gives Type B, while "12345" keeps that ID but gets Type P. An
                // empty ID falls back to the fixed receiver ID below, with Type P.
                bool isBusinessInvoice = !string.IsNullOrWhiteSpace(inv.CustomerTaxId) && inv.CustomerTaxId.Length == 9;

                // Issuer fields fall back to fixed defaults when the branch value is null, and the
                // receiver address is always fixed. The document totals and the single T1 tax
                // total are copied from the ERP invoice without being recalculated.
                Document doc = new Document
                {
                    InternalId = inv.InvoiceNumber,
                    DocumentType = "I",
                    DocumentTypeVersion = branch.DocumentTypeVersion ?? "1.0",
                    DateTimeIssued = inv.InvoiceDate.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    TaxpayerActivityCode = branch.ActivityCode ?? "4620",
                    Issuer = new Issuer
                    {
                        Id = branch.TaxNumber,
                        Name = branch.Name,
                        Type = "B",
                        Address = new Address
                        {
                            Country = branch.Country ?? "EG",
                            Governate = branch.Governate ?? "Cairo",
                            RegionCity = branch.RegionCity ?? "Cairo",
                            Street = branch.Street ?? "Main St",
                            BuildingNumber = branch.BuildingNumber ?? "1",
                            PostalCode = branch.PostalCode ?? "11511"
                        }
                    },
                    Receiver = new Receiver
                    {
                        Id = !string.IsNullOrWhiteSpace(inv.CustomerTaxId) ? inv.CustomerTaxId : "100000000",
                        Name = !string.IsNullOrWhiteSpace(inv.CustomerName) ? inv.CustomerName : "عميل نقدي",
                        Type = isBusinessInvoice ? "B" : "P",
                        Address = new Address { Country = "EG", Governate = "Cairo", RegionCity = "Cairo", Street = "Main", BuildingNumber = "1" }
                    },
                    TotalSalesAmount = inv.TotalSales,
                    NetAmount = inv.NetAmount,
                    TotalAmount = inv.GrandTotal,
                    TaxTotals = new List<TaxTotal>
                    {
                        new TaxTotal { TaxType = "T1", Amount = inv.TotalVat }
                    }
                };

                // Each ERP line becomes one invoice line with a single T1 tax item. SalesTotal is
                // recomputed as quantity times unit price, so 3 × 10.50 gives 31.50, while
                // NetTotal, Total, rate and VAT amount are kept as the ERP sent them.
                foreach (var l in inv.Lines)
                {
                    doc.InvoiceLines.Add(new InvoiceLine
                    {
                        ItemCode = l.ItemCode,
                        ItemType = l.ItemType,
                        Description = l.ItemName,
                        UnitType = l.UnitType,
                        Quantity = l.Quantity,
                        UnitValue = new UnitValue { CurrencySold = "EGP", AmountEgp = l.UnitPrice },
                        SalesTotal = l.Quantity * l.UnitPrice,
                        NetTotal = l.NetAmount,
                        Total = l.TotalAmount,
                        TaxableItems = new List<TaxableItem>
                        {
                            new TaxableItem { TaxType = "T1", SubType = "V009", Rate = l.VatRate, Amount = l.VatAmount }
                        }
                    });
                }

                string canonicalJson = _canonicalizer.Canonicalize(doc);
                string signature = _signer.Sign(Encoding.UTF8.GetBytes(canonicalJson), branch.TokenPin, null);
                doc.Signatures = new List<Signature> { new Signature { SignatureType = "I", Value = signature } };

                // Only the exact text Production selects the production environment; any other
                // value, including null, goes to preproduction.
                EtaEnvironment env = branch.EnvironmentType == "Production" ? EtaEnvironment.Production : EtaEnvironment.Preproduction;
                // A fresh access token is requested for this submission and used straight away for
                // the one-document package.
                var tokenRes = await _etaApi.GetInvoiceTokenAsync(branch.ClientId, branch.ClientSecret, env, null);

                var package = new DocumentSubmissionPackage { Documents = new List<Document> { doc } };
                var submitRes = await _etaApi.SubmitDocumentsAsync(package, tokenRes.AccessToken, branch.DocumentTypeVersion ?? "1.0", env);

                // The UUID of the first accepted document is the success signal. When nothing is
                // accepted, the whole response is serialized and its extracted error text becomes
                // an InvalidOperationException, which the catch below turns into an Error row.
                string actualUuid = submitRes.AcceptedDocuments?.FirstOrDefault()?.Uuid ?? throw new InvalidOperationException(Eta.Core.Validation.EtaErrorTranslator.ExtractEtaErrorMessage(System.Text.Json.JsonSerializer.Serialize(submitRes)));

                // The local record keeps the invoice date as the ERP DateTime rather than the
                // formatted string, together with the full signed document as RawJson.
                _db.Documents.Add(new StoredDocument
                {
                    Uuid = actualUuid,
                    SubmissionId = submitRes.SubmissionId ?? "",
                    InternalId = doc.InternalId,
                    DocumentType = doc.DocumentType,
                    DateTimeIssued = inv.InvoiceDate,
                    IssuerId = doc.Issuer.Id,
                    IssuerName = doc.Issuer.Name,
                    ReceiverId = doc.Receiver.Id,
                    ReceiverName = doc.Receiver.Name,
                    TotalSales = doc.TotalSalesAmount,
                    NetAmount = doc.NetAmount,
                    TotalAmount = doc.TotalAmount,
                    Status = "Submitted",
                    RawJson = System.Text.Json.JsonSerializer.Serialize(doc)
                });
                // Saving runs before the row is marked Submitted, so if the save throws, the catch
                // marks the row Error.
                await _db.SaveChangesAsync();

                // Notify source Business ERP (Odoo/ERPNext) of successful submission
                if (inv.ErpSource == "Odoo")
                {
                    _odooService.NotifyOdooInvoiceSubmittedAsync(TxtOdooUrl.Text.Trim(), TxtOdooDb.Text.Trim(), TxtOdooUser.Text.Trim(), TxtOdooPass.Password.Trim(), inv.ErpId, actualUuid, submitRes.SubmissionId ?? "");
                }
                else if (inv.ErpSource == "ERPNext")
                {
                    _erpNextService.NotifyErpNextSubmittedAsync(TxtErpNextUrl.Text.Trim(), TxtErpNextKey.Text.Trim(), TxtErpNextSecret.Password.Trim(), inv.ErpId, actualUuid, submitRes.SubmissionId ?? "");
                }

                // Once the row holds the new status and UUID, the grid, the sent-invoices list and
                // the dashboard counts are refreshed so all three show the submission.
                inv.Status = "Submitted";
                inv.EtaUuid = actualUuid;
                DgErpInvoices.Items.Refresh();
                RefreshSentInvoicesList();
                UpdateDashboardStats();

                AppMessageBox.Show($"تم توقيع وإرسال فاتورة الـ ERP بنجاح لمصلحة الضرائب المصرية!\nمعرّف المستند (UUID):\n{actualUuid}", "نجاح الإرسال", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any failure from building, signing, fetching the token, submitting or saving
                // ends here. The row keeps the raw message for the grid, while the dialog shows
                // the translated text.
                inv.Status = "Error";
                inv.ErrorMessage = ex.Message;
                DgErpInvoices.Items.Refresh();
                AppMessageBox.Show($"خطأ أثناء توقيع وإرسال الفاتورة:\n{Eta.Core.Validation.EtaErrorTranslator.Translate(ex.Message)}", "خطأ في الإرسال", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btn.IsEnabled = true;
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Submits every queued row whose Status is Ready or Error, so Submitted rows are skipped
        /// and failed ones are retried; ToList takes a snapshot before the loop changes any
        /// statuses.
        /// </summary>
        private async void BtnSubmitAllErpInvoices_Click(object sender, RoutedEventArgs e)
        {
            var pending = _erpInvoices.Where(i => i.Status == "Ready" || i.Status == "Error").ToList();
            if (!pending.Any())
            {
                AppMessageBox.Show("لا توجد فواتير معلقة جاهزة للإرسال في القائمة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // One confirmation covers the whole batch, and any answer other than Yes sends
            // nothing.
            var confirm = AppMessageBox.Show($"هل أنت متأكد من توقيع وإرسال {pending.Count} فاتورة دفعة واحدة لمصلحة الضرائب المصرية؟", "تأكيد الإرسال الجماعي", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            int successCount = 0;
            int errorCount = 0;

            // Each invoice has its own try block, so a failure is counted and the loop moves on to
            // the next row.
            foreach (var inv in pending)
            {
                try
                {
                    // The branch is read again for every invoice. If no branch row exists the loop
                    // stops at once and the remaining rows count as neither success nor error, so
                    // with no branch at all the report shows 0 and 0.
                    Branch branch = _db.Branches.FirstOrDefault();
                    if (branch == null) break;

                    // Uses the same nine-character business rule and the same document layout as
                    // the single-invoice handler.
                    bool isBusinessInv = !string.IsNullOrWhiteSpace(inv.CustomerTaxId) && inv.CustomerTaxId.Length == 9;
                    Document doc = new Document
                    {
                        InternalId = inv.InvoiceNumber,
                        DocumentType = "I",
                        DocumentTypeVersion = branch.DocumentTypeVersion ?? "1.0",
                        DateTimeIssued = inv.InvoiceDate.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        TaxpayerActivityCode = branch.ActivityCode ?? "4620",
                        Issuer = new Issuer
                        {
                            Id = branch.TaxNumber,
                            Name = branch.Name,
                            Type = "B",
                            Address = new Address { Country = branch.Country ?? "EG", Governate = branch.Governate ?? "Cairo", RegionCity = branch.RegionCity ?? "Cairo", Street = branch.Street ?? "Main St", BuildingNumber = branch.BuildingNumber ?? "1", PostalCode = branch.PostalCode ?? "11511" }
                        },
                        Receiver = new Receiver
                        {
                            Id = !string.IsNullOrWhiteSpace(inv.CustomerTaxId) ? inv.CustomerTaxId : "100000000",
                            Name = !string.IsNullOrWhiteSpace(inv.CustomerName) ? inv.CustomerName : "عميل نقدي",
                            Type = isBusinessInv ? "B" : "P",
                            Address = new Address { Country = "EG", Governate = "Cairo", RegionCity = "Cairo", Street = "Main", BuildingNumber = "1" }
                        },
                        TotalSalesAmount = inv.TotalSales,
                        NetAmount = inv.NetAmount,
                        TotalAmount = inv.GrandTotal,
                        TaxTotals = new List<TaxTotal>
                        {
                            new TaxTotal { TaxType = "T1", Amount = inv.TotalVat }
                        }
                    };

                    // Lines map exactly as in the single handler, with SalesTotal recomputed as
                    // quantity times unit price.
                    foreach (var l in inv.Lines)
                    {
                        doc.InvoiceLines.Add(new InvoiceLine
                        {
                            ItemCode = l.ItemCode,
                            ItemType = l.ItemType,
                            Description = l.ItemName,
                            UnitType = l.UnitType,
                            Quantity = l.Quantity,
                            UnitValue = new UnitValue { CurrencySold = "EGP", AmountEgp = l.UnitPrice },
                            SalesTotal = l.Quantity * l.UnitPrice,
                            NetTotal = l.NetAmount,
                            Total = l.TotalAmount,
                            TaxableItems = new List<TaxableItem>
                            {
                                new TaxableItem { TaxType = "T1", SubType = "V009", Rate = l.VatRate, Amount = l.VatAmount }
                            }
                        });
                    }

                    // Canonicalizing happens before Signatures is attached, for the same reason as
                    // in the single handler.
                    string canonicalJson = _canonicalizer.Canonicalize(doc);
                    string signature = _signer.Sign(Encoding.UTF8.GetBytes(canonicalJson), branch.TokenPin, null);
                    doc.Signatures = new List<Signature> { new Signature { SignatureType = "I", Value = signature } };

                    EtaEnvironment env = branch.EnvironmentType == "Production" ? EtaEnvironment.Production : EtaEnvironment.Preproduction;
                    // A new token is requested for each invoice, so a batch of five makes five
                    // token requests and five submissions.
                    var tokenRes = await _etaApi.GetInvoiceTokenAsync(branch.ClientId, branch.ClientSecret, env, null);
                    var package = new DocumentSubmissionPackage { Documents = new List<Document> { doc } };
                    var submitRes = await _etaApi.SubmitDocumentsAsync(package, tokenRes.AccessToken, branch.DocumentTypeVersion ?? "1.0", env);

                    // A response without an accepted UUID throws here, and the catch counts that
                    // invoice as an error.
                    string actualUuid = submitRes.AcceptedDocuments?.FirstOrDefault()?.Uuid ?? throw new InvalidOperationException(Eta.Core.Validation.EtaErrorTranslator.ExtractEtaErrorMessage(System.Text.Json.JsonSerializer.Serialize(submitRes)));
                    _db.Documents.Add(new StoredDocument
                    {
                        Uuid = actualUuid,
                        SubmissionId = submitRes.SubmissionId ?? "",
                        InternalId = doc.InternalId,
                        DocumentType = doc.DocumentType,
                        DateTimeIssued = inv.InvoiceDate,
                        IssuerId = doc.Issuer.Id,
                        IssuerName = doc.Issuer.Name,
                        ReceiverId = doc.Receiver.Id,
                        ReceiverName = doc.Receiver.Name,
                        TotalSales = doc.TotalSalesAmount,
                        NetAmount = doc.NetAmount,
                        TotalAmount = doc.TotalAmount,
                        Status = "Submitted",
                        RawJson = System.Text.Json.JsonSerializer.Serialize(doc)
                    });
                    await _db.SaveChangesAsync();

                    // Notify source Business ERP (Odoo/ERPNext) of successful submission
                    if (inv.ErpSource == "Odoo")
                    {
                        // This notification is awaited, so if it throws, the invoice is marked
                        // Error and counted as an error even though it was already submitted and
                        // saved.
                        await _odooService.NotifyOdooInvoiceSubmittedAsync(TxtOdooUrl.Text.Trim(), TxtOdooDb.Text.Trim(), TxtOdooUser.Text.Trim(), TxtOdooPass.Password.Trim(), inv.ErpId, actualUuid, submitRes.SubmissionId ?? "");
                    }
                    else if (inv.ErpSource == "ERPNext")
                    {
                        await _erpNextService.NotifyErpNextSubmittedAsync(TxtErpNextUrl.Text.Trim(), TxtErpNextKey.Text.Trim(), TxtErpNextSecret.Password.Trim(), inv.ErpId, actualUuid, submitRes.SubmissionId ?? "");
                    }

                    // Row state is set here, but the grid is refreshed only once, after the loop
                    // finishes.
                    inv.Status = "Submitted";
                    inv.EtaUuid = actualUuid;
                    successCount++;
                }
                catch (Exception ex)
                {
                    inv.Status = "Error";
                    inv.ErrorMessage = ex.Message;
                    errorCount++;
                }
            }

            // A single refresh after the batch brings the grid, the sent list and the dashboard up
            // to date with every status change made in the loop.
            DgErpInvoices.Items.Refresh();
            RefreshSentInvoicesList();
            UpdateDashboardStats();

            // For example, five pending rows with three accepted and two failed report 3 sent and
            // 2 not sent.
            AppMessageBox.Show($"انتهت المعالجة الجماعية:\n- تم إرسال {successCount} فاتورة بنجاح.\n- تعذر إرسال {errorCount} فاتورة.", "تقرير الإرسال الجماعي", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnDeleteSingleErpInvoice_Click(object sender, RoutedEventArgs e)
        {
            // Removes only the clicked row from the in-memory queue, and anything already saved to
            // _db stays. UpdateErpQueueCount then keeps the shown count in step.
            if (sender is Button btn && btn.Tag is ErpFetchedInvoice inv)
            {
                _erpInvoices.Remove(inv);
                UpdateErpQueueCount();
            }
        }

        private void BtnClearErpQueue_Click(object sender, RoutedEventArgs e)
        {
            // An empty queue returns without asking. Otherwise clearing needs a Yes and removes
            // only the queue entries, not stored documents.
            if (!_erpInvoices.Any()) return;
            var res = AppMessageBox.Show("هل ترغب في مسح جميع الفواتير من قائمة الـ ERP؟", "تأكيد", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (res == MessageBoxResult.Yes)
            {
                _erpInvoices.Clear();
                UpdateErpQueueCount();
            }
        }
    }
}
