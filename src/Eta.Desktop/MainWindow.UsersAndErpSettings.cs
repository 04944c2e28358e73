/*
 * Handles the main window's logout, the admin screen for application users, the support-contact
 * links and the ERP integration settings tab. User actions go through _userManager, which returns
 * a success flag and a message. A failure is shown in the open modal's error text or in a message
 * box, and a success is followed by reloading the grid through RefreshUsersList. ERP settings live
 * in the first ErpConfigs row of _db: LoadErpSettings copies it into the form and
 * BtnSaveErpSettings_Click writes the form back, both applying the same fallback values.
 * Connection tests and the invoice fetch call _odooService and _erpNextService asynchronously, and
 * fetched invoices are merged into the shared _erpInvoices collection behind DgErpInvoices and the
 * queue count.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Eta.Infrastructure;
using Eta.Desktop.UI;
using QRCoder;
using Eta.Desktop.Services;
using System.Text.Json;
using System.Diagnostics;
namespace Eta.Desktop
{
    public partial class MainWindow : Window
    {
        // Logout Action
        private void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            if (AppMessageBox.Show("هل أنت متأكد من رغبتك في تسجيل الخروج من الجلسة الحالية والعودة لشاشة الدخول؟", "تسجيل الخروج", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The heartbeat timer is stopped before the user is cleared, so no tick runs
                // against a null App.CurrentUser after logout.
                _heartbeatTimer.Stop();
                App.CurrentUser = null;
                var loginWindow = new LoginWindow();
                // The login window is made the application's main window and shown before this one
                // closes, so a window stays open and WPF's window-based shutdown does not end the
                // process when Close runs.
                Application.Current.MainWindow = loginWindow;
                loginWindow.Show();
                this.Close();
            }
        }

        #region User Management (Admin)

        /// <summary>
        /// Reloads the user grid and the three summary counters from one call to _userManager. Any
        /// exception is reported in a message box, and the grid and counters keep their previous
        /// values.
        /// </summary>
        private void RefreshUsersList()
        {
            try
            {
                var users = _userManager.GetApplicationUsers();
                DgUsers.ItemsSource = users;
                TxtTotalUsersCount.Text = users.Count.ToString();
                // Active and admin counts are taken from the same list that is bound to the grid,
                // so the counters always match the rows shown. The admin count is an exact,
                // case-sensitive match on the role string "Admin".
                TxtActiveUsersCount.Text = users.Count(u => u.IsActive).ToString();
                TxtAdminsCount.Text = users.Count(u => u.Role == "Admin").ToString();
            }
            catch (Exception ex)
            {
                AppMessageBox.Show($"خطأ أثناء استرجاع قائمة المستخدمين: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnRefreshUsers_Click(object sender, RoutedEventArgs e)
        {
            RefreshUsersList();
        }

        /// <summary>
        /// Resets every field of the add-user modal before showing it, so values from an earlier,
        /// cancelled attempt never carry over.
        /// </summary>
        private void BtnOpenAddUserModal_Click(object sender, RoutedEventArgs e)
        {
            TxtNewUserUsername.Text = string.Empty;
            TxtNewUserFullName.Text = string.Empty;
            TxtNewUserPassword.Password = string.Empty;
            TxtNewUserPhone.Text = string.Empty;
            TxtNewUserEmail.Text = string.Empty;
            // Index 1 is the preselected role item. Save reads the role from that item's Tag, not
            // from its text.
            CmbNewUserRole.SelectedIndex = 1;

            TxtAddUserError.Visibility = Visibility.Collapsed;
            AddUserOverlay.Visibility = Visibility.Visible;
            TxtNewUserUsername.Focus();
        }

        private void BtnCancelAddUser_Click(object sender, RoutedEventArgs e)
        {
            AddUserOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Validates the add-user form on the client, then creates the account through
        /// _userManager. The modal closes only on success. On failure it stays open with the
        /// manager's message, so the entered values can be corrected and saved again.
        /// </summary>
        private void BtnSaveNewUser_Click(object sender, RoutedEventArgs e)
        {
            TxtAddUserError.Visibility = Visibility.Collapsed;

            string username = TxtNewUserUsername.Text.Trim();
            string fullName = TxtNewUserFullName.Text.Trim();
            // The password is taken untrimmed, unlike the other fields, so leading or trailing
            // spaces count toward its length.
            string password = TxtNewUserPassword.Password;
            string phone = TxtNewUserPhone.Text.Trim();
            string email = TxtNewUserEmail.Text.Trim();
            // Falls back to "Accountant" when no item is selected or the selected item has no Tag.
            string role = (CmbNewUserRole.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Accountant";

            // Runs on the trimmed value, so an entry of "  ab " becomes "ab", has length 2 and is
            // rejected.
            if (string.IsNullOrWhiteSpace(username) || username.Length < 3)
            {
                TxtAddUserError.Text = "اسم المستخدم يجب ألا يقل عن 3 أحرف.";
                TxtAddUserError.Visibility = Visibility.Visible;
                return;
            }

            if (string.IsNullOrWhiteSpace(password) || password.Length < 4)
            {
                TxtAddUserError.Text = "كلمة المرور يجب ألا تقل عن 4 خانات.";
                TxtAddUserError.Visibility = Visibility.Visible;
                return;
            }

            // Checks such as a duplicate username are left to CreateUser. Its message is shown
            // as-is in the modal's error text.
            var (success, message, user) = _userManager.CreateUser(username, fullName, password, role, email, phone);
            if (success)
            {
                AddUserOverlay.Visibility = Visibility.Collapsed;
                RefreshUsersList();
                // The role name shown comes from the created user's RoleArabic, not from the combo
                // box; the null-conditional handles a null user.
                AppMessageBox.Show($"تم إنشاء حساب المستخدم '{username}' بنجاح بصلاحية '{user?.RoleArabic}'!", "نجاح الإضافة", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                TxtAddUserError.Text = message;
                TxtAddUserError.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The row's button carries its AppUser in Tag. Clicks from any other sender, or with
        /// another Tag, are ignored.
        /// </summary>
        private void BtnUserChangePassword_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is Eta.Domain.Models.AppUser user)
            {
                // _selectedUserForPasswordChange is shared by the open, cancel and save handlers
                // for the password modal and is the only link between them.
                _selectedUserForPasswordChange = user;
                TxtTargetUserPrompt.Text = $"تعيين كلمة مرور جديدة للمستخدم: {user.FullName} ({user.Username})";
                TxtChangeNewPassword.Password = string.Empty;
                TxtChangeConfirmPassword.Password = string.Empty;
                TxtChangePasswordError.Visibility = Visibility.Collapsed;

                ChangePasswordOverlay.Visibility = Visibility.Visible;
                TxtChangeNewPassword.Focus();
            }
        }

        private void BtnCancelChangePassword_Click(object sender, RoutedEventArgs e)
        {
            ChangePasswordOverlay.Visibility = Visibility.Collapsed;
            // Clearing the selection on cancel means a later save with no user chosen takes the
            // null path in BtnSaveChangedPassword_Click.
            _selectedUserForPasswordChange = null;
        }

        private void BtnSaveChangedPassword_Click(object sender, RoutedEventArgs e)
        {
            TxtChangePasswordError.Visibility = Visibility.Collapsed;

            // Without a selected user there is nothing to update, so the modal is just closed.
            if (_selectedUserForPasswordChange == null)
            {
                ChangePasswordOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            string newPass = TxtChangeNewPassword.Password;
            string confirmPass = TxtChangeConfirmPassword.Password;

            if (string.IsNullOrWhiteSpace(newPass) || newPass.Length < 4)
            {
                TxtChangePasswordError.Text = "كلمة المرور يجب ألا تقل عن 4 خانات.";
                TxtChangePasswordError.Visibility = Visibility.Visible;
                return;
            }

            // Compared only after the length check, so a short password reports the length error
            // even when both fields match.
            if (newPass != confirmPass)
            {
                TxtChangePasswordError.Text = "كلمة المرور وتأكيدها غير متطابقين.";
                TxtChangePasswordError.Visibility = Visibility.Visible;
                return;
            }

            var (success, message) = _userManager.ChangePassword(_selectedUserForPasswordChange.Id, newPass);
            if (success)
            {
                ChangePasswordOverlay.Visibility = Visibility.Collapsed;
                // The username is read for the message before the selection is cleared on the next
                // line.
                AppMessageBox.Show($"تم تغيير كلمة المرور للمستخدم '{_selectedUserForPasswordChange.Username}' بنجاح.", "تم الحفظ", MessageBoxButton.OK, MessageBoxImage.Information);
                _selectedUserForPasswordChange = null;
            }
            else
            {
                // On failure the selection is kept and the modal stays open, so the user can retry
                // without choosing the account again.
                TxtChangePasswordError.Text = message;
                TxtChangePasswordError.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Flips IsActive after a confirmation prompt whose wording depends on the current state.
        /// UpdateUser gets the user's current name, role, email and phone unchanged, so only the
        /// active flag differs.
        /// </summary>
        private void BtnUserToggleStatus_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is Eta.Domain.Models.AppUser user)
            {
                string actionText = user.IsActive ? "تعطيل" : "تفعيل";
                var confirmResult = AppMessageBox.Show($"هل أنت متأكد من رغبتك في {actionText} حساب المستخدم '{user.Username}'؟", $"تأكيد {actionText} الحساب", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirmResult == MessageBoxResult.Yes)
                {
                    // The row object itself is not changed. The grid reflects the new state only
                    // through the RefreshUsersList reload on success.
                    var (success, message) = _userManager.UpdateUser(user.Id, user.FullName, user.Role, !user.IsActive, user.Email, user.Phone);
                    if (success)
                    {
                        RefreshUsersList();
                        AppMessageBox.Show(message, "تم التحديث", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        AppMessageBox.Show(message, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        private void BtnUserDelete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is Eta.Domain.Models.AppUser user)
            {
                // Deleting the account that is signed in is refused before any prompt. Other
                // accounts need a second, warning-styled confirmation.
                if (user.Id == App.CurrentUser?.Id)
                {
                    AppMessageBox.Show("لا يمكنك حذف الحساب الخاص بك وأنت مسجل دخول به حالياً!", "تنبيه أمني", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var confirmResult = AppMessageBox.Show($"هل أنت متأكد تماماً من رغبتك في حذف المستخدم '{user.Username}' نهائياً من قاعدة البيانات؟ لا يمكن التراجع عن هذا الإجراء.", "تأكيد الحذف النهائي", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirmResult == MessageBoxResult.Yes)
                {
                    // On success the grid is reloaded so the deleted row disappears. On failure
                    // the manager's message is shown and the grid is left as it was.
                    var (success, message) = _userManager.DeleteUser(user.Id);
                    if (success)
                    {
                        RefreshUsersList();
                        AppMessageBox.Show(message, "تم الحذف", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        AppMessageBox.Show(message, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        #endregion

        #region Support Links

        /// <summary>
        /// Each support handler opens its target with UseShellExecute, so the operating system's
        /// default handler for that link or mail scheme is used. Any failure to start it is
        /// swallowed and the click does nothing.
        /// </summary>
        private void TxtWebsite_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                new Process
                {
                    StartInfo = new ProcessStartInfo("https://vendor-site.example")
                    {
                        UseShellExecute = true
                    }
                }.Start();
            }
            catch { }
        }

        /// <summary>
        /// Same pattern as the other support handlers, with a mail scheme.
        /// </summary>
        private void TxtEmail_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                new Process
                {
                    StartInfo = new ProcessStartInfo("mailto:support@vendor-mail.example")
                    {
                        UseShellExecute = true
                    }
                }.Start();
            }
            catch { }
        }

        /// <summary>
        /// Opens the same target as BtnOpenWhatsapp_Click, from a text element's mouse-down rather
        /// than a button click.
        /// </summary>
        private void TxtWhatsapp_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                new Process
                {
                    StartInfo = new ProcessStartInfo("https://wa.me/000000000000")
                    {
                        UseShellExecute = true
                    }
                }.Start();
            }
            catch { }
        }

        private void BtnOpenWhatsapp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new Process
                {
                    StartInfo = new ProcessStartInfo("https://wa.me/000000000000")
                    {
                        UseShellExecute = true
                    }
                }.Start();
            }
            catch { }
        }

        /// <summary>
        /// Opens the same target as TxtWebsite_MouseDown, from a button.
        /// </summary>
        private void BtnOpenWebsite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new Process
                {
                    StartInfo = new ProcessStartInfo("https://vendor-site.example")
                    {
                        UseShellExecute = true
                    }
                }.Start();
            }
            catch { }
        }

        #endregion

        #region ERP Integration

        /// <summary>
        /// Fills the ERP tab from the first ErpConfigs row. When a stored value is blank, or the
        /// stored number is not positive, the field shows a fallback instead. The fallbacks for
        /// intervals (5) and port (5055) match the ones BtnSaveErpSettings_Click uses when parsing,
        /// so a load followed by a save keeps those values stable.
        /// </summary>
        private void LoadErpSettings()
        {
            try
            {
                // The grid is bound to the shared _erpInvoices collection, so invoices added by
                // the fetch handlers show without rebinding. The null check skips the binding if
                // the grid element does not exist yet.
                if (DgErpInvoices != null)
                {
                    DgErpInvoices.ItemsSource = _erpInvoices;
                }

                // Ensure config exists
                var config = _db.ErpConfigs.FirstOrDefault();
                // Creating and saving an empty row here means there is a stored row for later
                // loads and saves to find.
                if (config == null)
                {
                    config = new Eta.Domain.Models.ErpIntegrationConfig();
                    _db.ErpConfigs.Add(config);
                    _db.SaveChanges();
                }

                // Odoo
                TxtOdooUrl.Text = string.IsNullOrWhiteSpace(config.OdooUrl) ? "http://localhost:8069" : config.OdooUrl;
                TxtOdooDb.Text = config.OdooDb ?? "";
                TxtOdooUser.Text = config.OdooUsername ?? "";
                TxtOdooPass.Password = config.OdooApiKey ?? "";
                ChkOdooAutoSync.IsChecked = config.OdooAutoSync;
                // A stored interval of 0 or less shows as 5. For example, 0 shows as "5" and 15
                // shows as "15".
                TxtOdooInterval.Text = config.OdooSyncIntervalMinutes > 0 ? config.OdooSyncIntervalMinutes.ToString() : "5";

                // ERPNext
                TxtErpNextUrl.Text = string.IsNullOrWhiteSpace(config.ErpNextUrl) ? "https://mycompany.erpnext.com" : config.ErpNextUrl;
                TxtErpNextKey.Text = config.ErpNextApiKey ?? "";
                TxtErpNextSecret.Password = config.ErpNextApiSecret ?? "";
                ChkErpNextAutoSync.IsChecked = config.ErpNextAutoSync;
                TxtErpNextInterval.Text = config.ErpNextSyncIntervalMinutes > 0 ? config.ErpNextSyncIntervalMinutes.ToString() : "5";

                // Local API
                TxtLocalApiPort.Text = config.LocalApiPort > 0 ? config.LocalApiPort.ToString() : "5055";
                TxtLocalApiKey.Text = config.LocalApiKey ?? "";
                ChkRequireApiKey.IsChecked = config.RequireApiKey;

                // Hot Folder
                TxtHotFolderPath.Text = string.IsNullOrWhiteSpace(config.HotFolderPath) ? @"C:\Aspect\HotFolder" : config.HotFolderPath;

                // SQL Server Polling
                TxtSqlServer.Text = string.IsNullOrWhiteSpace(config.SqlServer) ? "localhost" : config.SqlServer;
                TxtSqlDb.Text = config.SqlDatabase ?? "";
                TxtSqlUser.Text = string.IsNullOrWhiteSpace(config.SqlUsername) ? "sa" : config.SqlUsername;
                TxtSqlPass.Password = config.SqlPassword ?? "";
                ChkSqlWindowsAuth.IsChecked = config.SqlUseWindowsAuth;
                ChkSqlAutoSync.IsChecked = config.SqlAutoSync;
                TxtSqlInterval.Text = config.SqlSyncIntervalMinutes > 0 ? config.SqlSyncIntervalMinutes.ToString() : "5";
                // The query boxes are only overwritten when a non-blank query is stored, so
                // otherwise they keep whatever text they already have.
                if (!string.IsNullOrWhiteSpace(config.SqlQuery))
                    TxtSqlQuery.Text = config.SqlQuery;
                if (!string.IsNullOrWhiteSpace(config.SqlLinesQuery))
                    TxtSqlLinesQuery.Text = config.SqlLinesQuery;

                // Refreshes the queue counter from _erpInvoices along with the settings.
                UpdateErpQueueCount();
            }
            catch (Exception ex)
            {
                // The form now holds defaults: saving it would overwrite the stored settings
                if (BtnSaveErpSettings != null) BtnSaveErpSettings.IsEnabled = false;
                AppMessageBox.Show($"خطأ أثناء تحميل إعدادات الـ ERP، وتم تعطيل الحفظ حتى لا تُستبدل الإعدادات المحفوظة:\n{ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows the number of invoices currently held in _erpInvoices. It is called after every
        /// change to that collection in this file. The null check skips the update if the text
        /// element does not exist.
        /// </summary>
        private void UpdateErpQueueCount()
        {
            if (TxtErpQueueCount != null)
            {
                TxtErpQueueCount.Text = $"{_erpInvoices.Count} فواتير";
            }
        }

        /// <summary>
        /// Copies every field of the ERP tab into the first ErpConfigs row, adding a row if none
        /// exists, and saves asynchronously. All exceptions are caught inside this async void
        /// handler, so a failed save only shows a message box.
        /// </summary>
        private async void BtnSaveErpSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var config = _db.ErpConfigs.FirstOrDefault();
                if (config == null)
                {
                    config = new Eta.Domain.Models.ErpIntegrationConfig();
                    _db.ErpConfigs.Add(config);
                }

                // Odoo
                config.OdooUrl = TxtOdooUrl.Text.Trim();
                config.OdooDb = TxtOdooDb.Text.Trim();
                config.OdooUsername = TxtOdooUser.Text.Trim();
                config.OdooApiKey = TxtOdooPass.Password.Trim();
                config.OdooAutoSync = ChkOdooAutoSync.IsChecked ?? false;
                // Non-numeric or non-positive input falls back to 5. "abc" and "0" both store 5,
                // while "15" stores 15. The ERPNext and SQL intervals use the same rule.
                config.OdooSyncIntervalMinutes = int.TryParse(TxtOdooInterval.Text, out int oInv) && oInv > 0 ? oInv : 5;

                // ERPNext
                config.ErpNextUrl = TxtErpNextUrl.Text.Trim();
                config.ErpNextApiKey = TxtErpNextKey.Text.Trim();
                config.ErpNextApiSecret = TxtErpNextSecret.Password.Trim();
                config.ErpNextAutoSync = ChkErpNextAutoSync.IsChecked ?? false;
                config.ErpNextSyncIntervalMinutes = int.TryParse(TxtErpNextInterval.Text, out int eInv) && eInv > 0 ? eInv : 5;

                // Local API
                config.LocalApiPort = int.TryParse(TxtLocalApiPort.Text, out int lp) && lp > 0 ? lp : 5055;
                config.LocalApiKey = TxtLocalApiKey.Text.Trim();
                config.RequireApiKey = ChkRequireApiKey.IsChecked ?? false;

                // Hot Folder
                config.HotFolderPath = TxtHotFolderPath.Text.Trim();

                // SQL Server Polling
                config.SqlServer = TxtSqlServer.Text.Trim();
                config.SqlDatabase = TxtSqlDb.Text.Trim();
                config.SqlUsername = TxtSqlUser.Text.Trim();
                config.SqlPassword = TxtSqlPass.Password.Trim();
                config.SqlUseWindowsAuth = ChkSqlWindowsAuth.IsChecked ?? false;
                config.SqlAutoSync = ChkSqlAutoSync.IsChecked ?? false;
                config.SqlSyncIntervalMinutes = int.TryParse(TxtSqlInterval.Text, out int sInv) && sInv > 0 ? sInv : 5;
                // Both queries are stored trimmed, so a box left blank stores an empty string. On
                // the next load, LoadErpSettings then leaves that box's existing text in place.
                config.SqlQuery = TxtSqlQuery.Text.Trim();
                config.SqlLinesQuery = TxtSqlLinesQuery.Text.Trim();

                // The timestamp is set in UTC just before the save, so it records when this save
                // happened.
                config.UpdatedAt = DateTime.UtcNow;
                await _db.SaveChangesAsync();

                AppMessageBox.Show("تم حفظ كافة إعدادات موصلات الـ ERP وخادم التوقيع ومراقب المجلدات وموصل SQL بنجاح!", "حفظ الإعدادات", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppMessageBox.Show($"خطأ أثناء حفظ إعدادات الـ ERP:\n{ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Requires all four Odoo fields to be non-blank before calling the service. The result
        /// only changes the status badge and shows a message; nothing is saved.
        /// </summary>
        private async void BtnTestOdoo_Click(object sender, RoutedEventArgs e)
        {
            string url = TxtOdooUrl.Text.Trim();
            string db = TxtOdooDb.Text.Trim();
            string user = TxtOdooUser.Text.Trim();
            string pass = TxtOdooPass.Password.Trim();

            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(db) ||
                string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
            {
                AppMessageBox.Show("يرجى ملء جميع حقول الاتصال بـ Odoo (الرابط، اسم القاعدة، اسم المستخدم، كلمة المرور/API Key).", "بيانات غير مكتملة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The wait cursor and disabled button last for the whole await, which blocks a
                // second click while a test is running. The finally block restores both even when
                // the service throws.
                Mouse.OverrideCursor = Cursors.Wait;
                BtnTestOdoo.IsEnabled = false;

                var (success, message, uid, version) = await _odooService.TestConnectionAsync(url, db, user, pass);

                if (success)
                {
                    // The version returned by the service is shown inside the status text.
                    TxtOdooStatus.Text = $"متصل بنجاح ({version})";
                    // The badge colour and text colour are set together for the success state. The
                    // failure branch sets its own pair, so the badge always matches the latest
                    // result.
                    BadgeOdooStatus.Background = new SolidColorBrush(Color.FromRgb(220, 252, 231));
                    TxtOdooStatus.Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52));
                    AppMessageBox.Show($"{message}\n\nجاهز لسحب الفواتير والتزامن مع مصلحة الضرائب المصرية!", "نجاح الاتصال بـ Odoo", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    TxtOdooStatus.Text = "فشل الاتصال";
                    BadgeOdooStatus.Background = new SolidColorBrush(Color.FromRgb(254, 242, 242));
                    TxtOdooStatus.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                    AppMessageBox.Show(message, "فشل الاتصال بـ Odoo", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                AppMessageBox.Show($"خطأ أثناء اختبار الاتصال بـ Odoo: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnTestOdoo.IsEnabled = true;
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Fetches invoices with the current form values and appends only those not already queued.
        /// The fields are passed as typed to the service.
        /// </summary>
        private async void BtnFetchOdoo_Click(object sender, RoutedEventArgs e)
        {
            string url = TxtOdooUrl.Text.Trim();
            string db = TxtOdooDb.Text.Trim();
            string user = TxtOdooUser.Text.Trim();
            string pass = TxtOdooPass.Password.Trim();

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                BtnFetchOdoo.IsEnabled = false;

                // The last argument is passed through to FetchInvoicesAsync unchanged.
                var (success, message, invoices) = await _odooService.FetchInvoicesAsync(url, db, user, pass, 50);

                if (success)
                {
                    int added = 0;
                    foreach (var inv in invoices)
                    {
                        // An invoice counts as queued when an entry with ErpSource "Odoo" and the
                        // same ErpId is already in _erpInvoices. If 50 come back and 48 are
                        // queued, only 2 are added, so fetching again does not create duplicates.
                        if (!_erpInvoices.Any(x => x.ErpSource == "Odoo" && x.ErpId == inv.ErpId))
                        {
                            _erpInvoices.Add(inv);
                            added++;
                        }
                    }
                    // Done after the loop, so the counter reflects all additions at once.
                    UpdateErpQueueCount();
                    // The message reports the added count, not the fetched count. A fetch that
                    // returns only known invoices reports 0 added.
                    AppMessageBox.Show($"{message}\nتمت إضافة {added} فواتير جديدة إلى قائمة الإرسال بالمنظومة.", "سحب فواتير Odoo", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    AppMessageBox.Show(message, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                AppMessageBox.Show($"خطأ أثناء استيراد الفواتير من Odoo: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Restored in finally, so the button becomes usable again after both a failed
                // fetch and an exception.
                BtnFetchOdoo.IsEnabled = true;
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Follows the same flow as BtnTestOdoo_Click, with a URL, key and secret that must all be
        /// non-blank. It updates the ERPNext badge and text with the same success and failure
        /// colour pairs.
        /// </summary>
        private async void BtnTestErpNext_Click(object sender, RoutedEventArgs e)
        {
            string url = TxtErpNextUrl.Text.Trim();
            string key = TxtErpNextKey.Text.Trim();
            string secret = TxtErpNextSecret.Password.Trim();

            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret))
            {
                AppMessageBox.Show("يرجى ملء كافة حقول ERPNext (الرابط، API Key، API Secret).", "بيانات غير مكتملة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                BtnTestErpNext.IsEnabled = false;

                // The user value returned by the service is not used in the message shown; only
                // the flag and the message are.
                var (success, message, user) = await _erpNextService.TestConnectionAsync(url, key, secret);

                if (success)
                {
                    TxtErpNextStatus.Text = "متصل بنجاح";
                    BadgeErpNextStatus.Background = new SolidColorBrush(Color.FromRgb(220, 252, 231));
                    TxtErpNextStatus.Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52));
                    AppMessageBox.Show($"{message}\nتم التحقق من الصلاحيات والاتصال بـ ERPNext بنجاح!", "نجاح الاتصال", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    TxtErpNextStatus.Text = "فشل الاتصال";
                    BadgeErpNextStatus.Background = new SolidColorBrush(Color.FromRgb(254, 242, 242));
                    TxtErpNextStatus.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                    AppMessageBox.Show(message, "فشل الاتصال بـ ERPNext", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                AppMessageBox.Show($"خطأ أثناء اختبار ERPNext: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Restores the button and cursor whether the test succeeded, failed or threw.
                BtnTestErpNext.IsEnabled = true;
                Mouse.OverrideCursor = null;
            }
        }

        #endregion
    }
}
