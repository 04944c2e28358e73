/*
 * Initializes the main window's data and controls when it loads, and keeps the sent-invoice and
 * sent-receipt lists filtered and summarized. On load it fills the identity, license and branch
 * settings fields from the local database and removes demo data once real company details exist.
 * It then sets default dates, refreshes every list, starts license enforcement and applies role
 * permissions. The list refresh methods turn the current status, date-range and search controls
 * into one database query and recompute their KPI labels from the result. Handlers guard on
 * _isInitialized and _db so that events raised during startup do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Eta.Infrastructure.Persistence;
using Eta.Domain.Models;
using Eta.Desktop.UI;
using System.Text.Json;

namespace Eta.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Filling happens in a fixed order: demo data is cleared before any list is refreshed,
        /// list date pickers are set before the lists are queried, and ApplyRolePermissions runs
        /// last, after every control already holds its data.
        /// </summary>
        private void MainWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            // 1. Hardware Fingerprint
            string hwid = _fingerprintService.GetHardwareId();
            // The same hardware id goes to both the settings field and the overlay field.
            TxtHardwareId.Text       = hwid;
            TxtOverlayHardwareId.Text = hwid;

            // 2. Load real subscription status
            TxtSettingsServerUrl.Text = Environment.GetEnvironmentVariable("ETA_LICENSE_SERVER_URL") is { Length: > 0 } url ? url : Eta.Infrastructure.Licensing.LicenseManager.DefaultServerBaseUrl;

            // Active licenses sort first because true sorts above false in a descending order, and
            // the most recent LastCheckedAt decides among equals. For example, an active license
            // checked last month beats an inactive one checked today. An empty table gives null.
            LicenseInfo lic = _db.Licenses.OrderByDescending(l => l.IsActive).ThenByDescending(l => l.LastCheckedAt).FirstOrDefault();
            // A null license or a blank key leaves both key text boxes as they are.
            if (lic != null && !string.IsNullOrWhiteSpace(lic.LicenseKey))
            {
                TxtLicenseKey.Text             = lic.LicenseKey;
                TxtOverlayLicenseKey.Text       = lic.LicenseKey;
            }

            // Only the first branch row is read. With no branch, every settings field keeps its
            // default and the demo-data cleanup below is skipped.
            Branch firstBranch = _db.Branches.FirstOrDefault();
            if (firstBranch != null)
            {
                TxtCompanySubtitle.Text = $"{firstBranch.Name} | رقم التسجيل: {firstBranch.RegistrationNumber} | SelriNia LTD";
                TxtSettingsCompanyName.Text = firstBranch.Name;
                TxtSettingsRin.Text = firstBranch.RegistrationNumber;
                TxtSettingsActivityCode.Text = firstBranch.ActivityCode;
                TxtSettingsBranchId.Text = firstBranch.BranchId;
                TxtSettingsClientId.Text = firstBranch.ClientId;
                TxtSettingsClientSecret.Text = firstBranch.ClientSecret;
                // When the element is null the rest of the load still runs; a null ClientSecret2
                // is shown as empty text.
                if (TxtSettingsClientSecret2 != null)
                {
                    TxtSettingsClientSecret2.Text = firstBranch.ClientSecret2 ?? "";
                }
                TxtSettingsTokenPin.Text = firstBranch.TokenPin;

                if (ChkSettingsAutoSignInvoices != null)
                {
                    // The single AutoSignInvoiceOnSend flag sets all three auto-sign checkboxes,
                    // so they start out in agreement.
                    ChkSettingsAutoSignInvoices.IsChecked = firstBranch.AutoSignInvoiceOnSend;
                }
                if (ChkAutoSignInvoices != null)
                {
                    ChkAutoSignInvoices.IsChecked = firstBranch.AutoSignInvoiceOnSend;
                }
                if (ChkAutoSignSingleInvoice != null)
                {
                    ChkAutoSignSingleInvoice.IsChecked = firstBranch.AutoSignInvoiceOnSend;
                }

                // Only the exact string "Production" selects the production label, the green badge
                // and combo index 1. Null, "production" or any other value gives the preprod
                // label, the blue badge and index 0.
                TxtEnv.Text = firstBranch.EnvironmentType == "Production" ? "البيئة الفعلية (Production)" : "البيئة التجريبية (Preprod)";
                BadgeEnv.Background = firstBranch.EnvironmentType == "Production" ? new SolidColorBrush(Color.FromRgb(22, 163, 74)) : new SolidColorBrush(Color.FromRgb(2, 132, 199));
                if (CmbSettingsEnvironment != null)
                {
                    CmbSettingsEnvironment.SelectedIndex = firstBranch.EnvironmentType == "Production" ? 1 : 0;
                }
            }

            // Clear pre-seeded demo data once real company details are configured
            if (firstBranch != null && ((!string.IsNullOrWhiteSpace(firstBranch.RegistrationNumber) && firstBranch.RegistrationNumber != "123456789") || !string.IsNullOrWhiteSpace(firstBranch.ClientId) || !string.IsNullOrWhiteSpace(firstBranch.ClientIdPos)))
            {
                // This runs when the registration number is filled and differs from the literal
                // compared above, or when either client id is non-empty. It runs before the
                // refresh calls below, so the lists load only what remains after clearing.
                ClearAllDemoAndMockupData(notify: false);
            }

            // Load POS Settings (Branch, Store, Device) from local DB
            LoadPosSettingsFromDatabase();
            // Runs after LoadPosSettingsFromDatabase, so the device list is built from the
            // settings just loaded.
            RefreshPosDevicesList();

            // Load SQLite Master records
            RefreshCustomersList(null);
            RefreshProductsList(null);

            // Bind invoice lines
            DgInvoiceLines.ItemsSource = _currentInvoiceLines;
            DgReceiptLines.ItemsSource = _currentReceiptLines;

            // Timestamp-based InternalId defaults
            TxtInvoiceInternalId.Text = $"INV-{DateTime.Now:yyyyMMddHHmmss}";
            // The id is a prefix plus 14 digits in yyyyMMddHHmmss format, so it is unique only to
            // the second. Two loads in the same second give the same default.
            TxtReceiptInternalId.Text = $"REC-{DateTime.Now:yyyyMMddHHmmss}";

            // Populate selectable calendar pickers (Issue Date and Receipt Issue Date) to today
            DpInvoiceDate.SelectedDate = DateTime.Now;
            if (DpReceiptIssueDate != null)
            {
                // The invoice date keeps the current time (Now), while the receipt date starts at
                // midnight (Today); the receipt's time of day comes from TxtReceiptIssueTime
                // instead.
                DpReceiptIssueDate.SelectedDate = DateTime.Today;
                DpReceiptIssueDate.DisplayDateStart = DateTime.Today.AddDays(-2); // Allow past dates (up to 48h limit for sent transactions)
                DpReceiptIssueDate.DisplayDateEnd = DateTime.Today.AddDays(1); // Restrict future dates beyond client time
            }
            if (TxtReceiptIssueTime != null)
            {
                // Time is entered as 24-hour HH:mm text, separate from the date picker.
                TxtReceiptIssueTime.Text = DateTime.Now.ToString("HH:mm");
            }

            // Initialize invoice list date ranges
            DpSentInvFrom.SelectedDate = DateTime.Now.AddDays(-30);
            // Defaults cover the last 30 days. The end date's time part does not matter, because
            // the refresh methods widen To to the end of that day.
            DpSentInvTo.SelectedDate = DateTime.Now;

            DpReceivedFrom.SelectedDate = DateTime.Now.AddDays(-30);
            DpReceivedTo.SelectedDate = DateTime.Now;

            DpSentRecFrom.SelectedDate = DateTime.Now.AddDays(-30);
            DpSentRecTo.SelectedDate = DateTime.Now;

            // VAT return, sales and purchase ranges start on the 1st of the current month. For
            // example, a load on the 17th gives the 1st through the 17th.
            DpVatReturnFrom.SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            DpVatReturnTo.SelectedDate = DateTime.Now;

            DpSalesFrom.SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            DpSalesTo.SelectedDate = DateTime.Now;
            DpPurchFrom.SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            DpPurchTo.SelectedDate = DateTime.Now;

            // Load all database saved records instantly into Grid/DataGrid views
            DpPosZDate.SelectedDate = DateTime.Now;
            // These refreshes read the date pickers set above, so the first lists shown are
            // limited to those default ranges.
            RefreshSentInvoicesList();
            RefreshReceivedDocumentsList();
            RefreshSentReceiptsList();

            // Start Licensing and Heartbeat systems (Trial/Subscription enforcement)
            bool licensed = CheckAndApplyLicenseState(true);
            // The heartbeat timer and the first remote check start only when the license check
            // returns true.
            if (licensed)
            {
                _heartbeatTimer.Start();
                // The task is discarded, so Loaded does not wait for the remote check and its
                // outcome is not observed here.
                _ = CheckRemoteHeartbeatAsync();
            }

            // Update Dashboard KPIs
            UpdateDashboardStats();

            // Initialize User and Local Roles
            TxtCurrentUser.Text = $"👤 {App.CurrentUser?.FullName ?? App.CurrentUser?.Username ?? "المستخدم"}";
            // With no current user, both labels fall back to Arabic defaults. Otherwise FullName
            // is used, then Username.
            TxtCurrentSessionRole.Text = App.CurrentUser?.RoleArabic ?? "المدير العام";
            RefreshUsersList();

            // Load ERP sync settings
            LoadErpSettings();

            // Apply role permissions & visibility
            ApplyRolePermissions();
        }

        /// <summary>
        /// Each navigation button stores its tab index in Tag. A missing or non-numeric Tag makes
        /// the click do nothing.
        /// </summary>
        private void Nav_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && int.TryParse(btn.Tag?.ToString(), out int index))
            {
                // Restrict Settings Tab (Index 8) to Super Admin
                if (index == 8 && !IsCurrentSuperAdmin())
                {
                    // The warning is shown and the method returns before MainTabs changes, so the
                    // current tab and the button highlighting stay as they were.
                    AppMessageBox.Show("عذراً، قسم إعدادات الربط والترخيص محمي ومشفر ومخصص حصرياً لمدير النظام الأعلى (Super Admin).\nيرجى مراجعة مسؤول النظام الأعلى.", "صلاحية غير كافية", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The index is used directly, so each button's Tag must match its tab's position
                // in MainTabs.
                MainTabs.SelectedIndex = index;

                // Update responsive active styling for left navigation buttons using Attached Behavior
                Button[] navButtons = new[] { NavDashboard, NavInvoice, NavBulkInvoice, NavReceipt, NavBulkReceipt, NavSentInvoices, NavReceivedInvoices, NavSentReceipts, NavReports, NavMaster, NavSettings, NavUsers, NavErp };
                foreach (var b in navButtons)
                {
                    bool isActive = b == btn;
                    NavHelper.SetIsActive(b, isActive);
                    // A locally set brush takes precedence over style setters and triggers.
                    // Clearing it lets the style driven by NavHelper's IsActive value decide the
                    // colors.
                    b.ClearValue(Button.BackgroundProperty);
                    b.ClearValue(Button.ForegroundProperty);
                }
            }
        }

        /// <summary>
        /// Totals cover every stored document and receipt, with no date or status filter. VAT is
        /// 14% of combined sales: invoices 1000 plus receipts 500 give 1500 sales and 210.00 VAT.
        /// </summary>
        private void UpdateDashboardStats()
        {
            int totalInvoices = _db.Documents.Count();
            int totalReceipts = _db.Receipts.Count();
            double totalSales = _db.Documents.Sum(d => d.TotalSales) + _db.Receipts.Sum(r => r.TotalSales);
            double totalVat = totalSales * 0.14;

            LblStatInvoices.Text = totalInvoices.ToString();
            LblStatReceipts.Text = totalReceipts.ToString();
            LblStatSales.Text = $"{totalSales:N2} EGP";
            LblStatVat.Text = $"{totalVat:N2} EGP";
        }

        /// <summary>
        /// Each active filter adds another Where clause to one IQueryable, so the filters combine
        /// as AND. Nothing runs until ToList, which returns the newest Id first.
        /// </summary>
        public void RefreshSentInvoicesList()
        {
            try
            {
                var query = _db.Documents.AsQueryable();

                // 1. Filter by Status
                if (CmbSentInvStatus != null && CmbSentInvStatus.SelectedIndex > 0)
                {
                    int selection = CmbSentInvStatus.SelectedIndex;
                    // Index 0 means no status filter. "Failed" belongs to both option 1 and option
                    // 3, so a failed document appears under either one.
                    if (selection == 1) // Prepared (قيد المعالجة)
                        query = query.Where(d => d.Status == "Pending" || d.Status == "Draft" || d.Status == "Failed");
                    else if (selection == 2) // Sent/Valid (مقبولة)
                        query = query.Where(d => d.Status == "Valid" || d.Status == "Submitted");
                    else if (selection == 3) // Rejected/Invalid (مرفوضة)
                        query = query.Where(d => d.Status == "Invalid" || d.Status == "Failed");
                    else if (selection == 4) // Cancelled (ملغاة)
                        query = query.Where(d => d.Status == "Cancelled" || d.Status == "Rejected");
                }

                // 2. Filter by Date Range
                if (DpSentInvFrom != null && DpSentInvFrom.SelectedDate.HasValue)
                {
                    DateTime from = DpSentInvFrom.SelectedDate.Value.Date;
                    query = query.Where(d => d.DateTimeIssued >= from);
                }
                if (DpSentInvTo != null && DpSentInvTo.SelectedDate.HasValue)
                {
                    // Midnight plus one day minus one tick is 23:59:59.9999999 on the chosen day,
                    // so documents issued at any time on the To date are included.
                    DateTime to = DpSentInvTo.SelectedDate.Value.Date.AddDays(1).AddTicks(-1);
                    query = query.Where(d => d.DateTimeIssued <= to);
                }

                // 3. Filter by Search keywords
                string term = TxtSearchSentInv?.Text?.Trim();
                if (!string.IsNullOrWhiteSpace(term))
                {
                    // A document matches when the term appears within its internal id, UUID,
                    // receiver name or receiver id. A blank or whitespace-only box adds no filter.
                    query = query.Where(d => d.InternalId.Contains(term) || d.Uuid.Contains(term) || d.ReceiverName.Contains(term) || d.ReceiverId.Contains(term));
                }

                // The KPI labels below are computed from this in-memory list, so they reflect the
                // same filters as the grid.
                var filteredList = query.OrderByDescending(d => d.Id).ToList();

                if (DgSentInvoices != null)
                {
                    DgSentInvoices.ItemsSource = filteredList;
                }

                // Update Statistics KPI metrics
                if (LblStatSentInvCount != null)
                {
                    LblStatSentInvCount.Text = filteredList.Count.ToString();
                }
                if (LblStatSentInvValid != null)
                {
                    // The valid count includes Submitted, and the pending count includes Failed,
                    // matching filter options 2 and 1.
                    LblStatSentInvValid.Text = filteredList.Count(d => d.Status == "Valid" || d.Status == "Submitted").ToString();
                }
                if (LblStatSentInvPending != null)
                {
                    LblStatSentInvPending.Text = filteredList.Count(d => d.Status == "Pending" || d.Status == "Draft" || d.Status == "Failed").ToString();
                }
                if (LblStatSentInvSales != null)
                {
                    LblStatSentInvSales.Text = $"{filteredList.Sum(d => d.TotalAmount):N2} EGP";
                }
            }
            catch (Exception ex)
            {
                // Any exception from the query or the UI updates is shown in a message box.
                // Controls that were not updated keep their previous contents.
                AppMessageBox.Show($"خطأ أثناء استرجاع قائمة الفواتير المرسلة: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Uses the same pattern as the invoice list, with receipt fields. Here the date filter is
        /// applied before the status filter, which does not change the result because all filters
        /// are ANDed.
        /// </summary>
        public void RefreshSentReceiptsList()
        {
            try
            {
                var query = _db.Receipts.AsQueryable();

                // 1. Filter by Date Range (From/To)
                if (DpSentRecFrom != null && DpSentRecFrom.SelectedDate.HasValue)
                {
                    DateTime from = DpSentRecFrom.SelectedDate.Value.Date;
                    query = query.Where(r => r.DateTimeIssued >= from);
                }
                if (DpSentRecTo != null && DpSentRecTo.SelectedDate.HasValue)
                {
                    DateTime to = DpSentRecTo.SelectedDate.Value.Date.AddDays(1).AddTicks(-1);
                    query = query.Where(r => r.DateTimeIssued <= to);
                }

                // 2. Filter by Status (Pending, Submitted, Valid, Invalid)
                if (CmbSentRecStatus != null && CmbSentRecStatus.SelectedIndex > 0)
                {
                    int selection = CmbSentRecStatus.SelectedIndex;
                    // Receipts split Submitted and Valid into separate options (2 and 3), and
                    // option 4 includes Rejected; no option selects Cancelled.
                    if (selection == 1) // قيد المعالجة (Pending)
                        query = query.Where(r => r.Status == "Pending" || r.Status == "Draft" || r.Status == "Failed");
                    else if (selection == 2) // مُرسلة (Submitted)
                        query = query.Where(r => r.Status == "Submitted");
                    else if (selection == 3) // مقبولة (Valid)
                        query = query.Where(r => r.Status == "Valid");
                    else if (selection == 4) // مرفوضة (Invalid)
                        query = query.Where(r => r.Status == "Invalid" || r.Status == "Rejected");
                }

                // 3. Filter by Search string
                string term = TxtSearchSentRec?.Text?.Trim();
                if (!string.IsNullOrWhiteSpace(term))
                {
                    query = query.Where(r => r.ReceiptNumber.Contains(term) || r.Uuid.Contains(term) || r.BuyerName.Contains(term));
                }

                var filteredList = query.OrderByDescending(r => r.Id).ToList();

                if (DgSentReceipts != null)
                {
                    DgSentReceipts.ItemsSource = filteredList;
                }

                // Update Statistics KPI metrics
                if (LblStatSentRecCount != null)
                {
                    LblStatSentRecCount.Text = filteredList.Count.ToString();
                }
                if (LblStatSentRecValid != null)
                {
                    // This count merges Submitted with Valid, while combo options 2 and 3 keep
                    // them apart.
                    LblStatSentRecValid.Text = filteredList.Count(r => r.Status == "Valid" || r.Status == "Submitted").ToString();
                }
                if (LblStatSentRecPending != null)
                {
                    LblStatSentRecPending.Text = filteredList.Count(r => r.Status == "Pending" || r.Status == "Draft" || r.Status == "Failed").ToString();
                }
                if (LblStatSentRecSales != null)
                {
                    LblStatSentRecSales.Text = $"{filteredList.Sum(r => r.TotalAmount):N2} EGP";
                }
            }
            catch (Exception ex)
            {
                AppMessageBox.Show($"خطأ أثناء استرجاع قائمة الإيصالات المرسلة: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        
        }

        private void CmbSentRecStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection events raised while the window is still being built, before _isInitialized
            // is set or _db and the grid exist, are ignored.
            if (!_isInitialized || _db == null || DgSentReceipts == null) return;
            RefreshSentReceiptsList();
        }

        private void CmbSentInvStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same startup guard as the receipt status handler, here for the invoice grid.
            if (!_isInitialized || _db == null || DgSentInvoices == null) return;
            RefreshSentInvoicesList();
        }

        private void BtnFilterSentInvoices_Click(object sender, RoutedEventArgs e)
        {
            RefreshSentInvoicesList();
        }

        private void BtnResetSentInvFilter_Click(object sender, RoutedEventArgs e)
        {
            // If the index actually changes, the SelectionChanged handler also refreshes, so the
            // list may be rebuilt twice. Clearing both dates removes the date filter entirely,
            // unlike the 30-day default set at load.
            if (CmbSentInvStatus != null) CmbSentInvStatus.SelectedIndex = 0;
            if (DpSentInvFrom != null) DpSentInvFrom.SelectedDate = null;
            if (DpSentInvTo != null) DpSentInvTo.SelectedDate = null;
            if (TxtSearchSentInv != null) TxtSearchSentInv.Text = "";
            RefreshSentInvoicesList();
        }

        private void BtnFilterSentReceipts_Click(object sender, RoutedEventArgs e)
        {
            RefreshSentReceiptsList();
        }

        private void BtnResetSentReceiptsFilter_Click(object sender, RoutedEventArgs e)
        {
            // Resets the receipt filters the same way; with both dates null, all receipts are
            // listed.
            if (CmbSentRecStatus != null) CmbSentRecStatus.SelectedIndex = 0;
            if (DpSentRecFrom != null) DpSentRecFrom.SelectedDate = null;
            if (DpSentRecTo != null) DpSentRecTo.SelectedDate = null;
            if (TxtSearchSentRec != null) TxtSearchSentRec.Text = "";
            RefreshSentReceiptsList();
        }

        private void ChkSelectAllSentInvoices_Click(object sender, RoutedEventArgs e)
        {
            // Runs only when the grid holds StoredDocument items, as the refresh method sets.
            // Items.Refresh redraws the rows so every checkbox shows the new IsSelected value.
            if (DgSentInvoices?.ItemsSource is IEnumerable<StoredDocument> docs)
            {
                bool select = ChkSelectAllSentInvoices.IsChecked == true;
                foreach (var doc in docs)
                    doc.IsSelected = select;
                DgSentInvoices.Items.Refresh();
            }
        }

        private void ChkSentInvoiceRow_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ChkSelectAllSentReceipts_Click(object sender, RoutedEventArgs e)
        {
            if (DgSentReceipts?.ItemsSource is IEnumerable<StoredReceipt> recs)
            {
                // Same select-all logic as for invoices, applied to the StoredReceipt rows.
                bool select = ChkSelectAllSentReceipts.IsChecked == true;
                foreach (var rec in recs)
                    rec.IsSelected = select;
                DgSentReceipts.Items.Refresh();
            }
        }

        private void ChkSentReceiptRow_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Every keystroke reloads all customers, ordered by name, and filters them in memory. Both
        /// the term and each field are lowercased, and null fields count as empty. For example,
        /// "ahm" matches a customer whose name is "Ahmed".
        /// </summary>
        private void TxtSearchCustomerInvoice_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized || _db == null) return;
            try
            {
                string term = TxtSearchCustomerInvoice?.Text?.Trim().ToLowerInvariant() ?? "";
                var allCustomers = _db.Customers.OrderBy(c => c.Name).ToList();

                if (string.IsNullOrWhiteSpace(term))
                {
                    // An empty term restores the full list and leaves the selection unchanged.
                    CmbCustomers.ItemsSource = allCustomers;
                    return;
                }

                var filtered = allCustomers.Where(c => 
                    (c.Name ?? "").ToLowerInvariant().Contains(term) || 
                    (c.RegistrationNumber ?? "").ToLowerInvariant().Contains(term) || 
                    (c.RowCode ?? "").ToLowerInvariant().Contains(term) || 
                    (c.Phone ?? "").ToLowerInvariant().Contains(term)
                ).ToList();

                CmbCustomers.ItemsSource = filtered;
                // When some customer matches, the first one is selected automatically; with no
                // match the combo is left with an empty list.
                if (filtered.Any())
                {
                    CmbCustomers.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                AppMessageBox.Show($"خطأ أثناء البحث في قائمة العملاء: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
