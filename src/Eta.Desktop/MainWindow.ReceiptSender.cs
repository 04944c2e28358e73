/*
 * Handles the sent-receipts grid's buttons: deleting rejected or unsent receipts, submitting
 * checked receipts to the tax authority's receipt API, printing one receipt and exporting the grid
 * to Excel. Each handler picks its rows the same way: it reads the grid's ItemsSource, or every
 * stored receipt when the grid has none, and filters on the IsSelected checkbox flag, falling back
 * to the highlighted row. Sending authenticates once and loads or rebuilds each receipt. It chains
 * their UUIDs in order starting from the branch's last UUID, submits them as one package, then
 * maps the response back onto each stored row and saves statuses and a transmission log in one
 * SaveChangesAsync. After every database change the grid and dashboard counters are refreshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Eta.Core.Validation;
using Eta.Desktop.UI;
using Eta.Infrastructure.Http;
using Eta.Infrastructure.Persistence;
using Microsoft.Win32;

namespace Eta.Desktop
{
    public partial class MainWindow
    {
        /// <summary>
        /// Deletes local receipt records, but the selected-row path never removes ones whose status
        /// is Valid or Submitted. With no row picked it instead offers to clear every Failed,
        /// Rejected or Invalid record.
        /// </summary>
        private async void BtnDeleteFailedSentReceipts_Click(object sender, RoutedEventArgs e)
        {
            // Determine selected checkboxes or highlighted row in DgSentReceipts
            var allReceiptsInGrid = DgSentReceipts.ItemsSource as IEnumerable<StoredReceipt> ?? _db.Receipts.ToList();
            // Works on the grid's current ItemsSource, so only checked rows the grid currently
            // holds are seen; without an ItemsSource the whole Receipts table is loaded.
            var selectedFromGrid = allReceiptsInGrid.Where(r => r.IsSelected).ToList();
            // Checkboxes win; the highlighted row is used only when no checkbox is ticked, so
            // ticking boxes and highlighting a different row deletes only the ticked ones.
            if (!selectedFromGrid.Any() && DgSentReceipts.SelectedItem is StoredReceipt singleSelected)
            {
                selectedFromGrid.Add(singleSelected);
            }

            if (!selectedFromGrid.Any())
            {
                // Flow: Target ALL Failed/Rejected/Invalid receipts
                var failedAll = _db.Receipts.Where(r => r.Status == "Failed" || r.Status == "Rejected" || r.Status == "Invalid").ToList();
                // This bulk path compares Status with exact case against the three names, unlike
                // the selected path below, which ignores case; a record with any other status,
                // such as a draft, is left alone here.
                if (!failedAll.Any())
                {
                    AppMessageBox.Show("لا توجد إيصالات مرفوضة أو غير صالحة في السجلات المحلية لحذفها.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var confirmAll = AppMessageBox.Show(
                    $"هل ترغب في حذف جميع الإيصالات المرفوضة وغير الصالحة من السجلات المحلية (العدد: {failedAll.Count} إيصال)؟\n\nتنبيه: لا يتم حذف أي إيصالات معتمدة (Valid).",
                    "تنظيف الإيصالات غير الصالحة", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                
                if (confirmAll != MessageBoxResult.Yes) return;

                // Removal is only staged until SaveChangesAsync commits it, and the refresh calls
                // come after so the grid and counters no longer include the deleted rows.
                _db.Receipts.RemoveRange(failedAll);
                await _db.SaveChangesAsync();

                RefreshSentReceiptsList();
                UpdateDashboardStats();
                AppMessageBox.Show($"تم حذف {failedAll.Count} إيصال مرفوض بنجاح من قاعدة البيانات المحلية.", "تم الحذف", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Flow: User selected specific rows/checkboxes
            var validSelected = selectedFromGrid.Where(r => string.Equals(r.Status, "Valid", StringComparison.OrdinalIgnoreCase) || string.Equals(r.Status, "Submitted", StringComparison.OrdinalIgnoreCase)).ToList();
            // The two lists split the selection exactly: Valid or Submitted in any letter case is
            // protected, and every other status, including empty or draft, is eligible. Example:
            // three selected with statuses valid, Rejected and Draft give 1 protected and 2
            // eligible.
            var eligibleToDelete = selectedFromGrid.Where(r => !string.Equals(r.Status, "Valid", StringComparison.OrdinalIgnoreCase) && !string.Equals(r.Status, "Submitted", StringComparison.OrdinalIgnoreCase)).ToList();

            // The warning is informational; when eligible rows remain, the flow continues to the
            // normal confirmation for just those rows.
            if (validSelected.Any())
            {
                AppMessageBox.Show(
                    "تحذير أمني وقانوني:\n" +
                    "يمنع منعاً باتاً حذف الإيصالات المعتمدة رسمياً (Valid) بموجب لوائح مصلحة الضرائب المصرية.\n\n" +
                    $"• عدد الإيصالات المعتمدة المحمية من الحذف: {validSelected.Count}\n" +
                    (eligibleToDelete.Any() ? $"• يمكنك فقط حذف الإيصالات المرفوضة/غير الصالحة المتبقية ({eligibleToDelete.Count})." : ""),
                    "حماية الإيصالات المعتمدة", MessageBoxButton.OK, MessageBoxImage.Warning);

                if (!eligibleToDelete.Any())
                {
                    return;
                }
            }

            var confirmSelected = AppMessageBox.Show(
                $"هل أنت متأكد من حذف {eligibleToDelete.Count} إيصال (مرفوض / غير صالح / مسودة) نهائياً من قاعدة البيانات المحلية؟",
                "تأكيد حذف الإيصالات", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (confirmSelected != MessageBoxResult.Yes) return;

            // Only eligible rows are removed, so protected receipts from the same selection stay
            // in the database.
            _db.Receipts.RemoveRange(eligibleToDelete);
            await _db.SaveChangesAsync();

            RefreshSentReceiptsList();
            UpdateDashboardStats();
            AppMessageBox.Show($"تم حذف {eligibleToDelete.Count} إيصال بنجاح.", "تم الحذف", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Submits the chosen unsent receipts in one request after license, credential and
        /// selection checks. Any check that fails ends the handler with a message before anything
        /// is sent.
        /// </summary>
        private async void BtnSendSelectedReceipts_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckAndApplyLicenseState(false))
            {
                AppMessageBox.Show("لا يمكن الإرسال: ترخيص المنظومة موقوف أو غير مفعّل على هذا الجهاز.", "تنبيه أمني", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Only the first branch row is used; it supplies the POS credentials, environment,
            // seller data and the last chained UUID.
            var branch = _db.Branches.FirstOrDefault();
            if (branch == null || string.IsNullOrWhiteSpace(branch.ClientIdPos) || string.IsNullOrWhiteSpace(branch.ClientSecretPos))
            {
                // Super admins are taken straight to the settings page; other users are only told
                // to contact one.
                if (IsCurrentSuperAdmin())
                {
                    AppMessageBox.Show("يرجى إدخال بيانات ربط نقاط البيع (ClientId & Secret POS) في الإعدادات أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Nav_Click(NavSettings, new RoutedEventArgs());
                }
                else
                {
                    AppMessageBox.Show("لم يتم ضبط بيانات ربط نقاط البيع (ClientId & Secret POS) بعد. يرجى مراجعة مدير النظام الأعلى (Super Admin) لضبط الإعدادات.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return;
            }

            var selectedReceipts = (DgSentReceipts.ItemsSource as IEnumerable<StoredReceipt> ?? _db.Receipts.ToList())
                .Where(r => r.IsSelected).ToList();

            if (!selectedReceipts.Any())
            {
                // With no checkbox ticked, the highlighted row is offered after a confirmation and
                // marked IsSelected, so it is treated like a checked row from here on.
                if (DgSentReceipts.SelectedItem is StoredReceipt singleSelected)
                {
                    var confirm = AppMessageBox.Show($"لم تقم بتحديد مربعات الاختيار [✓].\nهل ترغب في إرسال إيصال الكاشير المحدد حالياً ({singleSelected.ReceiptNumber}) لمصلحة الضرائب؟", "تأكيد الإرسال", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (confirm == MessageBoxResult.Yes)
                    {
                        singleSelected.IsSelected = true;
                        selectedReceipts.Add(singleSelected);
                    }
                    else return;
                }
                else
                {
                    AppMessageBox.Show("يرجى تحديد إيصال واحد أو أكثر بالضغط على مربع الاختيار [✓] في الجدول لبدء الإرسال.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // Receipts already Valid or Submitted (exact case here) are skipped, so a mixed
            // selection submits only the rest. readyReceipts keeps the grid's order, which the
            // chaining and response mapping below depend on.
            var readyReceipts = selectedReceipts.Where(r => r.Status != "Valid" && r.Status != "Submitted").ToList();
            if (!readyReceipts.Any())
            {
                AppMessageBox.Show("جميع الإيصالات المحددة مرسلة ومعتمدة مسبقاً لدى مصلحة الضرائب.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var confirmSend = AppMessageBox.Show(
                $"أنت على وشك إرسال {readyReceipts.Count} إيصال كاشير إلى منظومة الإيصالات بمصلحة الضرائب.\nهل ترغب في المتابعة؟",
                "تأكيد إرسال الإيصالات",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmSend != MessageBoxResult.Yes) return;

            // The button text, enabled state and wait cursor are restored in finally, whatever the
            // outcome.
            BtnSendSelectedReceipts.IsEnabled = false;
            BtnSendSelectedReceipts.Content = "⏳ جارٍ إرسال الإيصالات...";
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

            try
            {
                // Any EnvironmentType other than exactly Production selects preproduction. One
                // token is fetched for the whole batch.
                var env = branch.EnvironmentType == "Production" ? Domain.Enums.EtaEnvironment.Production : Domain.Enums.EtaEnvironment.Preproduction;
                var tokenResponse = await _etaApi.AuthenticatePosAsync(branch.ClientIdPos, branch.ClientSecretPos, branch.SerialDevice, branch.SystemVersion, env, branch.ClientSecretPos2);

                int successCount = 0;
                var receiptsToSubmit = new List<Domain.Models.Receipt>();
                // previousUuid carries the chain: each receipt's UUID is computed from the one
                // before it, starting at the branch's last submitted UUID, or an empty string when
                // the branch has none.
                string previousUuid = branch.LastReceiptUuid ?? "";

                foreach (var storedReceipt in readyReceipts)
                {
                    Domain.Models.Receipt? receipt = null;
                    // A stored RawJson is reused as the receipt body; if it cannot be parsed, the
                    // whole batch aborts through the outer catch before anything is sent.
                    if (!string.IsNullOrWhiteSpace(storedReceipt.RawJson))
                    {
                        try
                        {
                            receipt = JsonSerializer.Deserialize<Domain.Models.Receipt>(storedReceipt.RawJson);
                        }
                        catch (Exception ex)
                        {
                            throw new InvalidOperationException($"بيانات الإيصال المحفوظة ({storedReceipt.ReceiptNumber}) تالفة ولا يمكن إرسالها.", ex);
                        }
                    }

                    // Receipts without RawJson are built from the stored totals and branch data as
                    // a single line item, with buyer type P and a default buyer name when none is
                    // stored.
                    if (receipt == null)
                    {
                        receipt = new Domain.Models.Receipt
                        {
                            Header = new Domain.Models.ReceiptHeader
                            {
                                ReceiptNumber = storedReceipt.ReceiptNumber,
                                DateTimeIssued = storedReceipt.DateTimeIssued.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"),
                                Currency = "EGP"
                            },
                            Seller = new Domain.Models.ReceiptSeller
                            {
                                Rin = branch.RegistrationNumber,
                                CompanyTradeName = branch.Name,
                                BranchCode = branch.BranchId,
                                DeviceSerialNumber = branch.SerialDevice,
                                ActivityCode = branch.ActivityCode,
                                BranchAddress = new Domain.Models.Address
                                {
                                    Country = branch.Country,
                                    Governate = branch.Governate,
                                    RegionCity = branch.RegionCity,
                                    Street = branch.Street,
                                    BuildingNumber = branch.BuildingNumber,
                                    PostalCode = branch.PostalCode,
                                    Floor = branch.Floor,
                                    Room = branch.Room,
                                    Landmark = branch.Landmark,
                                    AdditionalInformation = branch.AdditionalInformation
                                }
                            },
                            Buyer = new Domain.Models.ReceiptBuyer
                            {
                                Type = "P",
                                Id = null,
                                Name = string.IsNullOrWhiteSpace(storedReceipt.BuyerName) ? "مستهلك نهائي" : storedReceipt.BuyerName
                            },
                            TotalSales = storedReceipt.TotalSales,
                            NetAmount = storedReceipt.NetAmount,
                            TotalAmount = storedReceipt.TotalAmount,
                            TaxTotals = new List<Domain.Models.TaxTotal>
                            {
                                new Domain.Models.TaxTotal { TaxType = "T1", Amount = Math.Round(storedReceipt.NetAmount * 0.14, 2) }
                            },
                            ItemData = new List<Domain.Models.ReceiptItemData>
                            {
                                new Domain.Models.ReceiptItemData
                                {
                                    // The single line carries the whole net amount at quantity 1.
                                    // Its T1 tax is net × 0.14 rounded to two decimals, the same
                                    // value as the receipt-level TaxTotals; a net of 250 gives
                                    // 35.00.
                                    InternalCode = "ITM-01",
                                    ItemCode = "EG-123456789-2001",
                                    Description = "صنف بون كاشير",
                                    Quantity = 1,
                                    UnitPrice = storedReceipt.NetAmount,
                                    NetSale = storedReceipt.NetAmount,
                                    Total = storedReceipt.TotalAmount,
                                    TaxableItems = new List<Domain.Models.TaxableItem>
                                    {
                                        new Domain.Models.TaxableItem { TaxType = "T1", Rate = 14.0, Amount = Math.Round(storedReceipt.NetAmount * 0.14, 2) }
                                    }
                                }
                            }
                        };
                    }

                    // The next line reads Header.Uuid after this call, and each receipt chains
                    // from the previous one, so the order of readyReceipts fixes every UUID in the
                    // batch.
                    _chainingService.ComputeAndChainUuid(receipt, previousUuid);
                    previousUuid = receipt.Header.Uuid;
                    receiptsToSubmit.Add(receipt);
                }

                var package = new Domain.Models.ReceiptSubmissionPackage { Receipts = receiptsToSubmit };
                // All receipts go in one package; if this call throws, no stored status, UUID or
                // branch field has been changed yet and nothing is saved.
                var (jsonRes, payloadJson, responseJson) = await _etaApi.SubmitReceiptsDetailedAsync(package, tokenResponse.AccessToken, branch.DocumentTypeVersionPos, env);
                // The branch's last UUID moves to the batch's final receipt only after the
                // submission returned; it is written back by the SaveChangesAsync below.
                branch.LastReceiptUuid = previousUuid;

                // receiptsToSubmit was filled in the same order as readyReceipts, so index i pairs
                // each stored row with the receipt actually sent.
                for (int i = 0; i < readyReceipts.Count; i++)
                {
                    var storedReceipt = readyReceipts[i];
                    var submittedReceipt = receiptsToSubmit[i];

                    // Results are matched by InternalId against the receipt number, and an
                    // accepted match is checked before a rejected one.
                    var accepted = jsonRes.AcceptedDocuments?.FirstOrDefault(a => a.InternalId == storedReceipt.ReceiptNumber);
                    var rejected = jsonRes.RejectedDocuments?.FirstOrDefault(r => r.InternalId == storedReceipt.ReceiptNumber);

                    storedReceipt.Uuid = submittedReceipt.Header.Uuid;
                    storedReceipt.PreviousUuid = submittedReceipt.Header.PreviousUuid;
                    // RawJson is overwritten with the sent body, chained UUIDs included, so a
                    // later resend reuses it instead of rebuilding the receipt.
                    storedReceipt.RawJson = JsonSerializer.Serialize(submittedReceipt, Eta.Core.Serialization.EtaJsonOptions.Relaxed);
                    storedReceipt.IsSelected = false;

                    if (accepted != null)
                    {
                        storedReceipt.Status = "Submitted";
                        storedReceipt.ErrorMessage = null;
                        successCount++;
                    }
                    else if (rejected != null)
                    {
                        // The single rejected entry is rewrapped as a rejectedDocuments array so
                        // the translator reads it like a full response.
                        string friendlyMsg = EtaErrorTranslator.ExtractEtaErrorMessage(JsonSerializer.Serialize(new { rejectedDocuments = new[] { rejected } }));
                        storedReceipt.Status = "Rejected";
                        storedReceipt.ErrorMessage = friendlyMsg;
                    }
                    else if (jsonRes.AcceptedDocuments != null && jsonRes.AcceptedDocuments.Count > i)
                    {
                        // Fallback: accepted documents are assumed to follow the receipts' order
                        storedReceipt.Status = "Submitted";
                        storedReceipt.ErrorMessage = null;
                        successCount++;
                    }
                    else
                    {
                        // When nothing matched by InternalId, the fallback above decides by
                        // position and count only. Example: three receipts, none matched, and two
                        // accepted entries mark receipts 0 and 1 Submitted, while receipt 2 is
                        // marked Rejected here with a message extracted from the whole response.
                        string friendlyMsg = EtaErrorTranslator.ExtractEtaErrorMessage(responseJson);
                        storedReceipt.Status = "Rejected";
                        storedReceipt.ErrorMessage = friendlyMsg;
                    }
                }

                // One log row describes the whole batch: InternalId lists at most the first five
                // receipt numbers, Uuid is the first receipt's, and IsSuccess is true only when no
                // receipt ended Rejected.
                var log = new EtaTransmissionLog
                {
                    DocumentType = "Receipt",
                    InternalId = string.Join(", ", readyReceipts.Take(5).Select(r => r.ReceiptNumber)),
                    Uuid = receiptsToSubmit.FirstOrDefault()?.Header?.Uuid ?? "",
                    SubmissionId = jsonRes.SubmissionId ?? "",
                    Endpoint = "/api/v1/receiptsubmissions",
                    Method = "POST",
                    Environment = branch.EnvironmentType,
                    StatusCode = 202,
                    IsSuccess = readyReceipts.All(r => r.Status != "Rejected"),
                    RequestPayloadJson = payloadJson,
                    ResponsePayloadJson = responseJson,
                    Timestamp = DateTime.UtcNow
                };
                _db.TransmissionLogs.Add(log);
                // A single save commits the log, every updated stored receipt and the branch's
                // last UUID together.
                await _db.SaveChangesAsync();

                RefreshSentReceiptsList();
                UpdateDashboardStats();
                // successCount includes receipts counted through the positional fallback.
                AppMessageBox.Show($"تم إرسال {successCount} إيصال كاشير بنجاح إلى منظومة الإيصالات بمصلحة الضرائب!", "نجاح الإرسال", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Failures from authentication, corrupt RawJson, submission or saving all land
                // here with the translated message.
                AppMessageBox.Show($"تعذر إرسال الإيصالات للمصلحة:\n{EtaErrorTranslator.Translate(ex.Message)}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
                BtnSendSelectedReceipts.IsEnabled = true;
                BtnSendSelectedReceipts.Content = "🚀 إرسال الإيصالات المحددة إلى مصلحة الضرائب";
            }
        }

        /// <summary>
        /// Prints one receipt: the highlighted row, else the only checked row; two or more checked
        /// rows with none highlighted lead to the prompt instead.
        /// </summary>
        private void BtnPrintSelectedSentRec_Click(object sender, RoutedEventArgs e)
        {
            // Without a stored branch, a new Branch with a fixed name and registration number
            // supplies the seller header.
            var activeBranch = _db.Branches.FirstOrDefault() ?? new Domain.Models.Branch { Name = "شركة نموذجية للبرمجيات", RegistrationNumber = "123456789" };

            var selectedFromGrid = DgSentReceipts.SelectedItem as StoredReceipt;
            if (selectedFromGrid == null)
            {
                var checkedItems = (DgSentReceipts.ItemsSource as IEnumerable<StoredReceipt>)?.Where(r => r.IsSelected).ToList();
                if (checkedItems != null && checkedItems.Count == 1)
                {
                    selectedFromGrid = checkedItems[0];
                }
            }

            if (selectedFromGrid == null)
            {
                AppMessageBox.Show("يرجى اختيار إيصال من الجدول لطباعته.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Domain.Models.Receipt? receipt = null;
            if (!string.IsNullOrWhiteSpace(selectedFromGrid.RawJson))
            {
                try
                {
                    receipt = JsonSerializer.Deserialize<Domain.Models.Receipt>(selectedFromGrid.RawJson);
                }
                catch { }
            }

            // Unparseable RawJson is ignored silently and the receipt is rebuilt from stored
            // fields. Unlike the send path, this version keeps the stored Uuid, formats the date
            // in local time without seconds, and has no tax entries.
            if (receipt == null)
            {
                // Fallback synthesis from discrete database fields if RawJson is empty
                receipt = new Domain.Models.Receipt
                {
                    Header = new Domain.Models.ReceiptHeader
                    {
                        ReceiptNumber = selectedFromGrid.ReceiptNumber,
                        DateTimeIssued = selectedFromGrid.DateTimeIssued.ToString("yyyy-MM-dd HH:mm"),
                        Uuid = selectedFromGrid.Uuid
                    },
                    Seller = new Domain.Models.ReceiptSeller
                    {
                        Rin = selectedFromGrid.SellerRin,
                        CompanyTradeName = activeBranch.Name,
                        BranchCode = activeBranch.BranchId
                    },
                    Buyer = new Domain.Models.ReceiptBuyer
                    {
                        Name = selectedFromGrid.BuyerName
                    },
                    TotalSales = selectedFromGrid.TotalSales,
                    NetAmount = selectedFromGrid.NetAmount,
                    TotalAmount = selectedFromGrid.TotalAmount,
                    ItemData = new List<Domain.Models.ReceiptItemData>
                    {
                        new Domain.Models.ReceiptItemData
                        {
                            ItemCode = "EG-123456789-2001",
                            Description = "مبيعات نقطة البيع (POS)",
                            Quantity = 1,
                            UnitPrice = selectedFromGrid.NetAmount,
                            NetSale = selectedFromGrid.NetAmount,
                            Total = selectedFromGrid.TotalAmount
                        }
                    }
                };
            }

            try
            {
                // The stored QR code URL is passed separately from the receipt body.
                _printService.PrintReceipt(receipt, activeBranch, selectedFromGrid.QrCodeUrl);
            }
            catch (Exception ex)
            {
                AppMessageBox.Show($"خطأ أثناء طباعة الإيصال:\n{EtaErrorTranslator.Translate(ex.Message)}", "خطأ طباعة", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Exports what the grid holds, or every stored receipt when the grid has no ItemsSource;
        /// an empty set stops with a warning.
        /// </summary>
        private void BtnExportSentRecExcel_Click(object sender, RoutedEventArgs e)
        {
            var activeReceiptsToExport = DgSentReceipts.ItemsSource as IEnumerable<StoredReceipt> ?? _db.Receipts.ToList();
            if (!activeReceiptsToExport.Any())
            {
                AppMessageBox.Show("لا توجد إيصالات متاحة للتصدير.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The default file name carries today's local date as yyyyMMdd.
            var saveDlg = new SaveFileDialog
            {
                Filter = "ملفات إكسيل (*.xlsx)|*.xlsx",
                FileName = $"سجل_إيصالات_الكاشير_{DateTime.Now:yyyyMMdd}.xlsx",
                Title = "تصدير سجل إيصالات الكاشير إلى ملف Excel"
            };

            if (saveDlg.ShowDialog() == true)
            {
                try
                {
                    _reportService.ExportSentReceiptsToExcel(activeReceiptsToExport, saveDlg.FileName);
                    if (AppMessageBox.Show("تم تصدير إيصالات الكاشير إلى إكسيل بنجاح!\nهل ترغب في فتح الملف الآن؟", "نجاح التصدير", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        // UseShellExecute lets the operating system open the .xlsx with its
                        // associated program, since the file itself is not an executable.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveDlg.FileName) { UseShellExecute = true });
                    }
                }
                catch (Exception ex)
                {
                    // Export errors show the raw exception message, not the translated one used by
                    // the other handlers.
                    AppMessageBox.Show($"تعذر تصدير الملف: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
