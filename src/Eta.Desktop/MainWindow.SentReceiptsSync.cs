/*
 * Reconciles locally stored sales invoices and POS receipts with the ETA service. The handlers
 * that contact the service take credentials and the environment from the first branch row.
 * Cancelling gets an invoice token, sends the cancel request, and only then marks the record
 * Cancelled and saves. Refreshing logs in as POS, updates statuses from the recent-receipts list
 * and from per-receipt detail queries, and saves once at the end. Fetching pages through a
 * date-filtered search, adding unknown receipts and updating known ones; the last handlers send
 * the chosen receipt to the return-receipt screen or to its official online copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Eta.Desktop.UI;
using Eta.Desktop.Services;
using Eta.Desktop.Services.Printing;
using Eta.Domain.Models;
using Eta.Domain.Enums;
using Eta.Infrastructure.Persistence;
using Eta.Core.Validation;

namespace Eta.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The guards run in a fixed order: a selected invoice, a UUID (only submitted invoices have
    /// one), a status that is not already Cancelled, and then an age check that only warns. The
    /// local status changes only after the remote cancel call returns without throwing, so a failed
    /// request leaves the record as it was.
    /// </summary>
    private async void BtnCancelSentInvOnEta_Click(object sender, RoutedEventArgs e)
    {
        if (DgSentInvoices.SelectedItem is not StoredDocument doc)
        {
            AppMessageBox.Show("يرجى اختيار فاتورة من الجدول لإلغائها.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(doc.Uuid))
        {
            AppMessageBox.Show("لا يمكن إلغاء فاتورة لم يتم إرسالها لمصلحة الضرائب بعد.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (doc.Status == "Cancelled")
        {
            AppMessageBox.Show("هذه الفاتورة تم إلغاؤها بالفعل مسبقاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The age is local now minus the stored issue time. An invoice issued 80 hours ago gives
        // 80 > 72, so the Yes/No warning appears and shows "80". At exactly 72 hours no warning
        // appears.
        var hoursSinceIssue = (DateTime.Now - doc.DateTimeIssued).TotalHours;
        if (hoursSinceIssue > 72)
        {
            var warnRes = AppMessageBox.Show($"تنبيه المهلة القانونية:\nمضى أكثر من 72 ساعة على إصدار الفاتورة ({hoursSinceIssue:F0} ساعة).\nهل ترغب مع ذلك في إرسال طلب الإلغاء لمصلحة الضرائب؟", "تحذير 72 ساعة", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (warnRes != MessageBoxResult.Yes) return;
        }

        string reason = ShowInputPrompt(
            "يرجى إدخال سبب إلغاء الفاتورة لإرساله رسمياً لمصلحة الضرائب:\n(مثال: خطأ في بيانات العميل أو إلغاء أمر التوريد)",
            "إلغاء فاتورة مبيعات معتمدة",
            "خطأ في بيانات أمر التوريد");

        // An empty or whitespace reason stops here, before any network call or cursor change.
        if (string.IsNullOrWhiteSpace(reason)) return;

        // Only the first branch row is used. A missing branch or blank ClientId returns with no
        // message, unlike the guards above.
        var branch = _db.Branches.FirstOrDefault();
        if (branch == null || string.IsNullOrWhiteSpace(branch.ClientId)) return;

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // Only the exact string "Production" selects production. Any other value, including
            // null, selects preproduction; the receipt handlers below follow the same rule.
            var environment = branch.EnvironmentType == "Production" ? EtaEnvironment.Production : EtaEnvironment.Preproduction;
            // Invoice cancellation uses the invoice credentials (ClientId/ClientSecret), not the
            // POS pair that the receipt handlers require.
            var tokenRes = await _etaApi.GetInvoiceTokenAsync(branch.ClientId, branch.ClientSecret, environment);

            await _etaApi.CancelOrRejectDocumentAsync(doc.Uuid, "cancelled", reason, tokenRes.AccessToken, branch.DocumentTypeVersion, environment);

            // "Cancelled" is the same literal checked by the earlier guard, so a second cancel
            // attempt on this record is blocked locally.
            doc.Status = "Cancelled";
            await _db.SaveChangesAsync();

            RefreshSentInvoicesList();
            UpdateDashboardStats();
            AppMessageBox.Show($"تم إلغاء الفاتورة ({doc.InternalId}) رسمياً لدى مصلحة الضرائب المصرية بنجاح!", "تم الإلغاء", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Failures from the token call, the cancel call or the save all land here. The message
            // text goes through EtaErrorTranslator before it is shown.
            AppMessageBox.Show("فشل إرسال طلب الإلغاء للمصلحة:\n" + EtaErrorTranslator.Translate(ex.Message), "خطأ في الإلغاء", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Clearing the override in finally restores the normal cursor on success, failure and
            // every exception path.
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Runs two passes over the tracked receipt entities: first a match against the 50 most recent
    /// remote receipts, then individual detail queries. Both passes only change tracked objects,
    /// and one save at the end persists everything.
    /// </summary>
    private async void BtnRefreshSentReceiptsFromEta_Click(object sender, RoutedEventArgs e)
    {
        var branch = _db.Branches.FirstOrDefault();
        // Both the POS client id and secret are required. A super admin is also taken to the
        // settings page, while other users only get the message.
        if (branch == null || string.IsNullOrWhiteSpace(branch.ClientIdPos) || string.IsNullOrWhiteSpace(branch.ClientSecretPos))
        {
            if (IsCurrentSuperAdmin())
            {
                AppMessageBox.Show("يرجى إدخال بيانات ربط نقاط البيع (ClientId & Secret POS) في الإعدادات أولاً للتحقق من المصلحة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                Nav_Click(NavSettings, new RoutedEventArgs());
            }
            else
            {
                AppMessageBox.Show("لم يتم ضبط بيانات ربط نقاط البيع (ClientId & Secret POS) بعد. يرجى مراجعة مدير النظام الأعلى (Super Admin) لضبط الإعدادات.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return;
        }

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            BtnRefreshSentReceiptsFromEta.IsEnabled = false;
            BtnRefreshSentReceiptsFromEta.Content = "⏳ جارٍ التحقق وتحديث الحالات...";

            var environment = branch.EnvironmentType == "Production" ? EtaEnvironment.Production : EtaEnvironment.Preproduction;
            // POS login also sends the device serial, the system version and a secondary secret
            // from the branch. The token it returns is reused for every call below.
            var posTokenRes = await _etaApi.AuthenticatePosAsync(branch.ClientIdPos, branch.ClientSecretPos, branch.SerialDevice, branch.SystemVersion, environment, branch.ClientSecretPos2);

            int updatedCount = 0;
            int checkedCount = 0;

            // Only page 1 with size 50 is read here, so older receipts are reached only through
            // the second pass.
            var recents = await _etaApi.GetRecentReceiptsAsync(posTokenRes.AccessToken, branch.DocumentTypeVersionPos, environment, 1, 50);
            foreach (var rec in recents)
            {
                // A local row matches on UUID or on receipt number equal to the remote InternalId,
                // and the first match wins. Remote records with no local match are ignored here;
                // only the fetch handler adds new rows.
                var dbMatch = _db.Receipts.FirstOrDefault(r => r.Uuid == rec.Uuid || r.ReceiptNumber == rec.InternalId);
                if (dbMatch != null)
                {
                    checkedCount++;
                    // The remote status replaces the local one whenever they differ. A local UUID
                    // is filled in only when it is blank and is never overwritten.
                    if (dbMatch.Status != rec.Status)
                    {
                        dbMatch.Status = rec.Status;
                        if (string.IsNullOrWhiteSpace(dbMatch.Uuid) && !string.IsNullOrWhiteSpace(rec.Uuid))
                        {
                            dbMatch.Uuid = rec.Uuid;
                        }
                        updatedCount++;
                    }
                }
            }

            // Checked rows come from the grid's current items when they are StoredReceipt objects;
            // otherwise every stored receipt is loaded and filtered.
            var selectedReceipts = (DgSentReceipts.ItemsSource as IEnumerable<StoredReceipt> ?? _db.Receipts.ToList())
                .Where(r => r.IsSelected)
                .ToList();

            // With nothing checked, the pass falls back to at most 25 receipts that are still
            // Submitted, Pending or Draft and already have a UUID.
            var receiptsToCheck = selectedReceipts.Any()
                ? selectedReceipts
                : _db.Receipts
                    .Where(r => r.Status == "Submitted" || r.Status == "Pending" || r.Status == "Draft")
                    .Where(r => !string.IsNullOrWhiteSpace(r.Uuid))
                    .Take(25)
                    .ToList();

            foreach (var receipt in receiptsToCheck)
            {
                // Checked receipts without a UUID are skipped and are not counted as checked.
                if (!string.IsNullOrWhiteSpace(receipt.Uuid))
                {
                    checkedCount++;
                    var (status, error, _) = await _etaApi.GetReceiptDetailsAsync(receipt.Uuid, posTokenRes.AccessToken, branch.DocumentTypeVersionPos, environment);
                    // An empty status from the detail query leaves the receipt unchanged.
                    if (!string.IsNullOrWhiteSpace(status))
                    {
                        if (receipt.Status != status)
                        {
                            receipt.Status = status;
                            updatedCount++;
                        }
                        // A receipt going from Submitted to Invalid adds 2 to updatedCount. One
                        // that is already Invalid still adds 1, so its error message is rewritten
                        // and a save is triggered.
                        if (status == "Invalid" || status == "Rejected")
                        {
                            receipt.ErrorMessage = !string.IsNullOrWhiteSpace(error) ? error : "تم تصنيف الإيصال كغير صالح من مصلحة الضرائب.";
                            updatedCount++;
                        }
                        else if (status == "Valid")
                        {
                            // A Valid result clears any error message stored earlier.
                            receipt.ErrorMessage = null;
                        }
                    }
                }
            }

            // The save, the dashboard update and the count summary happen only when something
            // changed. Otherwise the grid is still reloaded and a no-changes message is shown.
            if (updatedCount > 0)
            {
                await _db.SaveChangesAsync();
                RefreshSentReceiptsList();
                UpdateDashboardStats();
                AppMessageBox.Show($"تم التحقق بنجاح من منظومة مصلحة الضرائب المصرية ({branch.EnvironmentType})!\n\n" +
                                   $"• عدد الإيصالات التي تم فحصها: {checkedCount}\n" +
                                   $"• عدد الإيصالات التي تم تحديث حالاتها: {updatedCount}",
                                   "تحديث حالات الإيصالات", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                RefreshSentReceiptsList();
                AppMessageBox.Show("تم الاتصال بنجاح بمنظومة مصلحة الضرائب المصرية (" + branch.EnvironmentType + ") وتدقيق الإيصالات.\n\nكافة حالات الإيصالات مطابقة ومحدثة ولا توجد تغييرات معلقة.",
                                   "مزامنة الإيصالات", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("تعذر التحقق وتحديث حالات الإيصالات من مصلحة الضرائب:\n" + EtaErrorTranslator.Translate(ex.Message), "خطأ في الاتصال", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
            BtnRefreshSentReceiptsFromEta.IsEnabled = true;
            BtnRefreshSentReceiptsFromEta.Content = "🌐 استعلام وتحديث الحالات";
        }
    }

    /// <summary>
    /// Downloads receipts from the service, optionally limited to the date pickers' range, and
    /// merges them into the local table by UUID or internal number.
    /// </summary>
    private async void BtnFetchSentReceiptsOvertimeFromEta_Click(object sender, RoutedEventArgs e)
    {
        var branch = _db.Branches.FirstOrDefault();
        if (branch == null || string.IsNullOrWhiteSpace(branch.ClientIdPos) || string.IsNullOrWhiteSpace(branch.ClientSecretPos))
        {
            if (IsCurrentSuperAdmin())
            {
                AppMessageBox.Show("يرجى إدخال وتأكيد بيانات ربط نقاط البيع (ClientId & Secret POS) في الإعدادات أولاً للجلب من مصلحة الضرائب.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                Nav_Click(NavSettings, new RoutedEventArgs());
            }
            else
            {
                AppMessageBox.Show("لم يتم ضبط بيانات ربط نقاط البيع (ClientId & Secret POS) بعد. يرجى مراجعة مدير النظام الأعلى (Super Admin) لضبط الإعدادات.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return;
        }

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            BtnFetchSentReceiptsOvertimeFromEta.IsEnabled = false;
            BtnFetchSentReceiptsOvertimeFromEta.Content = "⏳ جارٍ جلب الإيصالات التاريخية...";

            var environment = branch.EnvironmentType == "Production" ? EtaEnvironment.Production : EtaEnvironment.Preproduction;
            var posTokenRes = await _etaApi.AuthenticatePosAsync(branch.ClientIdPos, branch.ClientSecretPos, branch.SerialDevice, branch.SystemVersion, environment, branch.ClientSecretPos2);

            // A missing picker or an empty date leaves that side of the range open.
            var fromDate = DpSentRecFrom?.SelectedDate;
            var toDate = DpSentRecTo?.SelectedDate;
            // The end date is widened to the last second of the chosen day: midnight of a picked
            // day becomes 23:59:59 of that same day, so receipts issued during it are included.
            if (toDate.HasValue)
                toDate = toDate.Value.Date.AddDays(1).AddSeconds(-1);

            int newCount = 0;
            int updatedCount = 0;
            int pageNo = 1;
            int pageSize = 50;
            bool hasMore = true;
            int totalFetched = 0;

            // Paging stops after 40 pages of 50, which caps one run at 2000 records.
            while (hasMore && pageNo <= 40)
            {
                var pageRecords = await _etaApi.SearchReceiptsAsync(posTokenRes.AccessToken, branch.DocumentTypeVersionPos, environment, fromDate, toDate, pageNo, pageSize);
                if (!pageRecords.Any())
                {
                    // An empty page ends the loop unless it is the first page and no dates were
                    // set. In that case one page of recent receipts is used instead and processed
                    // like a search page.
                    if (pageNo != 1 || fromDate.HasValue || toDate.HasValue)
                        break;

                    pageRecords = await _etaApi.GetRecentReceiptsAsync(posTokenRes.AccessToken, branch.DocumentTypeVersionPos, environment, 1, pageSize);
                }

                totalFetched += pageRecords.Count;

                foreach (var rec in pageRecords)
                {
                    // The InternalId comparison is skipped when the remote id is empty, so a blank
                    // id cannot match local receipts that have blank numbers.
                    var existing = _db.Receipts.FirstOrDefault(r => r.Uuid == rec.Uuid || (!string.IsNullOrEmpty(rec.InternalId) && r.ReceiptNumber == rec.InternalId));
                    if (existing == null)
                    {
                        // An issue date that cannot be parsed is replaced by the current local
                        // time, and that time is also used as CreatedAt.
                        var issuedDt = DateTime.TryParse(rec.DateTimeIssued, out var parsedDt) ? parsedDt : DateTime.Now;

                        // Defaults for a new row: a missing InternalId gives "REC-" plus up to 8
                        // characters of the UUID, and a missing status gives Valid. With
                        // TotalSales 0, NetAmount 0 and Total 114, all three amounts become 114.
                        _db.Receipts.Add(new StoredReceipt
                        {
                            Uuid = rec.Uuid,
                            ReceiptNumber = !string.IsNullOrWhiteSpace(rec.InternalId) ? rec.InternalId : "REC-" + rec.Uuid.Substring(0, Math.Min(8, rec.Uuid.Length)),
                            ReceiptType = rec.TypeName == "R" || rec.DocumentTypeName == "R" ? "R" : "S",
                            DateTimeIssued = issuedDt,
                            SellerRin = branch.RegistrationNumber,
                            BuyerId = rec.ReceiverId ?? "",
                            BuyerName = !string.IsNullOrWhiteSpace(rec.ReceiverName) ? rec.ReceiverName : "مستهلك نهائي (POS)",
                            TotalSales = rec.TotalSales > 0 ? rec.TotalSales : rec.Total,
                            NetAmount = rec.NetAmount > 0 ? rec.NetAmount : rec.Total,
                            TotalAmount = rec.Total > 0 ? rec.Total : rec.TotalSales,
                            Status = !string.IsNullOrWhiteSpace(rec.Status) ? rec.Status : "Valid",
                            CreatedAt = issuedDt
                        });
                        newCount++;
                    }
                    else
                    {
                        // Only a non-empty remote status overwrites the local one, and a UUID is
                        // filled in only when blank. Each receipt adds at most 1 to updatedCount,
                        // however many fields change.
                        bool changed = false;
                        if (!string.IsNullOrWhiteSpace(rec.Status) && existing.Status != rec.Status)
                        {
                            existing.Status = rec.Status;
                            changed = true;
                        }
                        if (string.IsNullOrWhiteSpace(existing.Uuid) && !string.IsNullOrWhiteSpace(rec.Uuid))
                        {
                            existing.Uuid = rec.Uuid;
                            changed = true;
                        }
                        if (changed)
                        {
                            updatedCount++;
                        }
                    }
                }

                // A short page ends paging and a full page requests the next one. For example, 120
                // records take three calls (50, 50, 20), and exactly 100 records take a third call
                // that returns an empty page and breaks.
                if (pageRecords.Count < pageSize)
                {
                    hasMore = false;
                }
                else
                {
                    pageNo++;
                }
            }

            // Everything is saved in one call after paging ends. An exception during paging skips
            // this save and the summary.
            if (newCount > 0 || updatedCount > 0)
            {
                await _db.SaveChangesAsync();
                RefreshSentReceiptsList();
                UpdateDashboardStats();
            }

            // With only one date set, the missing side formats as empty text in the period
            // description.
            string periodStr = (fromDate.HasValue || toDate.HasValue)
                ? $"خلال الفترة المحددة ({fromDate:yyyy/MM/dd} إلى {toDate:yyyy/MM/dd})"
                : "لكافة الفترات السابقة";

            AppMessageBox.Show($"تم فحص وجلب الإيصالات الصادرة من منظومة مصلحة الضرائب {periodStr} بنجاح:\n\n" +
                               $"• إجمالي الإيصالات المسترجعة من المصلحة: {totalFetched}\n" +
                               $"• إيصالات جديدة تمت إضافتها: {newCount}\n" +
                               $"• إيصالات حالية تم تحديث حالاتها: {updatedCount}",
                               "اكتمال مزامنة وجلب الإيصالات من ETA", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("حدث خطأ أثناء جلب الإيصالات الصادرة من المصلحة:\n" + EtaErrorTranslator.Translate(ex.Message), "خطأ في الجلب", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
            BtnFetchSentReceiptsOvertimeFromEta.IsEnabled = true;
            BtnFetchSentReceiptsOvertimeFromEta.Content = "📥 جلب الإيصالات من الضرائب (ETA)";
        }
    }

    /// <summary>
    /// The toolbar button and the context menu item share one helper, so both follow the same
    /// selection rules.
    /// </summary>
    private void BtnCreateReturnReceipt_Click(object sender, RoutedEventArgs e)
    {
        CreateReturnReceiptFromSelection();
    }

    private void MenuItemCreateReturnReceipt_Click(object sender, RoutedEventArgs e)
    {
        CreateReturnReceiptFromSelection();
    }

    /// <summary>
    /// Takes the highlighted row first. Without one, it takes the only checked row; zero or several
    /// checked rows give the warning.
    /// </summary>
    private void CreateReturnReceiptFromSelection()
    {
        var selectedReceipt = DgSentReceipts.SelectedItem as StoredReceipt;
        if (selectedReceipt == null)
        {
            var checkedReceipts = (DgSentReceipts.ItemsSource as IEnumerable<StoredReceipt>)?.Where(d => d.IsSelected).ToList();
            if (checkedReceipts != null && checkedReceipts.Count == 1)
            {
                selectedReceipt = checkedReceipts[0];
            }
        }

        if (selectedReceipt == null)
        {
            AppMessageBox.Show("يرجى اختيار إيصال من الجدول أولاً لإصدار إشعار مردودات (إيصال مرتجع) له.",
                               "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The app navigates to the receipt screen before the fields are filled, and each field is
        // null-checked before it is set.
        Nav_Click(NavReceipt, new RoutedEventArgs());

        if (CmbReceiptDocType != null) CmbReceiptDocType.SelectedIndex = 1;
        // The original reference is the UUID when one exists, otherwise the local receipt number.
        if (TxtReceiptOriginalUuid != null) TxtReceiptOriginalUuid.Text = !string.IsNullOrWhiteSpace(selectedReceipt.Uuid) ? selectedReceipt.Uuid : selectedReceipt.ReceiptNumber;
        if (TxtReceiptReturnReason != null) TxtReceiptReturnReason.Text = $"مردودات مبيعات للإيصال رقم {selectedReceipt.ReceiptNumber}";

        AppMessageBox.Show($"تم تهيئة شاشة نقطة البيع لإصدار إيصال مردودات (Return Receipt - R) مرتبط بالإيصال الأصلي:\n\n" +
                           $"• رقم الإيصال الأصلي: {selectedReceipt.ReceiptNumber}\n" +
                           $"• معرّف الإيصال (UUID): {(!string.IsNullOrWhiteSpace(selectedReceipt.Uuid) ? selectedReceipt.Uuid : "غير محدد")}\n\n" +
                           $"يرجى إضافة الأصناف أو الكميات المرتجعة ثم الضغط على (حفظ وطباعة) أو (إرسال فوري إلى مصلحة الضرائب).",
                           "تهيئة إيصال المردودات", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnOpenEtaOfficialReceipt_Click(object sender, RoutedEventArgs e)
    {
        // Without a stored branch, an empty Branch is used, so an unset EnvironmentType is what
        // reaches the URL builder.
        var branch = _db.Branches.FirstOrDefault() ?? new Branch();
        var selectedReceipt = DgSentReceipts.SelectedItem as StoredReceipt;
        if (selectedReceipt == null)
        {
            var checkedReceipts = (DgSentReceipts.ItemsSource as IEnumerable<StoredReceipt>)?.Where(d => d.IsSelected).ToList();
            if (checkedReceipts != null && checkedReceipts.Count == 1)
            {
                selectedReceipt = checkedReceipts[0];
            }
        }

        if (selectedReceipt == null)
        {
            AppMessageBox.Show("يرجى اختيار إيصال من الجدول لعرض النسخة الرسمية على بوابة الضرائب.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A receipt without a UUID has no official copy to open, so the process stops before any
        // URL is built.
        if (string.IsNullOrWhiteSpace(selectedReceipt.Uuid))
        {
            AppMessageBox.Show("هذا الإيصال لا يحتوي على معرّف معتمد (UUID) من مصلحة الضرائب المصرية.\nيرجى إرسال الإيصال للمصلحة أولاً.",
                               "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // PrintService builds the address from the UUID, the environment and any stored QR
            // URL. Shell execution hands it to the system's default handler.
            string url = PrintService.GetOfficialReceiptShareUrl(selectedReceipt.Uuid, branch.EnvironmentType, selectedReceipt.QrCodeUrl);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Unlike the network handlers, this shows the raw exception message without going
            // through EtaErrorTranslator.
            AppMessageBox.Show("تعذر فتح رابط النسخة الرسمية للمصلحة:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
