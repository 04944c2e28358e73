/*
 * Code-behind for the report and settings tabs of the main window. Each report (VAT return, form
 * 41, sales and purchases analytics, POS daily Z) follows one pattern: a Generate handler reads
 * the tab's inputs, asks _reportService for a result, caches it in a _last… field and binds it to
 * the tab's controls. The Export and Print handlers reuse that cached result, generating it first
 * when the field is still null. The settings handler writes the form into the first Branch row,
 * saves it, refreshes the header badge and can start the product sync, which needs that saved
 * branch's client credentials.
 */
using Eta.Domain.Enums;
using Eta.Desktop.UI;
using Eta.Domain.Models;
using Eta.Infrastructure.Http;
using Eta.Infrastructure.Licensing;
using Eta.Core.Validation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Eta.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the VAT return for the chosen range and shows each figure as two-decimal text
        /// with an EGP suffix. The result is kept in _lastVatReturn so that Export and Print use
        /// these same numbers without querying again.
        /// </summary>
        private void BtnGenerateVatReturn_Click(object sender, RoutedEventArgs e)
        {
            // An empty picker falls back to the first day of the current month at midnight. An
            // empty end picker falls back to the current moment, time included, so on the 17th the
            // default range runs from the 1st 00:00 to now.
            var from = DpVatReturnFrom.SelectedDate ?? new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            var to = DpVatReturnTo.SelectedDate ?? DateTime.Now;
            // Only the first branch row is used, and it may be null when no branch has been saved
            // yet; that null is passed straight to the report service.
            var branch = _db.Branches.FirstOrDefault();

            _lastVatReturn = _reportService.GenerateVatReturn(from, to, branch);

            TxtVatReturnGrossSales.Text = $"{_lastVatReturn.SalesGrossAmount:N2} EGP";
            TxtVatReturnDiscountSales.Text = $"{_lastVatReturn.SalesDiscountAmount:N2} EGP";
            TxtVatReturnNetSales.Text = $"{_lastVatReturn.SalesNetAmount:N2} EGP";
            TxtVatReturnOutputVat.Text = $"{_lastVatReturn.OutputVatAmount:N2} EGP";
            TxtVatReturnWhtCust.Text = $"{_lastVatReturn.SalesWhtDeductedByCustomers:N2} EGP";

            TxtVatReturnGrossPurch.Text = $"{_lastVatReturn.PurchasesGrossAmount:N2} EGP";
            TxtVatReturnDiscountPurch.Text = $"{_lastVatReturn.PurchasesDiscountAmount:N2} EGP";
            TxtVatReturnNetPurch.Text = $"{_lastVatReturn.PurchasesNetAmount:N2} EGP";
            TxtVatReturnInputVat.Text = $"{_lastVatReturn.InputVatDeductible:N2} EGP";
            TxtVatReturnWhtSupp.Text = $"{_lastVatReturn.PurchasesWhtDeductedFromSuppliers:N2} EGP";

            // A credit balance means NetVatDue is negative, so Math.Abs shows it as a positive
            // amount under the credit label. For example, -1500 is displayed as "1,500.00 EGP" in
            // blue rather than as a negative due in red.
            if (_lastVatReturn.IsCreditBalance)
            {
                TxtVatReturnStatusLabel.Text = "رصيد دائن مسترد / مرحل للفترة القادمة (ضريبة مدخلات فائضة):";
                TxtVatReturnNetDue.Text = $"{Math.Abs(_lastVatReturn.NetVatDue):N2} EGP";
                TxtVatReturnNetDue.Foreground = new SolidColorBrush(Color.FromRgb(37, 99, 235)); // Blue for credit
            }
            else
            {
                TxtVatReturnStatusLabel.Text = "صافي ضريبة القيمة المضافة المستحقة للسداد للمصلحة:";
                TxtVatReturnNetDue.Text = $"{_lastVatReturn.NetVatDue:N2} EGP";
                TxtVatReturnNetDue.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38)); // Red for due
            }

            // The withholding figure payable is shown in both branches, independent of the
            // credit/due outcome above.
            TxtVatReturnWhtPayable.Text = $"{_lastVatReturn.NetWhtPayableToEta:N2} EGP";
        }

        private void BtnExportVatReturnExcel_Click(object sender, RoutedEventArgs e)
        {
            // Generating on demand lets Export work before the user has pressed Generate; it then
            // uses the picker values or their defaults.
            if (_lastVatReturn == null) BtnGenerateVatReturn_Click(sender, e);

            // The suggested file name embeds the return's from/to dates as yyyyMMdd. The
            // null-conditional keeps the name buildable even if no result exists.
            var sfd = new SaveFileDialog
            {
                Filter = "ملفات إكسيل (*.xlsx)|*.xlsx",
                FileName = $"إقرار_ضريبة_القيمة_المضافة_نموذج10_{_lastVatReturn?.FromDate:yyyyMMdd}_{_lastVatReturn?.ToDate:yyyyMMdd}.xlsx",
                Title = "تصدير إقرار ضريبة القيمة المضافة نموذج 10"
            };

            // _lastVatReturn is checked again after the dialog, so nothing is written when it is
            // still null. Export failures, such as a locked or unwritable file, are caught and
            // shown with the exception message. Answering Yes opens the file through the shell's
            // default handler for .xlsx.
            if (sfd.ShowDialog() == true && _lastVatReturn != null)
            {
                try
                {
                    _reportService.ExportVatReturnToExcel(_lastVatReturn, sfd.FileName);
                    var res = AppMessageBox.Show("تم تصدير إقرار ضريبة القيمة المضافة بنجاح!\nهل ترغب في فتح الملف الآن؟", "نجاح", MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (res == MessageBoxResult.Yes)
                    {
                        Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
                    }
                }
                catch (Exception ex)
                {
                    AppMessageBox.Show("تعذر تصدير الإقرار: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnPrintVatReturn_Click(object sender, RoutedEventArgs e)
        {
            // Same lazy-generate step as Export, then printing only proceeds when a result exists.
            if (_lastVatReturn == null) BtnGenerateVatReturn_Click(sender, e);

            if (_lastVatReturn != null)
            {
                // When no branch row exists, an in-memory Branch with fixed header values is used
                // for the printout only. It is never added to _db, so nothing is saved.
                var branch = _db.Branches.FirstOrDefault() ?? new Branch { Name = "مؤسسة النموذج التجارية", RegistrationNumber = "113355779" };
                _printService.PrintVatReturnReport(_lastVatReturn, branch);
            }
        }

        /// <summary>
        /// Builds the quarterly withholding form 41 and binds its lines to the grid. The quarter is
        /// the combo index plus one, so index 0 gives quarter 1, and no selection (index -1) gives
        /// 0.
        /// </summary>
        private void BtnGenerateWht41_Click(object sender, RoutedEventArgs e)
        {
            var quarter = CmbWhtQuarter.SelectedIndex + 1;
            // The year stays at this default unless the selected combo item's content parses as an
            // integer.
            int year = 2026;
            if (CmbWhtYear.SelectedItem is ComboBoxItem item && int.TryParse(item.Content.ToString(), out int parsedYear))
            {
                year = parsedYear;
            }

            var branch = _db.Branches.FirstOrDefault();
            _lastWht41 = _reportService.GenerateWhtForm41(quarter, year, branch);

            DgWht41Lines.ItemsSource = _lastWht41.Lines;
            TxtWht41TotalWithheld.Text = $"{_lastWht41.TotalTaxWithheld:N2} EGP";
        }

        private void BtnExportWht41Excel_Click(object sender, RoutedEventArgs e)
        {
            // Lazy generation uses whatever quarter and year the combos hold at that moment. The
            // file name uses the cached result's Quarter and Year, not the combos, so both come
            // from the same report.
            if (_lastWht41 == null) BtnGenerateWht41_Click(sender, e);

            var sfd = new SaveFileDialog
            {
                Filter = "ملفات إكسيل (*.xlsx)|*.xlsx",
                FileName = $"نموذج_41_ضرائب_الربع_{_lastWht41?.Quarter}_{_lastWht41?.Year}.xlsx",
                Title = "تصدير بيان نموذج 41 ضرائب ربع السنوي"
            };

            if (sfd.ShowDialog() == true && _lastWht41 != null)
            {
                try
                {
                    _reportService.ExportWhtForm41ToExcel(_lastWht41, sfd.FileName);
                    var res = AppMessageBox.Show("تم تصدير بيان نموذج 41 ضرائب بنجاح!\nهل ترغب في فتح الملف الآن؟", "نجاح", MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (res == MessageBoxResult.Yes)
                    {
                        Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
                    }
                }
                catch (Exception ex)
                {
                    AppMessageBox.Show("تعذر تصدير النموذج: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnPrintWht41_Click(object sender, RoutedEventArgs e)
        {
            if (_lastWht41 == null) BtnGenerateWht41_Click(sender, e);

            if (_lastWht41 != null)
            {
                // Same unsaved fallback branch as the VAT print, used only for the printed header.
                var branch = _db.Branches.FirstOrDefault() ?? new Branch { Name = "مؤسسة النموذج التجارية", RegistrationNumber = "113355779" };
                _printService.PrintWhtForm41Report(_lastWht41, branch);
            }
        }

        /// <summary>
        /// Uses the same default range as the VAT return (start of current month to now). It stores
        /// the result for export and shows the customer summaries with grand totals.
        /// </summary>
        private void BtnGenerateSalesAnalytics_Click(object sender, RoutedEventArgs e)
        {
            var from = DpSalesFrom.SelectedDate ?? new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            var to = DpSalesTo.SelectedDate ?? DateTime.Now;

            _lastSalesAnalytics = _reportService.GenerateSalesAnalytics(from, to);

            DgSalesAnalytics.ItemsSource = _lastSalesAnalytics.CustomerSummaries;
            TxtSalesTotalGross.Text = $"{_lastSalesAnalytics.GrandTotalSales:N2} EGP";
            TxtSalesTotalVat.Text = $"{_lastSalesAnalytics.GrandTotalVat:N2} EGP";
        }

        private void BtnExportSalesAnalyticsExcel_Click(object sender, RoutedEventArgs e)
        {
            if (_lastSalesAnalytics == null) BtnGenerateSalesAnalytics_Click(sender, e);

            // Unlike the VAT and form 41 exports, this file name carries today's date rather than
            // the report's range.
            var sfd = new SaveFileDialog
            {
                Filter = "ملفات إكسيل (*.xlsx)|*.xlsx",
                FileName = $"تحليل_المبيعات_والعملاء_{DateTime.Now:yyyyMMdd}.xlsx",
                Title = "تصدير تحليل المبيعات والعملاء"
            };

            if (sfd.ShowDialog() == true && _lastSalesAnalytics != null)
            {
                try
                {
                    _reportService.ExportSalesAnalyticsToExcel(_lastSalesAnalytics, sfd.FileName);
                    var res = AppMessageBox.Show("تم تصدير تحليل المبيعات والعملاء بنجاح!\nهل ترغب في فتح الملف الآن؟", "نجاح", MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (res == MessageBoxResult.Yes)
                    {
                        Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
                    }
                }
                catch (Exception ex)
                {
                    AppMessageBox.Show("تعذر تصدير الملف: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Mirrors the sales analytics handler for purchases: supplier summaries in the grid, plus
        /// gross purchase and input VAT totals.
        /// </summary>
        private void BtnGeneratePurchasesAnalytics_Click(object sender, RoutedEventArgs e)
        {
            var from = DpPurchFrom.SelectedDate ?? new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            var to = DpPurchTo.SelectedDate ?? DateTime.Now;

            _lastPurchasesAnalytics = _reportService.GeneratePurchasesAnalytics(from, to);

            DgPurchasesAnalytics.ItemsSource = _lastPurchasesAnalytics.SupplierSummaries;
            TxtPurchTotalGross.Text = $"{_lastPurchasesAnalytics.GrandTotalPurchases:N2} EGP";
            TxtPurchTotalVat.Text = $"{_lastPurchasesAnalytics.GrandTotalInputVat:N2} EGP";
        }

        private void BtnExportPurchasesAnalyticsExcel_Click(object sender, RoutedEventArgs e)
        {
            if (_lastPurchasesAnalytics == null) BtnGeneratePurchasesAnalytics_Click(sender, e);

            // File name again dated with today, independent of the selected purchase range.
            var sfd = new SaveFileDialog
            {
                Filter = "ملفات إكسيل (*.xlsx)|*.xlsx",
                FileName = $"تحليل_المشتريات_والموردين_{DateTime.Now:yyyyMMdd}.xlsx",
                Title = "تصدير تحليل المشتريات والموردين"
            };

            if (sfd.ShowDialog() == true && _lastPurchasesAnalytics != null)
            {
                try
                {
                    _reportService.ExportPurchasesAnalyticsToExcel(_lastPurchasesAnalytics, sfd.FileName);
                    var res = AppMessageBox.Show("تم تصدير تحليل المشتريات والموردين بنجاح!\nهل ترغب في فتح الملف الآن؟", "نجاح", MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (res == MessageBoxResult.Yes)
                    {
                        Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
                    }
                }
                catch (Exception ex)
                {
                    AppMessageBox.Show("تعذر تصدير الملف: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Produces the daily Z report for the chosen day, defaulting to today. The current user's
        /// full name is passed and may be null when nobody is logged in. Receipt count and the
        /// sales, net, VAT and grand totals go to text blocks, and the receipts list goes to the
        /// grid.
        /// </summary>
        private void BtnGeneratePosDailyZ_Click(object sender, RoutedEventArgs e)
        {
            var reportDate = DpPosZDate.SelectedDate ?? DateTime.Now;
            var branch = _db.Branches.FirstOrDefault();

            _lastPosDailyZ = _reportService.GeneratePosDailyZReport(reportDate, branch, App.CurrentUser?.FullName);

            TxtPosZReceiptCount.Text = _lastPosDailyZ.ReceiptsCount.ToString();
            TxtPosZGrossSales.Text = $"{_lastPosDailyZ.TotalSales:N2} EGP";
            TxtPosZNetSales.Text = $"{_lastPosDailyZ.NetAmount:N2} EGP";
            TxtPosZVatAmount.Text = $"{_lastPosDailyZ.VatAmount:N2} EGP";
            TxtPosZGrandTotal.Text = $"{_lastPosDailyZ.TotalAmount:N2} EGP";

            DgPosDailyZReceipts.ItemsSource = _lastPosDailyZ.ReceiptsList;
        }

        private void BtnExportPosDailyZExcel_Click(object sender, RoutedEventArgs e)
        {
            // The file name is dated from the cached report's ReportDate, so a lazily generated
            // report and its file name share the same day.
            if (_lastPosDailyZ == null) BtnGeneratePosDailyZ_Click(sender, e);

            var sfd = new SaveFileDialog
            {
                Filter = "ملفات إكسيل (*.xlsx)|*.xlsx",
                FileName = $"تقرير_Z_اليومي_POS_{_lastPosDailyZ?.ReportDate:yyyyMMdd}.xlsx",
                Title = "تصدير تقرير Z اليومي لنقاط البيع"
            };

            if (sfd.ShowDialog() == true && _lastPosDailyZ != null)
            {
                try
                {
                    _reportService.ExportPosDailyZToExcel(_lastPosDailyZ, sfd.FileName);
                    var res = AppMessageBox.Show("تم تصدير تقرير Z اليومي بنجاح!\nهل ترغب في فتح الملف الآن؟", "نجاح", MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (res == MessageBoxResult.Yes)
                    {
                        Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
                    }
                }
                catch (Exception ex)
                {
                    AppMessageBox.Show("تعذر تصدير الملف: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnPrintPosDailyZ_Click(object sender, RoutedEventArgs e)
        {
            if (_lastPosDailyZ == null) BtnGeneratePosDailyZ_Click(sender, e);

            if (_lastPosDailyZ != null)
            {
                // This fallback branch carries a serial device value instead of a registration
                // number, and it is used for printing only, not saved.
                var branch = _db.Branches.FirstOrDefault() ?? new Branch { Name = "الفرع الرئيسي", SerialDevice = "POS-MAIN-001" };
                _printService.PrintPosDailyZReport(_lastPosDailyZ, branch);
            }
        }

        /// <summary>
        /// Reuses the first branch row or creates and tracks a new one, then copies the form fields
        /// into it. The tax number is always set equal to the trimmed registration number.
        /// Credentials and the token PIN are copied even when blank, which clears any stored value.
        /// </summary>
        private async void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            var branch = _db.Branches.FirstOrDefault();
            if (branch == null)
            {
                branch = new Branch();
                _db.Branches.Add(branch);
            }

            // Index 1 maps to Production; any other index, including no selection, stores
            // Preproduction.
            if (CmbSettingsEnvironment != null)
            {
                branch.EnvironmentType = CmbSettingsEnvironment.SelectedIndex == 1 ? "Production" : "Preproduction";
            }

            // A blank company name leaves the stored name unchanged, unlike the other text fields,
            // which are overwritten.
            if (!string.IsNullOrWhiteSpace(TxtSettingsCompanyName.Text))
                branch.Name = TxtSettingsCompanyName.Text.Trim();

            branch.RegistrationNumber = TxtSettingsRin.Text.Trim();
            branch.TaxNumber = branch.RegistrationNumber;
            branch.ActivityCode = TxtSettingsActivityCode.Text.Trim();
            branch.BranchId = TxtSettingsBranchId.Text.Trim();
            branch.ClientId = TxtSettingsClientId.Text.Trim();
            branch.ClientSecret = TxtSettingsClientSecret.Text.Trim();
            if (TxtSettingsClientSecret2 != null)
            {
                branch.ClientSecret2 = TxtSettingsClientSecret2.Text.Trim();
            }
            branch.TokenPin = TxtSettingsTokenPin.Text.Trim();

            // The two auto-sign checkboxes on other tabs are updated to match the saved setting,
            // so all three stay in step after saving.
            if (ChkSettingsAutoSignInvoices != null)
            {
                branch.AutoSignInvoiceOnSend = ChkSettingsAutoSignInvoices.IsChecked == true;
                if (ChkAutoSignInvoices != null) ChkAutoSignInvoices.IsChecked = branch.AutoSignInvoiceOnSend;
                if (ChkAutoSignSingleInvoice != null) ChkAutoSignSingleInvoice.IsChecked = branch.AutoSignInvoiceOnSend;
            }

            // The upper-cased key is only tested for being non-blank. When it is,
            // CheckAndApplyLicenseState(false) runs before the save.
            var newLicenseKey = TxtLicenseKey.Text.Trim().ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(newLicenseKey))
            {
                CheckAndApplyLicenseState(false);
            }

            // Changes are persisted before the clearing step and the header refresh below, so
            // those steps see the saved values.
            _db.SaveChanges();

            // Clear any pre-existing demo or seeded mock invoices ONLY if a valid real credentials/taxpayer RIN is saved
            if (!string.IsNullOrWhiteSpace(branch.ClientId) || 
                (branch.RegistrationNumber != "123456789" && !string.IsNullOrWhiteSpace(branch.RegistrationNumber)))
            {
                // Clearing runs when a client id is present, or when the registration number is
                // non-blank and differs from the compared literal. With an empty client id and
                // that literal as the RIN, nothing is cleared.
                ClearAllDemoAndMockupData(false);
            }

            // Header text and badge are rebuilt from the saved branch, using the same texts and
            // brushes as CmbSettingsEnvironment_SelectionChanged.
            TxtCompanySubtitle.Text = $"{branch.Name} | رقم التسجيل: {branch.RegistrationNumber} | SelriNia LTD";
            TxtEnv.Text = branch.EnvironmentType == "Production" ? "البيئة الفعلية (Production)" : "البيئة التجريبية (Preprod)";
            BadgeEnv.Background = branch.EnvironmentType == "Production"
                ? new SolidColorBrush(Color.FromRgb(22, 163, 74))
                : new SolidColorBrush(Color.FromRgb(2, 132, 199));

            // The sync offer appears only when both client id and secret are set, since
            // SyncProductsFromEtaAsync refuses to run without them. On Yes the sync shows its own
            // result message, so the plain confirmation is skipped.
            if (!string.IsNullOrWhiteSpace(branch.ClientId) && !string.IsNullOrWhiteSpace(branch.ClientSecret))
            {
                var res = AppMessageBox.Show("تم حفظ إعدادات الشركة بنجاح!\n\nهل ترغب في فحص الاتصال بالمنظومة ومزامنة أكواد وأصناف وسلع شركتك المسجلة لدى مصلحة الضرائب الآن تلقائياً؟", "تأكيد المزامنة", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (res == MessageBoxResult.Yes)
                {
                    await SyncProductsFromEtaAsync();
                }
                else
                {
                    AppMessageBox.Show("تم حفظ إعدادات الشركة بنجاح!", "تأكيد", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                AppMessageBox.Show("تم حفظ إعدادات الشركة بنجاح!", "تأكيد", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Previews the environment badge as soon as the selection changes, before anything is
        /// saved. The null guard matters because SelectionChanged can fire during XAML loading,
        /// before the named elements are assigned.
        /// </summary>
        private void CmbSettingsEnvironment_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (BadgeEnv == null || TxtEnv == null || CmbSettingsEnvironment == null) return;

            var isProduction = CmbSettingsEnvironment.SelectedIndex == 1;
            TxtEnv.Text = isProduction ? "البيئة الفعلية (Production)" : "البيئة التجريبية (Preprod)";
            BadgeEnv.Background = isProduction
                ? new SolidColorBrush(Color.FromRgb(22, 163, 74))
                : new SolidColorBrush(Color.FromRgb(2, 132, 199));
        }

        private async void BtnSyncEtaProducts_Click(object sender, RoutedEventArgs e)
        {
            await SyncProductsFromEtaAsync();
        }

        /// <summary>
        /// Re-reads the first branch from _db instead of the form, so only credentials already
        /// saved are used. Without them it warns; only a super admin is also taken to the settings
        /// tab.
        /// </summary>
        private async Task SyncProductsFromEtaAsync()
        {
            var branch = _db.Branches.FirstOrDefault();
            if (branch == null || string.IsNullOrWhiteSpace(branch.ClientId) || string.IsNullOrWhiteSpace(branch.ClientSecret))
            {
                if (IsCurrentSuperAdmin())
                {
                    AppMessageBox.Show("يرجى إدخال وتأكيد بيانات الربط (Client ID و Client Secret) في تبويب إعدادات المنظومة أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Nav_Click(NavSettings, new RoutedEventArgs());
                }
                else
                {
                    AppMessageBox.Show("لم يتم ضبط بيانات الربط بالضرائب بعد. يرجى مراجعة مدير النظام الأعلى (Super Admin) لضبط الإعدادات.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return;
            }

            try
            {
                // The wait cursor is set for the whole network operation and always cleared in
                // finally, including after a failure.
                Mouse.OverrideCursor = Cursors.Wait;
                var env = branch.EnvironmentType == "Production" ? EtaEnvironment.Production : EtaEnvironment.Preproduction;
                // The token is requested before any data is cleared, so a failed token request
                // throws into the catch and leaves existing records untouched. A failure during
                // the import itself happens after the clear.
                var tokenResp = await _etaApi.GetInvoiceTokenAsync(branch.ClientId, branch.ClientSecret, env);

                ClearAllDemoAndMockupData(false);

                // The returned count is the number of catalogue items added or updated, and it is
                // shown in the success message.
                int count = await ImportCatalogFromEtaPortalAsync(branch, tokenResp.AccessToken, env);

                AppMessageBox.Show(
                    $"✅ تمت مزامنة الأصناف والأكواد من منظومة الضرائب المصرية بنجاح!\n\n" +
                    $"• عدد الأصناف المحدثة/المضافة: {count}\n" +
                    $"• تم ربط وتحديث مسميات الأصناف، أكواد EGS/GS1، والضرائب الافتراضية المرتبطة بها.",
                    "تمت المزامنة بنجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Only the exception message is passed to EtaErrorTranslator, and its translated
                // text is what the user sees.
                string translated = EtaErrorTranslator.Translate(ex.Message);
                AppMessageBox.Show("فشل جلب الأصناف من منظومة الضرائب المصرية:\n\n" + translated, "خطأ في المزامنة", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }
    }
}
