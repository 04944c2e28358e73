/*
 * Manages the window's point-of-sale devices: it shows a status badge, switches the active device,
 * saves the settings form, tests authentication through _etaApi, and adds or deletes device rows.
 * It also handles the super-admin password change and sets which navigation entries each role can
 * see. The first Branch row holds a copy of the active PosDevice's serial, OS version and client
 * credentials. Selection, activation and the settings form each write to both the device rows and
 * that Branch row. All work goes through the shared _db context, and changes are saved with
 * SaveChanges before the lists and forms are reloaded.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Eta.Desktop.UI;

namespace Eta.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Picks one of three badge states from the device passed in: no device, fully linked, or
    /// partly linked. Each state sets the text, background, border and foreground together, so a
    /// new state must set all four or it will keep colours from the previous one.
    /// </summary>
    private void UpdatePosDeviceStatusBadge(Eta.Domain.Models.PosDevice dev)
    {
        // Both badge elements can still be null if this runs before the window's named elements
        // are set up, so the method does nothing until both exist.
        if (BadgePosDeviceStatus == null || TxtPosDeviceStatusBadge == null) return;
        // A null device means there is no device to show, and it gets the same colours as the
        // partly linked warning below.
        if (dev == null)
        {
            TxtPosDeviceStatusBadge.Text = "⚠️ لا توجد نقاط بيع";
            BadgePosDeviceStatus.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 243, 199));
            BadgePosDeviceStatus.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 211, 77));
            TxtPosDeviceStatusBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 83, 9));
        }
        else
        {
            // Linked means client id, client secret and serial are all non-blank, and
            // ClientSecret2 is not checked. For example, a device with a serial and client id but
            // a blank secret falls to the warning branch.
            bool isLinked = !string.IsNullOrWhiteSpace(dev.ClientId) && !string.IsNullOrWhiteSpace(dev.ClientSecret) && !string.IsNullOrWhiteSpace(dev.SerialNumber);
            if (isLinked)
            {
                TxtPosDeviceStatusBadge.Text = "🟢 متصل: " + dev.SerialNumber;
                BadgePosDeviceStatus.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 252, 231));
                BadgePosDeviceStatus.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(134, 239, 172));
                TxtPosDeviceStatusBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(21, 128, 61));
            }
            else
            {
                // A null SerialNumber joins as an empty string, so the text then shows only the
                // label and the suffix.
                TxtPosDeviceStatusBadge.Text = "⚠️ سيريال: " + dev.SerialNumber + " (غير مكتمل الربط)";
                BadgePosDeviceStatus.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 243, 199));
                BadgePosDeviceStatus.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 211, 77));
                TxtPosDeviceStatusBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 83, 9));
            }
        }
    }

    /// <summary>
    /// Runs when the user picks a device in the combo box. It makes that device the only active
    /// one, copies its credentials to the first Branch, saves once, and then refreshes the badge,
    /// the settings fields and the grid.
    /// </summary>
    private void CmbPosDevicesSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards against firing while the window is still starting up or before a database context
        // exists, because setting up the combo's items can raise this event early.
        if (!_isInitialized || _db == null) return;
        // Any selected item that is not a PosDevice, including a cleared selection, becomes null
        // and is ignored.
        var selectedPos = (CmbPosDevicesSelector?.SelectedItem as Eta.Domain.Models.PosDevice);
        if (selectedPos == null) return;

        try
        {
            // 1. Mark selected item as active, deactivate others
            var allDevs = _db.PosDevices.ToList();
            // Loads every device and sets IsActive by comparing ids, so exactly the chosen row
            // ends up true even when several were true before.
            foreach (var dev in allDevs)
            {
                dev.IsActive = (dev.Id == selectedPos.Id);
            }

            // 2. Sync to primary Branch record too
            var branch = _db.Branches.FirstOrDefault();
            // Without a Branch row only the device flags change. No branch is created here, unlike
            // in the save handler.
            if (branch != null)
            {
                branch.SerialDevice = selectedPos.SerialNumber;
                branch.SystemVersion = selectedPos.OsVersion;
                branch.ClientIdPos = selectedPos.ClientId;
                branch.ClientSecretPos = selectedPos.ClientSecret;
                branch.ClientSecretPos2 = selectedPos.ClientSecret2;
                // A blank BranchCode leaves the branch's existing BranchId in place, while the
                // other credential fields are always overwritten, blank values included.
                if (!string.IsNullOrWhiteSpace(selectedPos.BranchCode))
                {
                    branch.BranchId = selectedPos.BranchCode;
                }
            }

            // One SaveChanges writes both the IsActive flags and the branch copy, so a failure
            // here throws before any screen refresh and is reported by the catch block.
            _db.SaveChanges();

            // 3. Update POS widget status badge & Settings POS fields
            UpdatePosDeviceStatusBadge(selectedPos);
            // The settings form is reloaded after the save so it shows the values just written to
            // the database. The grid's Items.Refresh then redraws rows whose IsActive changed on
            // the objects it already holds.
            LoadPosSettingsFromDatabase();
            if (DgPosDevices != null) DgPosDevices.Items.Refresh();
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("تعذر تفعيل نقطة البيع المختارة:\n\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Reloads the device list and then always shows a success message. Any exception from the
    /// reload is not caught here.
    /// </summary>
    private void BtnRefreshPosDevicesInPosTab_Click(object sender, RoutedEventArgs e)
    {
        RefreshPosDevicesList();
        AppMessageBox.Show(
            "تم تحديث قائمة نقاط البيع المسجلة والمتصلة بنجاح.",
            "تحديث نقاط البيع",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Sends the user to the settings section by calling the shared navigation handler as if the
    /// settings entry had been clicked.
    /// </summary>
    private void BtnOpenPosSettingsFromPosTab_Click(object sender, RoutedEventArgs e)
    {
        Nav_Click(NavSettings, new RoutedEventArgs());
    }

    /// <summary>
    /// Saves the settings form to the first Branch, creating that row if there is none, and to the
    /// active device. If no device is active, it creates a new active device from the form. Values
    /// are trimmed first.
    /// </summary>
    private void BtnSavePosSettings_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the selection handler, this one has no guard on _db.
        var branch = _db.Branches.FirstOrDefault();
        if (branch == null)
        {
            branch = new Eta.Domain.Models.Branch();
            _db.Branches.Add(branch);
        }

        string serial = TxtSettingsPosSerial.Text.Trim();
        string model = TxtSettingsPosModel.Text.Trim();
        string osVer = TxtSettingsPosOsVersion.Text.Trim();
        string clientId = TxtSettingsPosClientId.Text.Trim();
        string clientSecret = TxtSettingsPosClientSecret.Text.Trim();
        // The second secret box may not exist, and in that case an empty string is stored.
        string clientSecret2 = TxtSettingsPosClientSecret2 != null ? TxtSettingsPosClientSecret2.Text.Trim() : "";
        string branchCode = TxtSettingsPosBranchCode.Text.Trim();
        string devName = TxtSettingsPosDeviceName.Text.Trim();

        // Save directly to Branch Settings
        branch.SerialDevice = serial;
        // The branch gets "1.0" when the OS version is blank. The device row below stores osVer as
        // typed, so it can be left blank.
        branch.SystemVersion = string.IsNullOrWhiteSpace(osVer) ? "1.0" : osVer;
        branch.ClientIdPos = clientId;
        branch.ClientSecretPos = clientSecret;
        branch.ClientSecretPos2 = clientSecret2;
        if (!string.IsNullOrWhiteSpace(branchCode))
        {
            branch.BranchId = branchCode;
        }

        // Sync immediately to PosDevice equipment register if an active device exists
        var activeDev = _db.PosDevices.FirstOrDefault(d => d.IsActive);
        // Only the first device with IsActive is updated. When none is active, the form creates a
        // new device, already marked active, with the same values.
        if (activeDev != null)
        {
            // A blank name keeps the device's existing name. Every other field, including an empty
            // branch code, is overwritten.
            activeDev.DeviceName = string.IsNullOrWhiteSpace(devName) ? activeDev.DeviceName : devName;
            activeDev.SerialNumber = serial;
            activeDev.Model = model;
            activeDev.OsVersion = osVer;
            activeDev.ClientId = clientId;
            activeDev.ClientSecret = clientSecret;
            activeDev.ClientSecret2 = clientSecret2;
            activeDev.BranchCode = branchCode;
        }
        else
        {
            // The fallback name is used when the name box is blank. No ActivityCode or CreatedAt
            // is set in this path, unlike in the modal's add handler.
            _db.PosDevices.Add(new Eta.Domain.Models.PosDevice
            {
                DeviceName = string.IsNullOrWhiteSpace(devName) ? "نقطة البيع الرئيسية" : devName,
                SerialNumber = serial,
                Model = model,
                OsVersion = osVer,
                ClientId = clientId,
                ClientSecret = clientSecret,
                ClientSecret2 = clientSecret2,
                BranchCode = branchCode,
                IsActive = true
            });
        }

        // A single save commits the branch, whether it was new or changed, and the device change
        // together, and then the grid is reloaded.
        _db.SaveChanges();
        RefreshPosDevicesList();

        AppMessageBox.Show(
            "✅ تم حفظ وتأكيد إعدادات جهاز نقطة البيع (POS) النشط بنجاح.",
            "تم الحفظ بنجاح",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Tests the credentials typed in the settings form without saving them, by asking _etaApi for
    /// a POS access token. The async void handler keeps the wait cursor until the call finishes or
    /// fails.
    /// </summary>
    private async void BtnTestPosConnection_Click(object sender, RoutedEventArgs e)
    {
        string clientId = TxtSettingsPosClientId.Text.Trim();
        string clientSecret = TxtSettingsPosClientSecret.Text.Trim();
        string clientSecret2 = TxtSettingsPosClientSecret2 != null ? TxtSettingsPosClientSecret2.Text.Trim() : "";
        string serial = TxtSettingsPosSerial.Text.Trim();
        string osVer = TxtSettingsPosOsVersion.Text.Trim();

        // Client id and secret are checked before the serial, so a form missing all three only
        // shows the credentials warning.
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
        {
            AppMessageBox.Show("يرجى إدخال Client ID و Client Secret لنقطة البيع أولاً قبل إجراء الفحص.", "بيانات ناقصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(serial))
        {
            AppMessageBox.Show("يرجى إدخال الرقم التسلسلي لجهاز نقطة البيع (posserial) المسجل لدى مصلحة الضرائب.", "بيانات ناقصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var branch = _db.Branches.FirstOrDefault();
        // Only the exact, case-sensitive string "Production" selects production. A missing branch
        // or a value such as "production" or "Live" selects preproduction.
        var env = branch?.EnvironmentType == "Production" ? Eta.Domain.Enums.EtaEnvironment.Production : Eta.Domain.Enums.EtaEnvironment.Preproduction;
        string envName = env == Eta.Domain.Enums.EtaEnvironment.Production ? "البيئة الفعلية / الإنتاجية" : "البيئة التجريبية (Preproduction)";

        try
        {
            // The wait cursor is set inside the try so that the finally block resets it on
            // success, on failure, and when a token response is returned without a token.
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            var tokenResp = await _etaApi.AuthenticatePosAsync(clientId, clientSecret, serial, string.IsNullOrWhiteSpace(osVer) ? "1.0" : osVer, env, clientSecret2);
            // A success message appears only when a non-empty access token comes back. A null
            // response or an empty token ends with no message, and only the cursor is reset.
            if (tokenResp != null && !string.IsNullOrWhiteSpace(tokenResp.AccessToken))
            {
                // The call with false runs only after a successful authentication and before the
                // success message is shown.
                ClearAllDemoAndMockupData(false);
                AppMessageBox.Show(
                    $"✅ تم الاتصال والمصادقة بنجاح مع منظومة الإيصال الإلكتروني (ETA POS)!\n\n" +
                    $"• بيئة التشغيل: {envName}\n" +
                    $"• الرقم التسلسلي للجهاز: {serial}\n" +
                    $"• صلاحية جلسة التوكن: {tokenResp.ExpiresIn} ثانية\n" +
                    $"• نوع التوكن: {tokenResp.TokenType}\n\n" +
                    $"الجهاز معتمد ومطابق وجاهز لإصدار وإرسال الإيصالات التسلسلية اللحظية لمصلحة الضرائب.",
                    "نجاح اتصال نقطة البيع", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            // The raw exception text goes through EtaErrorTranslator before it is shown, so the
            // user sees the translated message rather than ex.Message.
            string translated = Eta.Core.Validation.EtaErrorTranslator.Translate(ex.Message);
            AppMessageBox.Show("فشل الاتصال بمنظومة الإيصال الإلكتروني (POS):\n\n" + translated, "خطأ في اتصال نقطة البيع", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Clearing OverrideCursor gives control of the cursor back to the individual controls.
            System.Windows.Input.Mouse.OverrideCursor = null;
        }
    }

    // ----- POS DEVICE MODAL & CRUD ACTIONS -----

    private void BtnOpenAddPosDeviceModal_Click(object sender, RoutedEventArgs e)
    {
        // The suggested index is the current device count plus one. With two devices the name ends
        // in 3 and the serial becomes POS-DEV-003. D3 pads to three digits, and a count of 999
        // gives POS-DEV-1000.
        int nextIdx = _db.PosDevices.Count() + 1;
        TxtModalPosName.Text = $"كاشير فرعي {nextIdx}";
        TxtModalPosSerial.Text = $"POS-DEV-{nextIdx:D3}";
        TxtModalPosModel.Text = "Aspect-POS-Terminal";
        TxtModalPosOsVersion.Text = "1.0";
        TxtModalPosClientId.Text = string.Empty;
        TxtModalPosClientSecret.Text = string.Empty;
        if (TxtModalPosClientSecret2 != null) TxtModalPosClientSecret2.Text = string.Empty;
        // The branch and activity codes are pre-filled from the settings screen's branch fields,
        // not from any existing device.
        TxtModalPosBranchCode.Text = TxtSettingsBranchId.Text.Trim();
        TxtModalPosActivityCode.Text = TxtSettingsActivityCode.Text.Trim();
        TxtAddPosDeviceError.Visibility = Visibility.Collapsed;
        AddPosDeviceOverlay.Visibility = Visibility.Visible;
    }

    private void BtnCancelAddPosDevice_Click(object sender, RoutedEventArgs e)
    {
        AddPosDeviceOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Validates the modal, inserts a new device with defaults for blank optional fields, saves it,
    /// closes the overlay and reloads the list.
    /// </summary>
    private void BtnSaveNewPosDevice_Click(object sender, RoutedEventArgs e)
    {
        string name = TxtModalPosName.Text.Trim();
        string serial = TxtModalPosSerial.Text.Trim();
        string model = TxtModalPosModel.Text.Trim();
        string osVer = TxtModalPosOsVersion.Text.Trim();
        string clId = TxtModalPosClientId.Text.Trim();
        string clSec = TxtModalPosClientSecret.Text.Trim();
        string clSec2 = TxtModalPosClientSecret2 != null ? TxtModalPosClientSecret2.Text.Trim() : "";
        string branchCode = TxtModalPosBranchCode.Text.Trim();
        string branchAct = TxtModalPosActivityCode.Text.Trim();

        // Only name and serial are required. Credentials can be left blank, and such a device
        // later shows the partly linked badge and is refused by the grid test.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(serial))
        {
            TxtAddPosDeviceError.Text = "يرجى إدخال اسم الجهاز والرقم التسلسلي المسجل بالمصلحة.";
            TxtAddPosDeviceError.Visibility = Visibility.Visible;
            return;
        }

        // The new device is active only when the table is empty, so later additions start inactive
        // and must be activated explicitly.
        bool isFirstDevice = !_db.PosDevices.Any();
        // Blank model, OS version, branch code and activity code are replaced with fixed defaults.
        // CreatedAt is stored in UTC.
        var newDev = new Eta.Domain.Models.PosDevice
        {
            DeviceName = name,
            SerialNumber = serial,
            Model = string.IsNullOrWhiteSpace(model) ? "Aspect-POS-Terminal" : model,
            OsVersion = string.IsNullOrWhiteSpace(osVer) ? "1.0" : osVer,
            ClientId = clId,
            ClientSecret = clSec,
            ClientSecret2 = clSec2,
            BranchCode = string.IsNullOrWhiteSpace(branchCode) ? "0" : branchCode,
            ActivityCode = string.IsNullOrWhiteSpace(branchAct) ? "4610" : branchAct,
            IsActive = isFirstDevice,
            CreatedAt = DateTime.UtcNow
        };

        _db.PosDevices.Add(newDev);
        _db.SaveChanges();

        AddPosDeviceOverlay.Visibility = Visibility.Collapsed;
        RefreshPosDevicesList();

        AppMessageBox.Show(
            $"تمت إضافة جهاز نقطة البيع '{name}' بنجاح.",
            "تمت الإضافة",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Handles an activation button in the grid, whose Tag carries the row's device. It sets this
    /// device as the only active one, copies all its credentials to the first Branch, and reloads
    /// the form and list.
    /// </summary>
    private void BtnSetActivePosDevice_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the sender is a Button whose Tag holds a PosDevice.
        if (sender is Button btn && btn.Tag is Eta.Domain.Models.PosDevice dev)
        {
            // Mark only this device as active
            foreach (var d in _db.PosDevices.ToList())
            {
                // The comparison is by Id, so the Tag object does not have to be the same instance
                // that the context tracks.
                d.IsActive = (d.Id == dev.Id);
            }

            // Update active branch variables and settings screen
            _db.SaveChanges();
            // The device flags were already saved above, so if saving the branch fails afterwards,
            // the new active device stays in place.
            var branch = _db.Branches.FirstOrDefault();
            if (branch != null)
            {
                branch.SerialDevice = dev.SerialNumber;
                branch.SystemVersion = dev.OsVersion;
                branch.ClientIdPos = dev.ClientId;
                branch.ClientSecretPos = dev.ClientSecret;
                branch.ClientSecretPos2 = dev.ClientSecret2;
                // Unlike the combo selection, BranchId is overwritten here even when the device's
                // BranchCode is blank.
                branch.BranchId = dev.BranchCode;
                _db.SaveChanges();
            }

            LoadPosSettingsFromDatabase();
            RefreshPosDevicesList();

            AppMessageBox.Show(
                $"تم تعيين الجهاز '{dev.DeviceName}' (سيريال: {dev.SerialNumber}) كجهاز نقطة البيع النشط حالياً.",
                "تم التعيين",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Tests a stored device from its grid row. It reads the credentials from the device rather
    /// than from the settings form, and on success records LastSyncAt for that device.
    /// </summary>
    private async void BtnTestPosDeviceFromGrid_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is Eta.Domain.Models.PosDevice dev)
        {
            // Only client id and secret are required here. A blank serial is still sent to the
            // API.
            if (string.IsNullOrWhiteSpace(dev.ClientId) || string.IsNullOrWhiteSpace(dev.ClientSecret))
            {
                AppMessageBox.Show("الجهاز '" + dev.DeviceName + "' لا يحتوي على Client ID و Client Secret. يرجى إدخالهما أولاً.", "بيانات غير مكتملة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var branch = _db.Branches.FirstOrDefault();
            var env = branch?.EnvironmentType == "Production" ? Eta.Domain.Enums.EtaEnvironment.Production : Eta.Domain.Enums.EtaEnvironment.Preproduction;
            string envName = env == Eta.Domain.Enums.EtaEnvironment.Production ? "البيئة الفعلية" : "البيئة التجريبية";

            try
            {
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                var tokenResp = await _etaApi.AuthenticatePosAsync(dev.ClientId, dev.ClientSecret, dev.SerialNumber, string.IsNullOrWhiteSpace(dev.OsVersion) ? "1.0" : dev.OsVersion, env, dev.ClientSecret2);
                if (tokenResp != null && !string.IsNullOrWhiteSpace(tokenResp.AccessToken))
                {
                    // LastSyncAt is written in UTC and saved only after a token is received, so a
                    // failed test leaves the previous value in place.
                    dev.LastSyncAt = DateTime.UtcNow;
                    _db.SaveChanges();
                    RefreshPosDevicesList();
                    AppMessageBox.Show(
                        $"✅ تم الاتصال بنجاح مع مصلحة الضرائب المصرية لجهاز '{dev.DeviceName}' ({envName})!\n\n" +
                        $"• السيريال: {dev.SerialNumber}\n" +
                        $"• مدة صلاحية جلسة التوكن: {tokenResp.ExpiresIn} ثانية",
                        "نجاح فحص الجهاز", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                string translated = Eta.Core.Validation.EtaErrorTranslator.Translate(ex.Message);
                AppMessageBox.Show("فشل اتصال الجهاز '" + dev.DeviceName + "':\n\n" + translated, "خطأ في الاتصال", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }
    }

    /// <summary>
    /// Deletes the row's device after a yes/no confirmation, but refuses when it is the only device
    /// left.
    /// </summary>
    private void BtnDeletePosDevice_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is Eta.Domain.Models.PosDevice dev)
        {
            // A count of 1 or less blocks the deletion. With two devices either one can be
            // deleted, including the active one.
            int totalDevices = _db.PosDevices.Count();
            if (totalDevices <= 1)
            {
                AppMessageBox.Show("لا يمكن حذف جهاز نقطة البيع الوحيد المسجل بالنظام.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = AppMessageBox.Show(
                "هل أنت متأكد من حذف جهاز نقطة البيع '" + dev.DeviceName + "' من القائمة؟",
                "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Question);

            // Any answer other than Yes, including closing the dialog, leaves the device in place.
            if (confirm == MessageBoxResult.Yes)
            {
                _db.PosDevices.Remove(dev);
                _db.SaveChanges();
                RefreshPosDevicesList();
                LoadPosSettingsFromDatabase();
            }
        }
    }

    /// <summary>
    /// Checks the new password locally, then passes it to _userManager, which returns an ok flag
    /// and a message that is shown as it comes back.
    /// </summary>
    private void BtnChangeSuperAdminPass_Click(object sender, RoutedEventArgs e)
    {
        string newPass = TxtSettingsSuperAdminNewPass.Password;
        string confirmPass = TxtSettingsSuperAdminConfirmPass.Password;

        // IsNullOrWhiteSpace also rejects four spaces. "abc" fails the length check, and "abcd"
        // passes.
        if (string.IsNullOrWhiteSpace(newPass) || newPass.Length < 4)
        {
            AppMessageBox.Show("كلمة المرور الجديدة لـ Super Admin يجب ألا تقل عن 4 خانات.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (newPass != confirmPass)
        {
            AppMessageBox.Show("كلمة المرور وتأكيدها غير متطابقين.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Both password boxes are cleared only on success, so after a failure the user can retry
        // without typing again.
        var (ok, msg) = _userManager.ChangeSuperAdminPassword(newPass);
        if (ok)
        {
            TxtSettingsSuperAdminNewPass.Password = string.Empty;
            TxtSettingsSuperAdminConfirmPass.Password = string.Empty;
            AppMessageBox.Show(msg, "تم الحفظ", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            AppMessageBox.Show(msg, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Shows or hides navigation entries by the current user's role and, for two roles, opens a
    /// starting section. The four log and license controls depend only on the super-admin check,
    /// not on the role text.
    /// </summary>
    private void ApplyRolePermissions()
    {
        // A missing user or a null role is treated as Admin.
        var role = App.CurrentUser?.Role ?? "Admin";
        // This check comes from IsCurrentSuperAdmin and can differ from the role string below.
        bool canEditLicense = IsCurrentSuperAdmin();
        
        if (BtnQuickLicense != null) BtnQuickLicense.Visibility = canEditLicense ? Visibility.Visible : Visibility.Collapsed;
        if (NavTransmissionLogs != null) NavTransmissionLogs.Visibility = canEditLicense ? Visibility.Visible : Visibility.Collapsed;
        if (BtnShowInvoiceLogs != null) BtnShowInvoiceLogs.Visibility = canEditLicense ? Visibility.Visible : Visibility.Collapsed;
        if (BtnShowReceiptLogs != null) BtnShowReceiptLogs.Visibility = canEditLicense ? Visibility.Visible : Visibility.Collapsed;

        // The role names are matched exactly and are case-sensitive. Any other value falls through
        // to the Admin case.
        switch (role)
        {
            case "Cashier":
                NavDashboard.Visibility = Visibility.Collapsed;
                NavInvoice.Visibility = Visibility.Collapsed;
                NavBulkInvoice.Visibility = Visibility.Collapsed;
                NavReceipt.Visibility = Visibility.Visible;
                NavBulkReceipt.Visibility = Visibility.Visible;
                NavSentInvoices.Visibility = Visibility.Collapsed;
                NavReceivedInvoices.Visibility = Visibility.Collapsed;
                NavSentReceipts.Visibility = Visibility.Visible;
                NavReports.Visibility = Visibility.Visible;
                NavMaster.Visibility = Visibility.Collapsed;
                NavSettings.Visibility = Visibility.Collapsed;
                NavUsers.Visibility = Visibility.Collapsed;
                NavErp.Visibility = Visibility.Collapsed;
                // After it hides everything else, the cashier is sent to the receipt section, so
                // the section shown is one that stays visible for that role.
                Nav_Click(NavReceipt, new RoutedEventArgs());
                break;

            case "Accountant":
                NavDashboard.Visibility = Visibility.Visible;
                NavInvoice.Visibility = Visibility.Visible;
                NavBulkInvoice.Visibility = Visibility.Visible;
                NavReceipt.Visibility = Visibility.Visible;
                NavBulkReceipt.Visibility = Visibility.Visible;
                NavSentInvoices.Visibility = Visibility.Visible;
                NavReceivedInvoices.Visibility = Visibility.Visible;
                NavSentReceipts.Visibility = Visibility.Visible;
                NavReports.Visibility = Visibility.Visible;
                NavMaster.Visibility = Visibility.Visible;
                NavSettings.Visibility = Visibility.Collapsed;
                NavUsers.Visibility = Visibility.Collapsed;
                NavErp.Visibility = Visibility.Visible;
                break;

            case "Auditor":
                NavDashboard.Visibility = Visibility.Visible;
                NavInvoice.Visibility = Visibility.Collapsed;
                NavBulkInvoice.Visibility = Visibility.Collapsed;
                NavReceipt.Visibility = Visibility.Collapsed;
                NavBulkReceipt.Visibility = Visibility.Collapsed;
                NavSentInvoices.Visibility = Visibility.Visible;
                NavReceivedInvoices.Visibility = Visibility.Visible;
                NavSentReceipts.Visibility = Visibility.Visible;
                NavReports.Visibility = Visibility.Visible;
                NavMaster.Visibility = Visibility.Collapsed;
                NavSettings.Visibility = Visibility.Collapsed;
                NavUsers.Visibility = Visibility.Collapsed;
                NavErp.Visibility = Visibility.Collapsed;
                Nav_Click(NavReports, new RoutedEventArgs());
                break;

            case "SuperAdmin":
                NavDashboard.Visibility = Visibility.Visible;
                NavInvoice.Visibility = Visibility.Visible;
                NavBulkInvoice.Visibility = Visibility.Visible;
                NavReceipt.Visibility = Visibility.Visible;
                NavBulkReceipt.Visibility = Visibility.Visible;
                NavSentInvoices.Visibility = Visibility.Visible;
                NavReceivedInvoices.Visibility = Visibility.Visible;
                NavSentReceipts.Visibility = Visibility.Visible;
                NavReports.Visibility = Visibility.Visible;
                NavMaster.Visibility = Visibility.Visible;
                NavSettings.Visibility = Visibility.Visible;
                NavUsers.Visibility = Visibility.Visible;
                NavErp.Visibility = Visibility.Visible;
                break;

            // Admin and unknown roles get every entry except settings. Only SuperAdmin also sees
            // settings, and users management is visible to both.
            case "Admin":
            default:
                NavDashboard.Visibility = Visibility.Visible;
                NavInvoice.Visibility = Visibility.Visible;
                NavBulkInvoice.Visibility = Visibility.Visible;
                NavReceipt.Visibility = Visibility.Visible;
                NavBulkReceipt.Visibility = Visibility.Visible;
                NavSentInvoices.Visibility = Visibility.Visible;
                NavReceivedInvoices.Visibility = Visibility.Visible;
                NavSentReceipts.Visibility = Visibility.Visible;
                NavReports.Visibility = Visibility.Visible;
                NavMaster.Visibility = Visibility.Visible;
                NavSettings.Visibility = Visibility.Collapsed;
                NavUsers.Visibility = Visibility.Visible;
                NavErp.Visibility = Visibility.Visible;
                break;
        }
    }
}
