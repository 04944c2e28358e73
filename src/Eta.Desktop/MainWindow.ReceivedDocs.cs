/*
 * Handles the received purchase invoices tab of the main window: a filtered local view of stored
 * received documents, a sync from the tax authority's API into that store, Excel export, printing,
 * a details popup and official rejection. RefreshReceivedDocumentsList is the shared refresh step;
 * the filter buttons, a successful sync and a successful rejection all call it so the grid and the
 * totals cards reflect the database. Every network action first reads credentials from the first
 * Branch row, requests an access token, and only then calls the document endpoints. The rejection
 * flow relies on ShowInputPrompt to collect a reason before it contacts the authority.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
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
        /// <summary>
        /// Rebuilds the received invoices grid and the four summary cards from the local database,
        /// applying whichever date range and search text are currently set; a filter left empty
        /// adds no condition, so with nothing set every stored document is shown.
        /// </summary>
        private void RefreshReceivedDocumentsList()
        {
            // Any failure, such as the local database not being ready yet, is swallowed here,
            // which leaves the grid and the cards showing their previous values with no message.
            try
            {
                // Conditions are appended to an EF query, so all the filters run as one SQL query
                // when ToList is reached below.
                var query = _db.ReceivedDocuments.AsQueryable();

                // 1. جلب التواريخ
                if (DpReceivedFrom?.SelectedDate != null)
                {
                    // The From date is cut to midnight so that the whole first day is included.
                    var from = DpReceivedFrom.SelectedDate.Value.Date;
                    query = query.Where(d => d.DateTimeIssued >= from);
                }
                if (DpReceivedTo?.SelectedDate != null)
                {
                    // Pushing the To date to the last tick of the chosen day makes the range
                    // inclusive: picking day D gives D 23:59:59.9999999, so invoices issued late
                    // on D still match.
                    var to = DpReceivedTo.SelectedDate.Value.Date.AddDays(1).AddTicks(-1);
                    query = query.Where(d => d.DateTimeIssued <= to);
                }

                // 2. جلب البحث النصي (بالمعرّف، بالرقم الداخلي، برقم التسجيل الضريبي، أو بالاسم)
                var term = TxtSearchReceivedSupplier?.Text?.Trim();
                // One term is matched as a substring against the issuer name, the issuer tax id,
                // the internal number and the UUID, so any one hit keeps the row.
                if (!string.IsNullOrWhiteSpace(term))
                {
                    query = query.Where(d => d.IssuerName.Contains(term) ||
                                             d.IssuerId.Contains(term) ||
                                             d.InternalId.Contains(term) ||
                                             d.Uuid.Contains(term));
                }

                // Newest issued first; the list is also the source for the totals below, so the
                // cards always sum exactly what the grid shows.
                var finalDocs = query.OrderByDescending(d => d.DateTimeIssued).ToList();

                // 3. توزيع الفواتير المصفاة على جدول الحضر (Bindings)
                if (DgReceivedInvoices != null)
                {
                    // The grid is bound to a List of StoredReceivedDocument, and the export
                    // handler depends on that type to reuse the filtered rows.
                    DgReceivedInvoices.ItemsSource = finalDocs;
                }

                // 4. تحديث لوحة العدادات والمجاميع الخضراء المعلقة
                if (LblStatReceivedCount != null)
                    LblStatReceivedCount.Text = finalDocs.Count.ToString();

                // The gross, VAT and withholding sums come from the stored per-document fields,
                // formatted with two decimals.
                if (LblStatReceivedGross != null)
                    LblStatReceivedGross.Text = finalDocs.Sum(d => d.TotalSales).ToString("N2") + " EGP";

                if (LblStatReceivedVat != null)
                    LblStatReceivedVat.Text = finalDocs.Sum(d => d.VatAmount).ToString("N2") + " EGP";

                if (LblStatReceivedWht != null)
                    LblStatReceivedWht.Text = finalDocs.Sum(d => d.WhtAmount).ToString("N2") + " EGP";
            }
            catch (Exception)
            {
                // حماية الواجهة في حال تأخر إعداد قاعدة البيانات المحلية
            }
        }

        /// <summary>
        /// Only reapplies the current filter values; the controls themselves are read inside the
        /// refresh.
        /// </summary>
        private void BtnFilterReceived_Click(object sender, RoutedEventArgs e)
        {
            RefreshReceivedDocumentsList();
        }

        /// <summary>
        /// Clears both dates and the search text first, so that the refresh that follows shows
        /// every stored document.
        /// </summary>
        private void BtnResetReceivedFilter_Click(object sender, RoutedEventArgs e)
        {
            if (DpReceivedFrom != null) DpReceivedFrom.SelectedDate = null;
            if (DpReceivedTo != null) DpReceivedTo.SelectedDate = null;
            if (TxtSearchReceivedSupplier != null) TxtSearchReceivedSupplier.Text = "";
            RefreshReceivedDocumentsList();
        }

        /// <summary>
        /// Pulls received documents from the tax authority page by page and merges them into the
        /// local store: unseen documents are inserted with derived amounts, and known ones get
        /// their status and UUID brought up to date.
        /// </summary>
        private async void BtnFetchReceivedFromEta_Click(object sender, RoutedEventArgs e)
        {
            // Only the first Branch row is used for credentials, the tax registration number and
            // the environment.
            var branch = _db.Branches.FirstOrDefault();
            if (branch == null || string.IsNullOrWhiteSpace(branch.ClientId) || string.IsNullOrWhiteSpace(branch.ClientSecret))
            {
                // Only a super admin is taken to the settings tab; any other user just gets told
                // to contact one.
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

            try
            {
                // The button is disabled and relabelled while the awaits run so that a second
                // click cannot start an overlapping sync; the finally block undoes this.
                Mouse.OverrideCursor = Cursors.Wait;
                BtnFetchReceivedFromEta.IsEnabled = false;
                BtnFetchReceivedFromEta.Content = "⏳ جارٍ جلب فواتير المشتريات من الضرائب...";

                // Any EnvironmentType other than exactly "Production" falls back to the
                // preproduction environment.
                var env = branch.EnvironmentType == "Production" ? EtaEnvironment.Production : EtaEnvironment.Preproduction;
                var tokenRes = await _etaApi.GetInvoiceTokenAsync(branch.ClientId, branch.ClientSecret, env);

                // تصفية التواريخ والمدى
                DateTime? fromDate = DpReceivedFrom?.SelectedDate;
                // Unlike the local filter, the remote To date ends at 23:59:59 of the chosen day,
                // with whole-second precision.
                DateTime? toDate = DpReceivedTo?.SelectedDate;
                if (toDate.HasValue)
                {
                    toDate = toDate.Value.Date.AddDays(1).AddSeconds(-1);
                }

                int newCount = 0;
                int updatedCount = 0;
                // Paging stops at page 40, so one sync reads at most 40 × 50 = 2000 records from
                // the search endpoint.
                int pageNo = 1;
                int pageSize = 50;
                bool hasMore = true;
                int totalFetched = 0;

                while (hasMore && pageNo <= 40)
                {
                    var records = await _etaApi.SearchDocumentsAsync(
                        tokenRes.AccessToken,
                        branch.DocumentTypeVersion,
                        env,
                        branch.RegistrationNumber,
                        null, // ReceiverId
                        fromDate,
                        toDate,
                        "Received", // Direction
                        pageNo,
                        pageSize);

                    // بديل تلقائي: إذا لم ترجع المصلحة أي نتائج في الصفحة الأولى دون تحديد فترة، نسترجع أحدث الفواتير
                    if (!records.Any())
                    {
                        // The fallback applies only when the first page is empty and no dates were
                        // chosen; an empty later page, or any empty date-filtered search, ends the
                        // loop.
                        if (pageNo != 1 || fromDate.HasValue || toDate.HasValue)
                        {
                            break;
                        }

                        // The fallback reads a single page of recent documents, which can include
                        // ones this company issued itself.
                        records = await _etaApi.GetRecentDocumentsAsync(tokenRes.AccessToken, branch.DocumentTypeVersion, env, 1, pageSize);
                        // نتحقق يدويًا مما إذا كانت هذه الفواتير مرسلة لنا (مشتريات) أو مع فلتر الرقم الضريبي
                        if (!string.IsNullOrWhiteSpace(branch.RegistrationNumber))
                        {
                            // With a registration number set, the company's own issued documents
                            // are dropped, and a document is kept only when it names this company
                            // as receiver or has no receiver at all.
                            records = records.Where(r => r.IssuerId != branch.RegistrationNumber && (r.ReceiverId == branch.RegistrationNumber || string.IsNullOrWhiteSpace(r.ReceiverId))).ToList();
                        }
                    }

                    totalFetched += records.Count;

                    foreach (var rec in records)
                    {
                        // A record counts as already stored when its UUID matches, or when it has
                        // an internal number and both that number and the issuer id match a stored
                        // row; this lookup runs against the database once per record.
                        var existing = _db.ReceivedDocuments.FirstOrDefault(x => x.Uuid == rec.Uuid || (!string.IsNullOrEmpty(rec.InternalId) && x.InternalId == rec.InternalId && x.IssuerId == rec.IssuerId));
                        if (existing == null)
                        {
                            // فصل التواريخ
                            DateTime issued = DateTime.TryParse(rec.DateTimeIssued, out var parsedIssued) ? parsedIssued : DateTime.Now;
                            // Dates that do not parse become the local current time rather than
                            // failing the whole sync.
                            DateTime? received = DateTime.TryParse(rec.DateTimeReceived, out var parsedReceived) ? parsedReceived : DateTime.Now;

                            // حسابات مالية
                            double calcNet = rec.NetAmount > 0 ? rec.NetAmount : rec.TotalSales;
                            // Amounts are derived from the API totals: with net 1000 and total
                            // 1140, VAT becomes 140 and withholding 1% gives 10; when the total is
                            // not above net, VAT is 0.
                            double calcVat = rec.Total > calcNet ? (rec.Total - calcNet) : 0;
                            double calcWht = calcNet * 0.01;

                            // Missing fields are filled with defaults: an internal number built
                            // from "ETA-" and up to the first 8 UUID characters, a generic
                            // supplier name, this branch as receiver, and "Valid" as status.
                            _db.ReceivedDocuments.Add(new StoredReceivedDocument
                            {
                                Uuid = rec.Uuid,
                                InternalId = !string.IsNullOrWhiteSpace(rec.InternalId) ? rec.InternalId : "ETA-" + rec.Uuid.Substring(0, Math.Min(8, rec.Uuid.Length)),
                                DocumentType = rec.DocumentTypeName ?? rec.TypeName ?? "I",
                                DateTimeIssued = issued,
                                DateTimeReceived = received,
                                IssuerId = rec.IssuerId,
                                IssuerName = !string.IsNullOrWhiteSpace(rec.IssuerName) ? rec.IssuerName : "مورد مسجل لدى مصلحة الضرائب",
                                ReceiverId = !string.IsNullOrWhiteSpace(rec.ReceiverId) ? rec.ReceiverId : branch.RegistrationNumber,
                                ReceiverName = !string.IsNullOrWhiteSpace(rec.ReceiverName) ? rec.ReceiverName : branch.Name,
                                TotalSales = rec.TotalSales > 0 ? rec.TotalSales : rec.Total,
                                TotalDiscount = rec.TotalDiscount,
                                NetAmount = calcNet,
                                VatAmount = calcVat,
                                WhtAmount = calcWht,
                                TotalAmount = rec.Total > 0 ? rec.Total : (calcNet + calcVat - calcWht),
                                Status = rec.Status ?? "Valid",
                                SyncedAt = DateTime.UtcNow
                            });
                            newCount++;
                        }
                        else
                        {
                            // Only a changed non-empty status or a UUID filled into an empty one
                            // counts as an update.
                            bool modified = false;
                            if (!string.IsNullOrWhiteSpace(rec.Status) && existing.Status != rec.Status)
                            {
                                existing.Status = rec.Status;
                                modified = true;
                            }
                            if (string.IsNullOrWhiteSpace(existing.Uuid) && !string.IsNullOrWhiteSpace(rec.Uuid))
                            {
                                existing.Uuid = rec.Uuid;
                                modified = true;
                            }

                            // SyncedAt is stamped on every matched row, but this alone does not
                            // increase updatedCount.
                            existing.SyncedAt = DateTime.UtcNow;
                            if (modified) updatedCount++;
                        }
                    }

                    // A short page means the end of the results; a full page of exactly 50 moves
                    // on to the next page.
                    if (records.Count < pageSize)
                    {
                        hasMore = false;
                    }
                    else
                    {
                        pageNo++;
                    }
                }

                // Changes are saved only when something was added or updated, so a sync where the
                // only change is a SyncedAt stamp writes nothing to the database.
                if (newCount > 0 || updatedCount > 0)
                {
                    await _db.SaveChangesAsync();
                    RefreshReceivedDocumentsList();
                    UpdateDashboardStats(); 
                }

                // The summary names the chosen date range when at least one date is set, otherwise
                // it says all previous periods.
                string dateRangeDesc = (fromDate.HasValue || toDate.HasValue) ? $"خلال الفترة المحددة ({fromDate:yyyy/MM/dd} إلى {toDate:yyyy/MM/dd})" : "لكافة الفترات السابقة";
                AppMessageBox.Show(
                    $"اكتملت مزامنة فواتير المشتريات المستلمة من مصلحة الضرائب المصرية {dateRangeDesc} بنجاح!\n\n" +
                    $"• إجمالي الفواتير المسترجعة من المصلحة: {totalFetched}\n" +
                    $"• عدد الفواتير الجديدة المضافة: {newCount}\n" +
                    $"• عدد الفواتير المحدثة حالتها: {updatedCount}",
                    "مزامنة فواتير المشتريات مكتملة", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The raw exception message goes through EtaErrorTranslator before it is shown to
                // the user.
                var translated = Eta.Core.Validation.EtaErrorTranslator.Translate(ex.Message);
                AppMessageBox.Show("حدث خطأ أثناء الاتصال بمصلحة الضرائب لجلب فواتير المشتريات:\n\n" + translated, "خطأ في المزامنة", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success, on failure and on the early break alike, restoring the cursor
                // and the button text.
                Mouse.OverrideCursor = null;
                BtnFetchReceivedFromEta.IsEnabled = true;
                BtnFetchReceivedFromEta.Content = "📥 جلب فواتير المشتريات من الضرائب";
            }
        }

        /// <summary>
        /// Exports whatever the grid currently shows, so the active filters carry over into the
        /// file.
        /// </summary>
        private void BtnExportReceivedExcel_Click(object sender, RoutedEventArgs e)
        {
            // When the grid has not been bound yet, or its source is not a StoredReceivedDocument
            // sequence, every stored document is exported instead.
            var list = DgReceivedInvoices.ItemsSource as IEnumerable<StoredReceivedDocument>
                      ?? _db.ReceivedDocuments.ToList();

            if (!list.Any())
            {
                AppMessageBox.Show("لا توجد فواتير مشتريات متاحة للتصدير.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "ملفات إكسيل (*.xlsx)|*.xlsx",
                FileName = $"فواتير_المشتريات_المستلمة_ETA_{DateTime.Now:yyyyMMdd}.xlsx",
                Title = "تصدير فواتير المشتريات المستلمة إلى ملف Excel"
            };

            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // closing the dialog as no export.
            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    _reportService.ExportReceivedInvoicesToExcel(list, saveFileDialog.FileName);
                    var result = AppMessageBox.Show($"تم تصدير فواتير المشتريات إلى إكسيل بنجاح!\nهل ترغب في فتح الملف الآن؟", "نجاح التصدير", MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (result == MessageBoxResult.Yes)
                    {
                        // UseShellExecute hands the file to whatever program Windows has
                        // associated with .xlsx.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
                    }
                }
                catch (Exception ex)
                {
                    AppMessageBox.Show("تعذر تصدير الملف: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Prints the single selected grid row through the print service, together with the branch
        /// header data.
        /// </summary>
        private void BtnPrintReceivedDoc_Click(object sender, RoutedEventArgs e)
        {
            var selected = DgReceivedInvoices.SelectedItem as StoredReceivedDocument;
            if (selected == null)
            {
                AppMessageBox.Show("يرجى تحديد فاتورة مشتريات من الجدول أولاً للطباعة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Without any stored branch, a placeholder Branch is built in memory only for this
            // printout and is never saved.
            var branch = _db.Branches.FirstOrDefault() ?? new Branch { Name = "شركة نموذجية للتجارة", RegistrationNumber = "113355779" };

            // طباعة المستند عبر خدمة الطباعة
            _printService.PrintReceivedInvoice(selected, branch);
        }

        /// <summary>
        /// Shows the stored fields of the selected row in a message box; nothing is recalculated
        /// here.
        /// </summary>
        private void BtnViewReceivedDetails_Click(object sender, RoutedEventArgs e)
        {
            var selected = DgReceivedInvoices.SelectedItem as StoredReceivedDocument;
            if (selected == null)
            {
                AppMessageBox.Show("يرجى تحديد فاتورة مشتريات من الجدول أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            AppMessageBox.Show(
                $"معلومات فاتورة المشتريات المستلمة من منظومة مصلحة الضرائب:\n\n" +
                $"• معرّف الفاتورة (UUID): {selected.Uuid}\n" +
                $"• الرقم الداخلي للمورد: {selected.InternalId}\n" +
                $"• اسم الشركة الموردة: {selected.IssuerName}\n" +
                $"• رقم التسجيل الضريبي للمورد: {selected.IssuerId}\n" +
                $"• تاريخ ووقت الإصدار: {selected.DateTimeIssued:yyyy-MM-dd HH:mm}\n" +
                $"• إجمالي المشتريات قبل الخصم: {selected.TotalSales:N2} EGP\n" +
                $"• الخصم التجاري: {selected.TotalDiscount:N2} EGP\n" +
                $"• صافي الوعاء الخاضع: {selected.NetAmount:N2} EGP\n" +
                $"• ضريبة القيمة المضافة المحسوبة (14%): {selected.VatAmount:N2} EGP\n" +
                $"• خصم تحت حساب الضريبة (1% T4): {selected.WhtAmount:N2} EGP\n" +
                $"• المبلغ الإجمالي المستحق: {selected.TotalAmount:N2} EGP\n" +
                $"• حالة الاعتماد لدى المصلحة: {selected.Status}\n" +
                $"• تاريخ آخر مزامنة: {selected.SyncedAt:yyyy-MM-dd HH:mm}",
                "تفاصيل فاتورة المشتريات المعتمدة", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Sends an official rejection for the selected received document and, only after the API
        /// call succeeds, marks it Rejected locally.
        /// </summary>
        private async void BtnRejectReceivedDoc_Click(object sender, RoutedEventArgs e)
        {
            var selected = DgReceivedInvoices.SelectedItem as StoredReceivedDocument;
            if (selected == null)
            {
                AppMessageBox.Show("يرجى تحديد فاتورة مشتريات من الجدول لرفضها.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A locally Rejected document is never sent again.
            if (selected.Status == "Rejected")
            {
                AppMessageBox.Show("هذه الفاتورة تم رفضها بالفعل مسبقاً لدى مصلحة الضرائب.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // حساب المدة القانونية (72 ساعة)
            var elapsed = DateTime.Now - selected.DateTimeIssued;
            // Elapsed time is counted from the issue date against the local clock; past 72 hours
            // the user is warned but can still choose to proceed.
            if (elapsed.TotalHours > 72)
            {
                var msgRes = AppMessageBox.Show(
                    $"تنبيه قانوني:\nلقد مضى أكثر من 72 ساعة على إصدار هذه الفاتورة ({elapsed.TotalHours:F0} ساعة).\n" +
                    $"طبقاً لتعليمات مصلحة الضرائب المصرية، تنتهي المهلة القانونية لرفض المستند بعد 72 ساعة.\n" +
                    $"هل ترغب مع ذلك في محاولة إرسال طلب الرفض للمصلحة؟",
                    "تحذير المهلة القانونية (72 ساعة)", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (msgRes != MessageBoxResult.Yes) return;
            }

            // A null result (Cancel or closing the window) and a blank reason both stop the flow
            // before any network call.
            var reason = ShowInputPrompt("يرجى كتابة سبب رفض فاتورة المشتريات لإرساله رسمياً لمصلحة الضرائب:\n(مثال: خطأ في الأسعار أو الكميات المتفق عليها، أو عدم استلام البضاعة)", "رفض فاتورة المشتريات رسمياً لدى مصلحة الضرائب", "اختلاف في الكميات والأسعار المتفق عليها توريدياً");
            if (string.IsNullOrWhiteSpace(reason)) return;

            // Only ClientId is checked here; the secret is passed straight to the token request.
            var branch = _db.Branches.FirstOrDefault();
            if (branch == null || string.IsNullOrWhiteSpace(branch.ClientId))
            {
                AppMessageBox.Show("بيانات ربط المصلحة غير مكتملة في الإعدادات.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                var env = branch.EnvironmentType == "Production" ? EtaEnvironment.Production : EtaEnvironment.Preproduction;
                var tokenRes = await _etaApi.GetInvoiceTokenAsync(branch.ClientId, branch.ClientSecret, env);

                // استدعاء واجهة الرفض / الإلغاء لدى المصلحة
                await _etaApi.CancelOrRejectDocumentAsync(selected.Uuid, "rejected", reason, tokenRes.AccessToken, branch.DocumentTypeVersion, env);

                // تحديث الحالة محلياً في قاعدة البيانات المحلية
                selected.Status = "Rejected";
                // The status is saved only after CancelOrRejectDocumentAsync returns, so a failed
                // API call leaves the row unchanged in the database.
                await _db.SaveChangesAsync();

                RefreshReceivedDocumentsList();
                AppMessageBox.Show($"تم تسجيل وإرسال رفض فاتورة المشتريات (UUID: {selected.Uuid}) رسمياً لدى مصلحة الضرائب المصرية بنجاح!", "تم الرفض", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                var translated = Eta.Core.Validation.EtaErrorTranslator.Translate(ex.Message);
                AppMessageBox.Show("فشل إرسال طلب الرفض للمصلحة:\n\n" + translated, "خطأ في الرفض", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Builds a small modal right-to-left window in code with a message, a text box preset to
        /// defaultText and confirm and cancel buttons, and returns the trimmed text on confirm, or
        /// null on cancel or when the window is closed.
        /// </summary>
        private static string ShowInputPrompt(string message, string title, string defaultText = "")
        {
            var promptWindow = new Window
            {
                Title = title,
                Width = 500,
                Height = 230,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.NoResize,
                FlowDirection = FlowDirection.RightToLeft,
                FontFamily = new FontFamily("Segoe UI, Tahoma"),
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252))
            };

            var grid = new Grid { Margin = new Thickness(20) };
            // Three auto-height rows stack the message, the text box and the button row from top
            // to bottom.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var tb = new TextBlock { Text = message, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), FontWeight = FontWeights.SemiBold };
            Grid.SetRow(tb, 0);
            grid.Children.Add(tb);

            var txt = new TextBox { Text = defaultText, Height = 34, FontSize = 12, Margin = new Thickness(0, 0, 0, 16), VerticalContentAlignment = VerticalAlignment.Center };
            Grid.SetRow(txt, 1);
            grid.Children.Add(txt);

            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            var btnOk = new Button { Content = "تأكيد وإرسال الرفض", Height = 34, Width = 150, Margin = new Thickness(0, 0, 10, 0), Background = new SolidColorBrush(Color.FromRgb(239, 68, 68)), Foreground = Brushes.White, FontWeight = FontWeights.Bold };
            var btnCancel = new Button { Content = "إلغاء", Height = 34, Width = 80, Background = new SolidColorBrush(Color.FromRgb(100, 116, 139)), Foreground = Brushes.White };

            // result stays null unless the confirm handler runs, which is how callers tell a
            // cancel apart from a submitted reason.
            string? result = null;
            btnOk.Click += (s, e) => { result = txt.Text.Trim(); promptWindow.Close(); };
            btnCancel.Click += (s, e) => { promptWindow.Close(); };

            panel.Children.Add(btnOk);
            panel.Children.Add(btnCancel);
            Grid.SetRow(panel, 2);
            grid.Children.Add(panel);

            promptWindow.Content = grid;
            // ShowDialog blocks until one of the handlers or the title bar closes the window, so
            // result is final when it is returned.
            promptWindow.ShowDialog();

            return result;
        }
    }
}
