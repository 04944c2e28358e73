/*
 * Handles the main window's license and tax-portal connection screens. License activation and
 * rechecks go through _licenseManager, and the lock overlay is shown when a check fails. Company,
 * tax-portal and POS settings sent with an activation are imported into the database, and the
 * settings screen and POS selectors are kept in step with it. Every method here reads and writes
 * only the first Branch row. The server URL is taken from the settings field, or
 * LicenseManager.DefaultServerBaseUrl when that field is blank. Activation and a successful
 * recheck call CheckAndApplyLicenseState(false) after the license call and only then start
 * _heartbeatTimer.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Eta.Core.Validation;
using Eta.Domain.Enums;
using Eta.Domain.Models;
using Eta.Infrastructure.Http;
using Eta.Infrastructure.Licensing;
using Eta.Infrastructure.Persistence;
using Eta.Desktop.UI;

namespace Eta.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Copies a cloud configuration payload into the first Branch and syncs one POS device. It
    /// saves both once, then refreshes the settings controls and POS lists from the stored values.
    /// A text field overwrites the stored value only when the payload value is non-blank, and it is
    /// trimmed first. The environment and the auto-sign flag are always overwritten. summary
    /// gathers one bullet line per applied item. The method returns true on every path that reaches
    /// its end; an exception from SaveChanges propagates to the caller.
    /// </summary>
    private bool ApplyCloudEtaConfig(EtaConfigPayload config, out string summary)
    {
        var sb = new System.Text.StringBuilder();
        // An empty Branches table gets a new row here, which is only tracked until the single
        // SaveChanges further down.
        var branch = _db.Branches.FirstOrDefault();
        if (branch == null)
        {
            branch = new Eta.Domain.Models.Branch();
            _db.Branches.Add(branch);
        }

        // 1. Company & VAT
        if (!string.IsNullOrWhiteSpace(config.CompanyName))
        {
            branch.Name = config.CompanyName.Trim();
            sb.AppendLine($"• اسم المنشأة: {branch.Name}");
        }
        if (!string.IsNullOrWhiteSpace(config.TaxRegistrationNumber))
        {
            // The tax registration number fills both RegistrationNumber and TaxNumber, so the two
            // always match after an import that carries it.
            branch.RegistrationNumber = config.TaxRegistrationNumber.Trim();
            branch.TaxNumber = config.TaxRegistrationNumber.Trim();
            sb.AppendLine($"• رقم التسجيل الضريبي (RIN): {branch.RegistrationNumber}");
        }
        if (!string.IsNullOrWhiteSpace(config.ActivityCode))
        {
            branch.ActivityCode = config.ActivityCode.Trim();
            sb.AppendLine($"• كود النشاط: {branch.ActivityCode}");
        }
        if (!string.IsNullOrWhiteSpace(config.BranchCode))
        {
            // The branch code is stored in BranchId and adds no summary line.
            branch.BranchId = config.BranchCode.Trim();
        }
        // The comparison ignores case but not surrounding spaces. "production" becomes
        // "Production", while null, "Prod" or " Production" all become "Preproduction". The stored
        // spelling is normalised because later checks compare against the exact string
        // "Production".
        branch.EnvironmentType = string.Equals(config.EtaEnvironment, "Production", StringComparison.OrdinalIgnoreCase) ? "Production" : "Preproduction";
        sb.AppendLine($"• بيئة المنظومة: {(branch.EnvironmentType == "Production" ? "الإنتاجية الفعلية" : "التجريبية (Sandbox)")}");

        if (!string.IsNullOrWhiteSpace(config.ClientId))
        {
            branch.ClientId = config.ClientId.Trim();
            // Credential summary lines only report that a value changed and never include the
            // value itself.
            sb.AppendLine("• مفتاح العميل للفاتورة (Client ID): تم التحديث بنجاح");
        }
        if (!string.IsNullOrWhiteSpace(config.ClientSecret))
        {
            branch.ClientSecret = config.ClientSecret.Trim();
            sb.AppendLine("• الرمز السري للفاتورة (Client Secret 1): تم التحديث بنجاح");
        }
        if (!string.IsNullOrWhiteSpace(config.ClientSecret2))
        {
            branch.ClientSecret2 = config.ClientSecret2.Trim();
            sb.AppendLine("• الرمز السري الاحتياطي للفاتورة (Client Secret 2): تم التحديث بنجاح");
        }
        if (!string.IsNullOrWhiteSpace(config.TokenPin))
        {
            branch.TokenPin = config.TokenPin.Trim();
            sb.AppendLine("• الرمز السري للتوكن (Token PIN): تم الاستيراد");
        }

        // Assigned unconditionally, so a payload with false turns auto-signing off even if it was
        // on.
        branch.AutoSignInvoiceOnSend = config.AutoSignInvoices;

        // 2. Centralized POS Registry Sync
        if (config.Pos != null && !string.IsNullOrWhiteSpace(config.Pos.SerialNumber))
        {
            var posSerial = config.Pos.SerialNumber.Trim();
            // Picks the device with the same serial, else the active device, else any device. An
            // unrelated existing device is therefore re-serialed rather than a second one being
            // added. For example, if the table holds one inactive device with serial A and the
            // payload brings serial B, that device becomes B.
            var posDevice = _db.PosDevices.FirstOrDefault(d => d.SerialNumber == posSerial)
                         ?? _db.PosDevices.FirstOrDefault(d => d.IsActive)
                         ?? _db.PosDevices.FirstOrDefault();

            if (posDevice == null)
            {
                // A device is created only when the table is empty; the default name is used when
                // the payload has none.
                posDevice = new PosDevice { DeviceName = string.IsNullOrWhiteSpace(config.Pos.DeviceName) ? "نقطة البيع الرئيسية (POS 1)" : config.Pos.DeviceName.Trim() };
                _db.PosDevices.Add(posDevice);
            }

            posDevice.SerialNumber = posSerial;
            if (!string.IsNullOrWhiteSpace(config.Pos.DeviceName)) posDevice.DeviceName = config.Pos.DeviceName.Trim();
            if (!string.IsNullOrWhiteSpace(config.Pos.Model)) posDevice.Model = config.Pos.Model.Trim();
            if (!string.IsNullOrWhiteSpace(config.Pos.OsVersion)) posDevice.OsVersion = config.Pos.OsVersion.Trim();
            if (!string.IsNullOrWhiteSpace(config.Pos.ClientId)) posDevice.ClientId = config.Pos.ClientId.Trim();
            if (!string.IsNullOrWhiteSpace(config.Pos.ClientSecret)) posDevice.ClientSecret = config.Pos.ClientSecret.Trim();
            if (!string.IsNullOrWhiteSpace(config.Pos.ClientSecret2)) posDevice.ClientSecret2 = config.Pos.ClientSecret2.Trim();
            if (!string.IsNullOrWhiteSpace(config.Pos.BranchCode)) posDevice.BranchCode = config.Pos.BranchCode.Trim();
            // Marks this device active without touching the IsActive flag of any other device.
            posDevice.IsActive = true;

            // The branch's POS fields mirror the device after the merge, so fields the payload
            // left blank keep whatever the device already held.
            branch.SerialDevice = posDevice.SerialNumber;
            branch.ClientIdPos = posDevice.ClientId;
            branch.ClientSecretPos = posDevice.ClientSecret;
            branch.ClientSecretPos2 = posDevice.ClientSecret2;
            branch.SystemVersion = posDevice.OsVersion;
            // The receipt document version falls back to "1.2" when the payload gives none.
            branch.DocumentTypeVersionPos = string.IsNullOrWhiteSpace(config.Pos.ReceiptVersion) ? "1.2" : config.Pos.ReceiptVersion.Trim();

            sb.AppendLine($"• جهاز الكاشير POS: {posDevice.DeviceName} (سيريال: {posDevice.SerialNumber})");
        }

        // One save persists the branch and device changes together; nothing above writes to the
        // database.
        _db.SaveChanges();

        // 3. Refresh Settings UI safely
        TxtSettingsCompanyName.Text = branch.Name;
        TxtSettingsRin.Text = branch.RegistrationNumber;
        TxtSettingsActivityCode.Text = branch.ActivityCode;
        TxtSettingsBranchId.Text = branch.BranchId;
        TxtSettingsClientId.Text = branch.ClientId;
        TxtSettingsClientSecret.Text = branch.ClientSecret;
        // Only some controls are null-checked. The unchecked text boxes are assumed to exist once
        // the window is built.
        if (TxtSettingsClientSecret2 != null) TxtSettingsClientSecret2.Text = branch.ClientSecret2 ?? "";
        if (TxtSettingsPosClientSecret2 != null) TxtSettingsPosClientSecret2.Text = branch.ClientSecretPos2 ?? "";
        TxtSettingsTokenPin.Text = branch.TokenPin;
        if (ChkSettingsAutoSignInvoices != null) ChkSettingsAutoSignInvoices.IsChecked = branch.AutoSignInvoiceOnSend;
        if (ChkAutoSignInvoices != null) ChkAutoSignInvoices.IsChecked = branch.AutoSignInvoiceOnSend;
        if (ChkAutoSignSingleInvoice != null) ChkAutoSignSingleInvoice.IsChecked = branch.AutoSignInvoiceOnSend;

        TxtEnv.Text = branch.EnvironmentType == "Production" ? "البيئة الفعلية (Production)" : "البيئة التجريبية (Preprod)";
        // Green background for Production, blue for any other environment.
        BadgeEnv.Background = branch.EnvironmentType == "Production" ? new SolidColorBrush(Color.FromRgb(22, 163, 74)) : new SolidColorBrush(Color.FromRgb(2, 132, 199));
        // Combo index 1 stands for Production and 0 for preproduction, matching the two values
        // normalised above.
        if (CmbSettingsEnvironment != null) CmbSettingsEnvironment.SelectedIndex = branch.EnvironmentType == "Production" ? 1 : 0;
        TxtCompanySubtitle.Text = $"{branch.Name} | رقم التسجيل: {branch.RegistrationNumber} | Northwind Soft LTD";

        // Loads the POS fields first, then rebinds the lists. RefreshPosDevicesList may add a
        // default terminal when the import carried no POS data and the table is empty.
        LoadPosSettingsFromDatabase();
        RefreshPosDevicesList();

        ClearAllDemoAndMockupData(false);

        summary = sb.ToString();
        return true;
    }

    /// <summary>
    /// Asks the license server for a heartbeat, then re-evaluates the local license gate. The lock
    /// overlay and an error dialog appear if either check fails. The success dialog's title depends
    /// on whether the answer came from the remote server or from the local license.
    /// </summary>
    private async void BtnCheckHeartbeat_Click(object sender, RoutedEventArgs e)
    {
        var serverUrl = string.IsNullOrWhiteSpace(TxtSettingsServerUrl.Text) ? LicenseManager.DefaultServerBaseUrl : TxtSettingsServerUrl.Text.Trim();

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var (isValid, isRemote, message) = await _licenseManager.CheckRemoteHeartbeatAsync(serverUrl);
            // The wait cursor is cleared before any dialog opens, and again in the catch, so an
            // exception from the heartbeat call cannot leave it stuck.
            Mouse.OverrideCursor = null;

            // Both the server answer and the local gate must pass. A valid heartbeat with a
            // failing gate still locks the window.
            var gateOk = CheckAndApplyLicenseState(false);
            if (!isValid || !gateOk)
            {
                LockOverlay.Visibility = Visibility.Visible;
                TxtOverlayAlert.Text = "⚠️ " + message;
                AppMessageBox.Show(message, "تم إيقاف الترخيص عن بُعد", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                AppMessageBox.Show(message, isRemote ? "فحص نبضات سيرفر Aspect" : "فحص الترخيص المحلي", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            AppMessageBox.Show("خطأ أثناء فحص الترخيص: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Unlinks the license from this machine only after the user confirms with Yes. Any other
    /// answer does nothing.
    /// </summary>
    private async void BtnResetLicenseLocal_Click(object sender, RoutedEventArgs e)
    {
        var res = AppMessageBox.Show(
            "هل أنت متأكد من فك ارتباط الترخيص من هذا الجهاز؟\nسيتطلب البرنامج إعادة التفعيل بمفتاح صالح.",
            "تأكيد فك الارتباط", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (res == MessageBoxResult.Yes)
        {
            await _licenseManager.ResetLocalLicenseAsync();
            // License state is re-applied right after the reset so the window reflects the
            // unlinked state; the returned gate result is not used here.
            CheckAndApplyLicenseState(false);
            AppMessageBox.Show("تم فك الترخيص من هذا الجهاز بنجاح.", "تم", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Activates online with the key typed in the overlay. A blank key only sets the overlay alert
    /// and never contacts the server. On success the key is shown upper-cased in both key fields.
    /// </summary>
    private async void BtnOverlayActivate_Click(object sender, RoutedEventArgs e)
    {
        var key = TxtOverlayLicenseKey.Text.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            TxtOverlayAlert.Text = "❌ يرجى إدخال مفتاح الترخيص أولاً.";
            return;
        }

        var serverUrl = string.IsNullOrWhiteSpace(TxtSettingsServerUrl.Text) ? LicenseManager.DefaultServerBaseUrl : TxtSettingsServerUrl.Text.Trim();
        // The returned configuration may be null, in which case no company or POS data is
        // imported.
        var (success, message, etaConfig) = await _licenseManager.ActivateOnlineAsync(serverUrl, key, "عميل Aspect");

        if (success)
        {
            TxtLicenseKey.Text = key.ToUpperInvariant();
            TxtOverlayLicenseKey.Text = key.ToUpperInvariant();

            string importSummary = "";
            if (etaConfig != null)
            {
                // The bool result is not checked. The import summary is appended below the
                // activation message.
                ApplyCloudEtaConfig(etaConfig, out var sum);
                importSummary = "\n\nتم تهيئة واستيراد بيانات الشركة والربط الضريبي تلقائياً من خادم Aspect:\n" + sum;
            }

            AppMessageBox.Show("تم تفعيل المنظومة بنجاح وربطها بجهازك عبر سيرفر Aspect!" + importSummary, "تأكيد التفعيل", MessageBoxButton.OK, MessageBoxImage.Information);
            // State is re-applied after the user closes the success dialog, and the heartbeat
            // timer starts only after that.
            CheckAndApplyLicenseState(false);
            _heartbeatTimer.Start();
        }
        else
        {
            TxtOverlayAlert.Text = "❌ " + message;
        }
    }

    /// <summary>
    /// Recheck from the lock overlay, the mirror of the heartbeat button. Success starts the
    /// heartbeat timer. Failure or an exception only updates the overlay alert, plus a warning
    /// dialog when the check itself returned.
    /// </summary>
    private async void BtnOverlayRecheck_Click(object sender, RoutedEventArgs e)
    {
        var serverUrl = string.IsNullOrWhiteSpace(TxtSettingsServerUrl.Text) ? LicenseManager.DefaultServerBaseUrl : TxtSettingsServerUrl.Text.Trim();
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var (isValid, isRemote, message) = await _licenseManager.CheckRemoteHeartbeatAsync(serverUrl);
            Mouse.OverrideCursor = null;

            var gateOk = CheckAndApplyLicenseState(false);
            if (isValid && gateOk)
            {
                AppMessageBox.Show("تم التحقق بنجاح من سيرفر Aspect! تم رفع الإيقاف والترخيص سارٍ.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                _heartbeatTimer.Start();
            }
            else
            {
                TxtOverlayAlert.Text = "⚠️ " + message;
                AppMessageBox.Show(message, "تنبيه الترخيص", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            TxtOverlayAlert.Text = "❌ " + ex.Message;
        }
    }

    /// <summary>
    /// Puts this machine's hardware id on the clipboard and also shows it in the dialog, so it can
    /// be sent to whoever binds the license.
    /// </summary>
    private void BtnCopyHardwareId_Click(object sender, RoutedEventArgs e)
    {
        var hwId = _fingerprintService.GetHardwareId();
        System.Windows.Clipboard.SetText(hwId);
        AppMessageBox.Show($"تم نسخ بصمة هذا الجهاز (Hardware Fingerprint) للحافظة بنجاح:\n\n{hwId}\n\nيمكنك إرسالها لمسؤول التراخيص لربط جهازك بالترخيص.", "نسخ البصمة", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// No signed-in user counts as not a super admin.
    /// </summary>
    private bool IsCurrentSuperAdmin()
    {
        return App.CurrentUser?.IsSuperAdmin ?? false;
    }

    /// <summary>
    /// The license badge opens the settings page only for a super admin; everyone else gets a
    /// warning and stays where they are.
    /// </summary>
    private void BadgeLicense_Click(object sender, MouseButtonEventArgs e)
    {
        if (!IsCurrentSuperAdmin())
        {
            AppMessageBox.Show("عذراً، قسم إعدادات الربط والترخيص محمي ومشفر ومخصص حصرياً لمدير النظام الأعلى (Super Admin).", "صلاحية غير كافية", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Nav_Click(NavSettings, new RoutedEventArgs());
    }

    // =========================================================================
    // البطاقات السريعة (Quick Action Cards Event Handlers)
    // =========================================================================

    private void BtnQuickNewInvoice_Click(object sender, RoutedEventArgs e)
    {
        // Quick action cards reuse Nav_Click with the matching navigation button, so navigation
        // behaves exactly as it does from the side menu.
        Nav_Click(NavInvoice, e);
    }

    private void BtnQuickNewReceipt_Click(object sender, RoutedEventArgs e)
    {
        Nav_Click(NavReceipt, e);
    }

    private void BtnQuickReceived_Click(object sender, RoutedEventArgs e)
    {
        Nav_Click(NavReceivedInvoices, e);
    }

    private void BtnQuickReports_Click(object sender, RoutedEventArgs e)
    {
        Nav_Click(NavReports, e);
    }

    /// <summary>
    /// Tests the tax-portal connection with the branch's invoice Client ID and Client Secret. When
    /// they are missing, a super admin is sent to settings and other users are told to contact one.
    /// On a token, demo data is cleared, the item catalog is imported and the synced count is
    /// reported with the token lifetime in seconds. Any exception is passed through
    /// EtaErrorTranslator before it is shown. The finally block always restores the cursor.
    /// </summary>
    private async void BtnTestConnection_Click(object sender, RoutedEventArgs e)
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
            Mouse.OverrideCursor = Cursors.Wait;
            // Exact match on "Production"; every other stored value selects the preproduction
            // portal.
            var env = branch.EnvironmentType == "Production" ? EtaEnvironment.Production : EtaEnvironment.Preproduction;
            var tokenRes = await _etaApi.GetInvoiceTokenAsync(branch.ClientId, branch.ClientSecret, env);

            // A null response or a blank access token ends the method with no dialog at all.
            if (tokenRes != null && !string.IsNullOrWhiteSpace(tokenRes.AccessToken))
            {
                ClearAllDemoAndMockupData(false);
                int syncedCount = await ImportCatalogFromEtaPortalAsync(branch, tokenRes.AccessToken, env);

                AppMessageBox.Show(
                    $"✅ تم الاتصال بنجاح مع بوابة مصلحة الضرائب المصرية ({branch.EnvironmentType})!\n\n" +
                    $"• صلاحية جلسة التوكن: {tokenRes.ExpiresIn} ثانية\n" +
                    $"• تم استرجاع ومزامنة: {syncedCount} صنفاً وكوداً مسجلاً مع نسب وضريبة كل صنف في دليل الأصناف المحلي.",
                    "نجاح الاتصال والمزامنة", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            var translated = EtaErrorTranslator.Translate(ex.Message);
            AppMessageBox.Show("فشل الاتصال بمنظومة الضرائب المصرية:\n\n" + translated, "خطأ في الاتصال", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private void BtnOpenLicenseTab_Click(object sender, RoutedEventArgs e)
    {
        if (!IsCurrentSuperAdmin())
        {
            AppMessageBox.Show("عذراً، قسم إعدادات الربط والترخيص محمي ومشفر ومخصص حصرياً لمدير النظام الأعلى (Super Admin).", "صلاحية غير كافية", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Nav_Click(NavSettings, e);
    }

    /// <summary>
    /// Fills the POS settings fields from the active device, else the first device. With no
    /// devices, it falls back to the branch's POS fields with defaults "POS-DEV-001" and "1.0". The
    /// device name field is left unchanged in the fallback. Any exception is swallowed, so a failed
    /// load leaves the fields as they were.
    /// </summary>
    private void LoadPosSettingsFromDatabase()
    {
        try
        {
            var branch = _db.Branches.FirstOrDefault();
            var posDevice = _db.PosDevices.FirstOrDefault(d => d.IsActive) ?? _db.PosDevices.FirstOrDefault();

            if (posDevice != null)
            {
                TxtSettingsPosDeviceName.Text = posDevice.DeviceName;
                TxtSettingsPosSerial.Text = posDevice.SerialNumber;
                TxtSettingsPosModel.Text = posDevice.Model;
                TxtSettingsPosOsVersion.Text = posDevice.OsVersion;
                TxtSettingsPosClientId.Text = posDevice.ClientId;
                TxtSettingsPosClientSecret.Text = posDevice.ClientSecret;
                if (TxtSettingsPosClientSecret2 != null) TxtSettingsPosClientSecret2.Text = posDevice.ClientSecret2;
                TxtSettingsPosBranchCode.Text = posDevice.BranchCode;
            }
            else if (branch != null)
            {
                // Fill terminal fields from the branch settings with defaults
                TxtSettingsPosSerial.Text = !string.IsNullOrWhiteSpace(branch.SerialDevice) ? branch.SerialDevice : "POS-DEV-001";
                TxtSettingsPosModel.Text = "Aspect-POS-Terminal";
                TxtSettingsPosOsVersion.Text = !string.IsNullOrWhiteSpace(branch.SystemVersion) ? branch.SystemVersion : "1.0";
                TxtSettingsPosClientId.Text = branch.ClientIdPos;
                TxtSettingsPosClientSecret.Text = branch.ClientSecretPos;
                if (TxtSettingsPosClientSecret2 != null) TxtSettingsPosClientSecret2.Text = branch.ClientSecretPos2;
                TxtSettingsPosBranchCode.Text = branch.BranchId;
            }
        }
        catch (Exception) { /* ignore */ }
    }

    /// <summary>
    /// Seeds a default terminal from the branch when the device table is empty and a branch exists,
    /// then rebinds the device grid and both POS selectors. Devices are sorted with active ones
    /// first, then by descending Id. Each selector keeps its previous selection if that Id still
    /// exists; otherwise it picks the first active device, else the first device. Exceptions are
    /// swallowed.
    /// </summary>
    private void RefreshPosDevicesList()
    {
        try
        {
            var branch = _db.Branches.FirstOrDefault();

            // Initialize default POS terminal if registry is empty
            if (!_db.PosDevices.Any() && branch != null)
            {
                var defaultTerminal = new PosDevice
                {
                    DeviceName = "نقطة البيع الرئيسية (ETA Registered POS)",
                    SerialNumber = !string.IsNullOrWhiteSpace(branch.SerialDevice) ? branch.SerialDevice : "POS-DEV-001",
                    Model = "Aspect-POS-Terminal",
                    OsVersion = !string.IsNullOrWhiteSpace(branch.SystemVersion) ? branch.SystemVersion : "1.0",
                    ClientId = branch.ClientIdPos ?? "",
                    ClientSecret = branch.ClientSecretPos ?? "",
                    ClientSecret2 = branch.ClientSecretPos2 ?? "",
                    BranchCode = !string.IsNullOrWhiteSpace(branch.BranchId) ? branch.BranchId : "0",
                    ActivityCode = !string.IsNullOrWhiteSpace(branch.ActivityCode) ? branch.ActivityCode : "4610",
                    IsActive = true
                };
                _db.PosDevices.Add(defaultTerminal);
                // The seeded terminal is saved immediately, so the query below and later calls see
                // it and no second terminal is seeded.
                _db.SaveChanges();
            }

            var devices = _db.PosDevices.OrderByDescending(d => d.IsActive).ThenByDescending(d => d.Id).ToList();
            if (DgPosDevices != null)
            {
                DgPosDevices.ItemsSource = devices;
            }

            if (CmbPosDevicesSelector != null)
            {
                var prevId = (CmbPosDevicesSelector.SelectedItem as PosDevice)?.Id;
                // The handler is detached while the source and selection change, so rebinding does
                // not fire it. The badge is updated once by hand after the handler is reattached.
                CmbPosDevicesSelector.SelectionChanged -= CmbPosDevicesSelector_SelectionChanged;
                CmbPosDevicesSelector.ItemsSource = null; // Force refresh
                CmbPosDevicesSelector.ItemsSource = devices;

                var defaultPos = devices.FirstOrDefault(d => d.IsActive) ?? devices.FirstOrDefault();
                // For example, if Id 3 was selected and still exists it stays selected. If it was
                // deleted, the active or first device is chosen instead.
                if (prevId.HasValue && devices.Any(d => d.Id == prevId.Value))
                {
                    CmbPosDevicesSelector.SelectedItem = devices.FirstOrDefault(d => d.Id == prevId.Value);
                }
                else if (defaultPos != null)
                {
                    CmbPosDevicesSelector.SelectedItem = defaultPos;
                }
                CmbPosDevicesSelector.SelectionChanged += CmbPosDevicesSelector_SelectionChanged;
                UpdatePosDeviceStatusBadge(CmbPosDevicesSelector.SelectedItem as PosDevice);
            }

            // Refresh Bulk Receipt POS Selector
            if (CmbBulkReceiptPosDevice != null)
            {
                var prevBulkId = (CmbBulkReceiptPosDevice.SelectedItem as PosDevice)?.Id;
                // The bulk receipt selector is rebound the same way but without detaching a
                // selection handler.
                CmbBulkReceiptPosDevice.ItemsSource = null;
                CmbBulkReceiptPosDevice.ItemsSource = devices;

                var defaultBulkPos = devices.FirstOrDefault(d => d.IsActive) ?? devices.FirstOrDefault();
                if (prevBulkId.HasValue && devices.Any(d => d.Id == prevBulkId.Value))
                {
                    CmbBulkReceiptPosDevice.SelectedItem = devices.FirstOrDefault(d => d.Id == prevBulkId.Value);
                }
                else if (defaultBulkPos != null)
                {
                    CmbBulkReceiptPosDevice.SelectedItem = defaultBulkPos;
                }
            }
        }
        catch (Exception) { /* ignore */ }
    }
}
