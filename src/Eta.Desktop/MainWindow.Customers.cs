/*
 * Manages the customer directory and the license lock state of the main window. Add and edit go
 * through a modal CustomerDialog and are saved through the shared _db context.
 * RefreshCustomersList then reloads every customer sorted by name and rebinds the invoice combo
 * box, the receipt combo box (which leads with a synthetic cash-consumer entry at Id 0) and the
 * filtered grid. Search and type-filter changes rerun the same refresh once the window is
 * initialized. License handlers ask _licenseManager for the state and show or hide LockOverlay;
 * activation and cloud sync import settings through ApplyCloudEtaConfig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Eta.Desktop.UI;
using Eta.Domain.Models;
using Eta.Infrastructure.Persistence;
using Eta.Infrastructure.Licensing;

namespace Eta.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loads the customers once and feeds that one list to all three views, so they agree with each
    /// other. When selectCustomer is given, it wins over any previous selection in every control.
    /// Matching is by Id rather than by reference. Each control is checked for null and skipped if
    /// absent.
    /// </summary>
    private void RefreshCustomersList(Customer? selectCustomer = null)
    {
        try
        {
            var customers = _db.Customers.OrderBy(c => c.Name).ToList();

            if (CmbCustomers != null)
            {
                // Reads the old selection before ItemsSource is replaced, because replacing the
                // source can clear the selection.
                var prevId = (CmbCustomers.SelectedItem as Customer)?.Id;
                CmbCustomers.ItemsSource = customers;

                if (selectCustomer != null)
                {
                    CmbCustomers.SelectedItem = customers.FirstOrDefault(c => c.Id == selectCustomer.Id);
                }
                else if (prevId != null)
                {
                    // If the previously selected customer no longer exists, this falls back to the
                    // first customer. With an empty list both lookups return null and the box is
                    // left unselected.
                    CmbCustomers.SelectedItem = customers.FirstOrDefault(c => c.Id == prevId.Value) ?? customers.FirstOrDefault();
                }
                else if (customers.Any())
                {
                    CmbCustomers.SelectedIndex = 0;
                }
            }

            if (CmbReceiptCustomers != null)
            {
                // The synthetic entry has Id 0 and type P and exists only in this list; it is
                // never added to _db. Real customers follow it.
                var receiptCustomers = new List<Customer>
                {
                    new Customer { Id = 0, Name = "مستهلك نهائي (نقدي B2C)", CustomerType = "P", RegistrationNumber = "" }
                };
                receiptCustomers.AddRange(customers);
                
                var prevReceiptId = (CmbReceiptCustomers.SelectedItem as Customer)?.Id;
                CmbReceiptCustomers.ItemsSource = receiptCustomers;

                if (selectCustomer != null)
                {
                    CmbReceiptCustomers.SelectedItem = receiptCustomers.FirstOrDefault(c => c.Id == selectCustomer.Id);
                }
                else if (prevReceiptId != null && prevReceiptId.Value > 0)
                {
                    // The check prevReceiptId > 0 excludes the placeholder. A previous placeholder
                    // selection therefore drops to the else branch, which selects the placeholder
                    // again.
                    CmbReceiptCustomers.SelectedItem = receiptCustomers.FirstOrDefault(c => c.Id == prevReceiptId.Value) ?? receiptCustomers.FirstOrDefault();
                }
                else
                {
                    // Index 0 is always the placeholder, so this branch selects the cash-consumer
                    // entry.
                    CmbReceiptCustomers.SelectedIndex = 0;
                }
            }

            // Apply search & filter to DgCustomers
            var filteredCustomers = customers.AsEnumerable();

            // Filter index 0 means all types. Indexes 1, 2 and 3 map to the codes B, P and F,
            // which are compared ignoring case; any other index applies no filter.
            if (CmbCustomerTypeFilter != null && CmbCustomerTypeFilter.SelectedIndex > 0)
            {
                string? targetType = CmbCustomerTypeFilter.SelectedIndex switch
                {
                    1 => "B",
                    2 => "P",
                    3 => "F",
                    _ => null
                };
                if (!string.IsNullOrEmpty(targetType))
                {
                    filteredCustomers = filteredCustomers.Where(c => string.Equals(c.CustomerType, targetType, StringComparison.OrdinalIgnoreCase));
                }
            }

            if (TxtCustomerSearch != null && !string.IsNullOrWhiteSpace(TxtCustomerSearch.Text))
            {
                // For example, typing "  Abc " becomes "abc". That matches any customer whose
                // name, row code, registration number, phone, governate, city or street contains
                // it in any case, and null fields count as empty text.
                var query = TxtCustomerSearch.Text.Trim().ToLowerInvariant();
                filteredCustomers = filteredCustomers.Where(c =>
                    (c.Name ?? "").ToLowerInvariant().Contains(query) ||
                    (c.RowCode ?? "").ToLowerInvariant().Contains(query) ||
                    (c.RegistrationNumber ?? "").ToLowerInvariant().Contains(query) ||
                    (c.Phone ?? "").ToLowerInvariant().Contains(query) ||
                    (c.Governate ?? "").ToLowerInvariant().Contains(query) ||
                    (c.RegionCity ?? "").ToLowerInvariant().Contains(query) ||
                    (c.Street ?? "").ToLowerInvariant().Contains(query));
            }

            // Materializes the deferred filters once, so the grid, the selection lookup and the
            // count badge all use the same results.
            var filteredList = filteredCustomers.ToList();

            if (DgCustomers != null)
            {
                DgCustomers.ItemsSource = filteredList;
                // The grid selection is set only for an explicit selectCustomer. If that customer
                // was filtered out, the selection becomes null.
                if (selectCustomer != null)
                {
                    DgCustomers.SelectedItem = filteredList.FirstOrDefault(c => c.Id == selectCustomer.Id);
                }
            }

            if (TxtCustomersCountBadge != null)
            {
                // Shows the filtered count against the total, for example 3 of 40 after a search.
                TxtCustomersCountBadge.Text = $"العدد: {filteredList.Count} من أصل {customers.Count}";
            }
        }
        catch (Exception ex)
        {
            // Any failure in the query or the bindings is shown in a message box and is not
            // rethrown.
            AppMessageBox.Show($"خطأ أثناء استرجاع قائمة العملاء: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnAddCustomer_Click(object sender, RoutedEventArgs e)
    {
        // Strips "CUST-" from every row code and parses the rest in memory after AsEnumerable;
        // unparsable or null codes count as 0. Max takes the highest number, and DefaultIfEmpty
        // makes an empty table give 0. For example, CUST-007 and CUST-012 give 12, so the next
        // code is CUST-013. D3 pads to three digits, while 1000 and above print in full.
        var lastNo = _db.Customers.Select(c => c.RowCode).AsEnumerable().Select(code => int.TryParse(code?.Replace("CUST-", ""), out var n) ? n : 0).DefaultIfEmpty().Max();
        var nextCode = $"CUST-{lastNo + 1:D3}";
        var dlg = new CustomerDialog(null, nextCode)
        {
            Owner = this
        };

        if (dlg.ShowDialog() == true)
        {
            // SaveChanges runs before the refresh, so the reloaded list contains the new customer
            // and the refresh can select it by Id.
            var newCust = dlg.CustomerResult;
            _db.Customers.Add(newCust);
            _db.SaveChanges();

            RefreshCustomersList(newCust);
            AppMessageBox.Show($"تمت إضافة العميل ({newCust.Name}) بنجاح إلى دليل العملاء.", "نجاح العملية", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Same numbering, dialog and save as the add button, but also aimed at the invoice combo box.
    /// </summary>
    private void BtnQuickAddCustomer_Click(object sender, RoutedEventArgs e)
    {
        var lastNo = _db.Customers.Select(c => c.RowCode).AsEnumerable().Select(code => int.TryParse(code?.Replace("CUST-", ""), out var n) ? n : 0).DefaultIfEmpty().Max();
        var nextCode = $"CUST-{lastNo + 1:D3}";
        var dlg = new CustomerDialog(null, nextCode)
        {
            Owner = this
        };

        if (dlg.ShowDialog() == true)
        {
            var newCust = dlg.CustomerResult;
            _db.Customers.Add(newCust);
            _db.SaveChanges();

            RefreshCustomersList(newCust);
            
            // Select it in the cmbCustomers
            if (CmbCustomers != null)
            {
                // Sets the selection again through SelectedValue, after the refresh has already
                // selected the new customer by Id.
                CmbCustomers.SelectedValue = newCust.Id;
            }

            AppMessageBox.Show($"تمت إضافة العميل ({newCust.Name}) وتحديده تلقائياً للفاتورة الحالية.", "تمت الإضافة والتحديد", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void BtnEditCustomer_Click(object sender, RoutedEventArgs e)
    {
        if (DgCustomers.SelectedItem is not Customer selected)
        {
            AppMessageBox.Show("يرجى اختيار عميل من الجدول أولاً للقيام بتعديل بياناته.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Passes the selected instance with an empty code. No entity is added here; only
        // SaveChanges is called, so what gets saved is whatever the dialog changed on that
        // instance.
        var dlg = new CustomerDialog(selected, "")
        {
            Owner = this
        };

        if (dlg.ShowDialog() == true)
        {
            _db.SaveChanges();
            // Refreshing with the same instance keeps it selected by Id in all three views.
            RefreshCustomersList(selected);
            AppMessageBox.Show($"تم تحديث بيانات العميل ({selected.Name}) بنجاح.", "تم التحديث", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void DgCustomers_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DgCustomers.SelectedItem is Customer)
        {
            // Reuses the edit handler, which reads the grid selection again itself.
            BtnEditCustomer_Click(sender, e);
        }
    }

    private void BtnDeleteCustomer_Click(object sender, RoutedEventArgs e)
    {
        if (DgCustomers.SelectedItem is not Customer selected)
        {
            AppMessageBox.Show("يرجى اختيار العميل المراد حذفه من الجدول.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Usage is counted by receiver name, or by the registration number compared against
        // ReceiverId. The count only decides which confirmation text is shown; deletion is allowed
        // either way.
        var usedInDocs = _db.Documents.Count(d => d.ReceiverName == selected.Name || d.ReceiverId == selected.RegistrationNumber);
        if (usedInDocs > 0)
        {
            if (AppMessageBox.Show($"⚠️ تنبيه هام:\nالعميل ({selected.Name}) مسجل له عدد ({usedInDocs}) فاتورة سابقة في المنظومة.\n\nهل أنت متأكد من رغبتك في حذفه من دليل العملاء؟\n(لن تتأثر الفواتير المصدرة السابقة ولكن لن يظهر هذا العميل في القوائم الجديدة).", 
                "تأكيد حذف العميل", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
        }
        else
        {
            if (AppMessageBox.Show($"هل أنت متأكد من رغبتك في حذف العميل ({selected.Name}) من دليل العملاء نهائياً؟",
                "تأكيد حذف العميل", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // After removal the refresh runs with no selection. The combo boxes find that their old Id
        // is gone and fall back to the first entry.
        _db.Customers.Remove(selected);
        _db.SaveChanges();
        RefreshCustomersList();
        AppMessageBox.Show($"تم حذف العميل ({selected.Name}) بنجاح.", "تم الحذف", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void TxtCustomerSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips refreshes fired before initialization finishes, while _db or the grid may not be
        // ready yet.
        if (!_isInitialized || _db == null || DgCustomers == null) return;
        RefreshCustomersList(null);
    }

    private void CmbCustomerTypeFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isInitialized || _db == null || DgCustomers == null) return;
        RefreshCustomersList(null);
    }

    private void BtnExportCustomersExcel_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Exports what the grid currently shows, which is the filtered list, or every stored
            // customer if the grid has no source.
            var customerList = DgCustomers.ItemsSource as IEnumerable<Customer> ?? _db.Customers.ToList();
            if (!customerList.Any())
            {
                AppMessageBox.Show("لا توجد بيانات عملاء لتصديرها.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "ملف Excel CSV (*.csv)|*.csv",
                FileName = $"Aspect_Customers_Export_{DateTime.Now:yyyyMMdd_HHmm}.csv"
            };

            if (saveDialog.ShowDialog() == true)
            {
                // Doubles embedded quotes. Every field is then wrapped in quotes, so commas and
                // line breaks inside a value stay in one cell.
                string Csv(string? value) => (value ?? "").Replace("\"", "\"\"");

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("كود العميل,اسم العميل,نوع العميل,رقم التسجيل أو القومي,الهاتف,الدولة,المحافظة,المدينة,الشارع,رقم المبنى,الرمز البريدي");

                foreach (var c in customerList)
                {
                    sb.AppendLine($"\"{Csv(c.RowCode)}\",\"{Csv(c.Name)}\",\"{Csv(c.CustomerType)}\",\"{Csv(c.RegistrationNumber)}\",\"{Csv(c.Phone)}\",\"{Csv(c.Country)}\",\"{Csv(c.Governate)}\",\"{Csv(c.RegionCity)}\",\"{Csv(c.Street)}\",\"{Csv(c.BuildingNumber)}\",\"{Csv(c.PostalCode)}\"");
                }

                // Encoding.UTF8 writes a byte-order mark, which lets spreadsheet programs detect
                // UTF-8 for the Arabic headers and values.
                System.IO.File.WriteAllText(saveDialog.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                AppMessageBox.Show("تم تصدير قائمة العملاء بنجاح!", "تصدير البيانات", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("تعذر تصدير بيانات العملاء: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns the validator's verdict and updates the badge, the labels and the lock overlay to
    /// match. The key boxes are filled only when they are empty, so typed input is not overwritten.
    /// When the validator returns no license, the shown key comes from stored licenses ordered
    /// active first, then most recently checked.
    /// </summary>
    public bool CheckAndApplyLicenseState(bool isInitialLoad = false)
    {
        var (isAllowed, message, license) = _licenseManager.ValidateCurrentLicense();
        
        var displayLicense = license ?? _db.Licenses
            .OrderByDescending(l => l.IsActive)
            .ThenByDescending(l => l.LastCheckedAt)
            .FirstOrDefault();
            
        if (displayLicense != null && !string.IsNullOrWhiteSpace(displayLicense.LicenseKey))
        {
            if (string.IsNullOrWhiteSpace(TxtLicenseKey.Text))
            {
                TxtLicenseKey.Text = displayLicense.LicenseKey;
            }
            if (string.IsNullOrWhiteSpace(TxtOverlayLicenseKey.Text))
            {
                TxtOverlayLicenseKey.Text = displayLicense.LicenseKey;
            }
        }

        if (!isAllowed)
        {
            // License is not active, inactive, expired, or revoked! Lock the app!
            LockOverlay.Visibility = Visibility.Visible;
            TxtOverlayAlert.Text = message;
            TxtOverlayHardwareId.Text = _fingerprintService.GetHardwareId();

            BadgeLicense.Background = new SolidColorBrush(Color.FromRgb(220, 38, 38)); // Red
            // A returned license that is revoked or inactive shows the remotely-suspended text. A
            // missing license, or any other failure, shows the not-activated text.
            TxtLicenseStatus.Text = (license?.IsRevoked == true || license?.IsActive == false) ? "الترخيص: موقوف عن بُعد ✖" : "الترخيص: غير مفعّل ✖";
            LblCurrentLicenseStatus.Text = message;
            LblCurrentLicenseStatus.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
            // Expiry and last-check dates come only from the validator's license, not from the
            // display fallback, so a null license shows "---".
            LblCurrentLicenseExpiry.Text = license?.ExpiresAt.ToString("yyyy-MM-dd") ?? "---";
            LblCurrentLicenseHeartbeat.Text = license?.LastCheckedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "---";
            return false;
        }

        // License is active and verified offline! Unlock app!
        LockOverlay.Visibility = Visibility.Collapsed;
        BadgeLicense.Background = new SolidColorBrush(Color.FromRgb(22, 163, 74)); // Green
        TxtLicenseStatus.Text = "الترخيص: مفعّل (Aspect Cloud) ✔";
        LblCurrentLicenseStatus.Text = "مفعّل وسارٍ";
        LblCurrentLicenseStatus.Foreground = new SolidColorBrush(Color.FromRgb(22, 163, 74));
        // The same date formatting as the locked branch, with the last check converted to local
        // time.
        LblCurrentLicenseExpiry.Text = license?.ExpiresAt.ToString("yyyy-MM-dd") ?? "---";
        LblCurrentLicenseHeartbeat.Text = license?.LastCheckedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "---";
        return true;
    }

    private async Task CheckRemoteHeartbeatAsync()
    {
        // An empty server URL setting falls back to LicenseManager.DefaultServerBaseUrl, as it
        // does in the activation and sync handlers.
        string serverUrl = string.IsNullOrWhiteSpace(TxtSettingsServerUrl.Text) ? LicenseManager.DefaultServerBaseUrl : TxtSettingsServerUrl.Text.Trim();
        var (isAllowed, isActive, message) = await _licenseManager.CheckRemoteHeartbeatAsync(serverUrl);

        // Dispatcher.Invoke runs the UI updates on the window's dispatcher thread.
        Dispatcher.Invoke(() =>
        {
            bool statusChanged = CheckAndApplyLicenseState();
            // Shows the overlay with the server's message when the server disallows use or the
            // local check returns false. When the server disallows use, this overrides the local
            // check's decision to hide the overlay.
            if (!isAllowed || !statusChanged)
            {
                // Server returned that it is blocked/revoked or inactive, or the local license check failed
                LockOverlay.Visibility = Visibility.Visible;
                TxtOverlayAlert.Text = "⚠️ " + message;
            }
        });
    }

    private async void BtnActivateOnline_Click(object sender, RoutedEventArgs e)
    {
        string key = TxtLicenseKey.Text.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            UI.AppMessageBox.Show("يرجى إدخال مفتاح الترخيص.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string serverUrl = string.IsNullOrWhiteSpace(TxtSettingsServerUrl.Text) ? LicenseManager.DefaultServerBaseUrl : TxtSettingsServerUrl.Text.Trim();
        // On success with a cloud config, the config is imported first and its report is appended
        // to the message shown to the user.
        var (success, message, cloudConfig) = await _licenseManager.ActivateOnlineAsync(serverUrl, key, "عميل Aspect");

        if (success && cloudConfig != null)
        {
            string syncReport;
            ApplyCloudEtaConfig(cloudConfig, out syncReport);
            message += "\n\nتم استيراد إعدادات الربط الضريبي السحابية بنجاح:\n" + syncReport;
        }

        UI.AppMessageBox.Show(message, success ? "نجاح التفعيل" : "خطأ في التفعيل", 
            MessageBoxButton.OK, success ? MessageBoxImage.Information : MessageBoxImage.Error);

        // The heartbeat timer is started only when the reapplied license state returns true.
        if (CheckAndApplyLicenseState())
        {
            _heartbeatTimer.Start();
        }
    }

    private async void BtnSyncCloudConfig_Click(object sender, RoutedEventArgs e)
    {
        // Uses the key of the first active, non-revoked stored license, not the text in the key
        // box.
        var license = _db.Licenses.FirstOrDefault(l => l.IsActive && !l.IsRevoked);
        if (license == null || string.IsNullOrWhiteSpace(license.LicenseKey))
        {
            UI.AppMessageBox.Show("لم يتم العثور على ترخيص نشط مفعل على هذا الجهاز. يرجى تفعيل البرنامج أولاً.", 
                "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string serverUrl = string.IsNullOrWhiteSpace(TxtSettingsServerUrl.Text) ? LicenseManager.DefaultServerBaseUrl : TxtSettingsServerUrl.Text.Trim();
        
        try
        {
            // The wait cursor is cleared on both the normal path and the exception path.
            Mouse.OverrideCursor = Cursors.Wait;
            var (success, message, config) = await _licenseManager.FetchCloudConfigAsync(serverUrl, license.LicenseKey);
            Mouse.OverrideCursor = null;

            if (!success || config == null)
            {
                UI.AppMessageBox.Show(message, "فشل المزامنة السحابية", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string report;
            // Imports the fetched settings and shows the import report text on success.
            ApplyCloudEtaConfig(config, out report);
            UI.AppMessageBox.Show("تم بنجاح جلب واستيراد إعدادات الربط الضريبي من خادم Aspect السحابي!\n\nتفاصيل البيانات المستوردة:\n" + report, 
                "نجاح المزامنة السحابية", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            UI.AppMessageBox.Show("حدث خطأ أثناء الاتصال بالخادم: " + ex.Message, "خطأ في الاتصال", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
