/*
 * Connects the main window's connector controls to background services: pulling invoices from an
 * ERP web service or a SQL Server database into the shared pending queue `_erpInvoices`, checking
 * for and installing updates, and starting or stopping a local signing server and a hot-folder
 * watcher. Each handler reads its input controls, then calls the service. It turns the result into
 * badge colours, status text and message boxes. The update check stores its result in
 * `_latestAvailableUpdate`, so the install handler depends on a check having run first. The
 * signing server and the watcher raise events off the UI thread, and each handler marshals them
 * through `Dispatcher.Invoke` before touching controls.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Eta.Domain.Models;
using Eta.Desktop.UI;

namespace Eta.Desktop;

public partial class MainWindow
{
    // =========================================================
    // 1. ERP Integrations Handlers (ERPNext & SQL Server)
    // =========================================================

    private async void BtnFetchErpNext_Click(object sender, RoutedEventArgs e)
    {
        // All three values are passed to the service untouched apart from trimming; nothing here
        // rejects an empty URL, so the service's own result message is what reports it.
        string url = TxtErpNextUrl.Text.Trim();
        string key = TxtErpNextKey.Text.Trim();
        string secret = TxtErpNextSecret.Password.Trim();

        try
        {
            // The wait cursor and the disabled button stop a second fetch from being started while
            // this one is awaited; the finally block undoes both on every path.
            Mouse.OverrideCursor = Cursors.Wait;
            BtnFetchErpNext.IsEnabled = false;

            var result = await _erpNextService.FetchInvoicesAsync(url, key, secret);

            // A failed fetch adds nothing and only shows the service message as a warning; thrown
            // exceptions go to the catch block instead, because an exception escaping an async
            // void handler would reach the dispatcher.
            if (result.success)
            {
                int addedCount = 0;
                // Example: the service returns 5 invoices and 2 of their ErpIds are already queued
                // under the "ERPNext" tag, so addedCount ends at 3 and the message reports 3.
                foreach (var inv in result.invoices)
                {
                    // تحقق مما إذا كان ERP ID موجوداً مسبقاً في قائمة الفواتير المعلقة
                    if (!_erpInvoices.Any(x => x.ErpSource == "ERPNext" && x.ErpId == inv.ErpId))
                    {
                        // The match only holds for existing entries whose ErpSource is exactly
                        // "ERPNext", so the same ErpId from the SQL source is not treated as a
                        // duplicate.
                        _erpInvoices.Add(inv);
                        addedCount++;
                    }
                }

                // Called only after the loop so the queue counter is refreshed once per fetch
                // rather than once per added invoice.
                UpdateErpQueueCount();
                AppMessageBox.Show($"{result.message}\nتمت إضافة {addedCount} فواتير جديدة إلى قائمة الإرسال بالمنظومة.", "سحب فواتير ERPNext", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                AppMessageBox.Show(result.message, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            AppMessageBox.Show($"خطأ أثناء استيراد فواتير ERPNext: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnFetchErpNext.IsEnabled = true;
            Mouse.OverrideCursor = null;
        }
    }

    private async void BtnTestSql_Click(object sender, RoutedEventArgs e)
    {
        string server = TxtSqlServer.Text.Trim();
        string db = TxtSqlDb.Text.Trim();
        string user = TxtSqlUser.Text.Trim();
        string pass = TxtSqlPass.Password.Trim();
        // An unchecked or indeterminate (null) checkbox both mean SQL authentication with the user
        // name and password above.
        bool windowsAuth = ChkSqlWindowsAuth.IsChecked ?? false;

        // Only the server name is required here; an empty database, user or password is passed on
        // as it is and left for the service to accept or reject.
        if (string.IsNullOrWhiteSpace(server))
        {
            AppMessageBox.Show("يرجى إدخال اسم السيرفر (Server Name/Host).", "بيانات ناقصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            BtnTestSql.IsEnabled = false;

            var result = await _sqlService.TestConnectionAsync(server, db, user, pass, windowsAuth);

            if (result.Success)
            {
                // The status badge is only changed by an explicit test result; an exception leaves
                // whatever state the previous test set.
                TxtSqlStatus.Text = "متصل بنجاح";
                BadgeSqlStatus.Background = new SolidColorBrush(Color.FromRgb(0xDC, 0xFC, 0xE7)); // Light Green
                TxtSqlStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x16, 0x65, 0x34));

                AppMessageBox.Show(result.Message + "\n\nالاتصال نشط وجاهز لسحب الفواتير من قاعدة بيانات الـ ERP!", "نجاح الاتصال بـ SQL Server", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                TxtSqlStatus.Text = "فشل الاتصال";
                BadgeSqlStatus.Background = new SolidColorBrush(Color.FromRgb(0xFE, 0xF2, 0xF2)); // Light Red
                TxtSqlStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
                AppMessageBox.Show(result.Message, "فشل الاتصال بـ SQL Server", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            AppMessageBox.Show($"خطأ أثناء اختبار اتصال SQL Server: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnTestSql.IsEnabled = true;
            Mouse.OverrideCursor = null;
        }
    }

    private async void BtnFetchSql_Click(object sender, RoutedEventArgs e)
    {
        string server = TxtSqlServer.Text.Trim();
        string db = TxtSqlDb.Text.Trim();
        string user = TxtSqlUser.Text.Trim();
        string pass = TxtSqlPass.Password.Trim();
        bool windowsAuth = ChkSqlWindowsAuth.IsChecked ?? false;
        // The header query is mandatory, while an empty lines query is still passed through to the
        // service.
        string headerQuery = TxtSqlQuery.Text.Trim();
        string linesQuery = TxtSqlLinesQuery.Text.Trim();

        if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(headerQuery))
        {
            AppMessageBox.Show("يرجى التأكد من كتابة اسم السيرفر واستعلام جلب الفواتير (Header Query).", "بيانات ناقصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            BtnFetchSql.IsEnabled = false;

            var result = await _sqlService.FetchInvoicesAsync(server, db, user, pass, windowsAuth, headerQuery, linesQuery);

            if (result.Success)
            {
                int addedCount = 0;
                foreach (var inv in result.Invoices)
                {
                    // تحقق مما إذا كان ERP ID موجوداً مسبقاً في قائمة الفواتير المعلقة
                    if (!_erpInvoices.Any(x => x.ErpSource == "SQL Server" && x.ErpId == inv.ErpId))
                    {
                        _erpInvoices.Add(inv);
                        addedCount++;
                    }
                }

                UpdateErpQueueCount();
                AppMessageBox.Show($"{result.Message}\nتمت إضافة {addedCount} فواتير جديدة إلى قائمة الفواتير المعلقة بالمنظومة.", "سحب فواتير SQL", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                AppMessageBox.Show(result.Message, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            AppMessageBox.Show($"خطأ أثناء سحب الفواتير من SQL Server: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnFetchSql.IsEnabled = true;
            Mouse.OverrideCursor = null;
        }
    }

    // =========================================================
    // 2. Updates Handlers (Real Cloud Check)
    // =========================================================

    private async void BtnCheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            BtnCheckUpdates.IsEnabled = false;
            TxtUpdateNotes.Text = "[INFO] جارٍ الاتصال بخادم Aspect السحابي للتحقق من التحديثات المتاحة...";

            // The running version is supplied as the literal "3.1.0", which must match the version
            // shown in the up-to-date texts below.
            var result = await _updateService.CheckForUpdatesAsync("3.1.0");
            // Stored before Success is checked, so a failed check also replaces any earlier result
            // that the install button would otherwise use.
            _latestAvailableUpdate = result;

            if (result.Success)
            {
                TxtLatestServerVersion.Text = $"v{result.LatestVersion} ({result.ReleaseDate})";
                TxtUpdateNotes.Text = $"[سجل التغييرات v{result.LatestVersion} - {result.ReleaseName}]\n\n{result.ReleaseNotes}";

                if (result.HasUpdate)
                {
                    BadgeUpdateStatus.Background = new SolidColorBrush(Color.FromRgb(0xFE, 0xF3, 0xC7));
                    TxtUpdateStatus.Text = $"يوجد إصدار أحدث (v{result.LatestVersion})";
                    TxtUpdateStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xB4, 0x53, 0x09));
                    // Install is enabled only when a newer version exists and the service supplied
                    // a download URL; on a failed check this button's state is left as it was.
                    BtnApplyUpdate.IsEnabled = !string.IsNullOrWhiteSpace(result.DownloadUrl);

                    AppMessageBox.Show($"يتوفر إصدار جديد من منظومة Aspect (الإصدار {result.LatestVersion})!\n\nيمكنك الآن النقر على 'تنزيل وتثبيت التحديث' لتحديث المنظومة تلقائياً.", "تحديث جديد متاح", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    BadgeUpdateStatus.Background = new SolidColorBrush(Color.FromRgb(0xDC, 0xFC, 0xE7));
                    TxtUpdateStatus.Text = "المنظومة محدثة (v3.1.0)";
                    TxtUpdateStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x16, 0x65, 0x34));
                    BtnApplyUpdate.IsEnabled = false;

                    AppMessageBox.Show("أنت تعمل حالياً بأحدث إصدار معتمد من منظومة Aspect Enterprise Suite (v3.1.0).", "المنظومة محدثة", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                TxtUpdateNotes.Text = $"[ERROR] تعذر التحقق من التحديثات: {result.Message}";
                AppMessageBox.Show(result.Message ?? "تعذر التحقق من التحديثات السحابية.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            AppMessageBox.Show($"خطأ أثناء فحص التحديثات: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnCheckUpdates.IsEnabled = true;
            Mouse.OverrideCursor = null;
        }
    }

    private async void BtnApplyUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Guards against the install button being clicked before any check has run, or after a
        // check that gave no download URL.
        if (_latestAvailableUpdate == null || string.IsNullOrWhiteSpace(_latestAvailableUpdate.DownloadUrl))
        {
            AppMessageBox.Show("لا يوجد تحديث جاهز للتحميل حالياً. يرجى فحص التحديثات أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var confirm = AppMessageBox.Show($"هل ترغب في بدء تحميل حزمة التثبيت للإصدار {_latestAvailableUpdate.LatestVersion} وتحديث المنظومة الآن؟\n\nسيتم تشغيل معالج التثبيت تلقائياً بمجرد اكتمال التنزيل.",
            "تأكيد تحديث المنظومة", MessageBoxButton.YesNo, MessageBoxImage.Question);

        // Any answer other than Yes, including closing the dialog, cancels before any control is
        // changed.
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            BtnApplyUpdate.IsEnabled = false;
            BtnCheckUpdates.IsEnabled = false;
            PrgUpdateDownload.Visibility = Visibility.Visible;
            PrgUpdateDownload.Value = 0;
            TxtUpdateNotes.Text = $"[DOWNLOADING] جارٍ تنزيل ملف التثبيت Aspect_ETA_TaxPortal_Setup.exe من خادم Aspect...\nالرابط: {_latestAvailableUpdate.DownloadUrl}";

            // The progress callback may run on a worker thread, hence the Dispatcher.Invoke
            // wrapper around every control update inside it.
            var result = await _updateService.DownloadAndLaunchInstallerAsync(
                _latestAvailableUpdate.DownloadUrl,
                percent =>
                {
                    // Update UI thread
                    Dispatcher.Invoke(() =>
                    {
                        PrgUpdateDownload.Value = percent;
                        TxtUpdateNotes.Text = $"[DOWNLOADING] جارٍ التنزيل... {percent}%\nيرجى الانتظار لحين اكتمال تجهيز حزمة التثبيت.";
                    });
                });

            if (result.Success)
            {
                TxtUpdateNotes.Text = $"[SUCCESS] تم تنزيل التحديث بنجاح وتشغيل معالج التثبيت من:\n{result.SavedPath}\nيرجى إتمام خطوات معالج التثبيت لتحديث المنظومة.";
                var closeConfirm = AppMessageBox.Show("تم إطلاق معالج التثبيت بنجاح.\n\nهل ترغب في إغلاق المنظومة الحالية الآن للسماح للمثبت باستبدال الملفات؟", "تشغيل معالج التثبيت", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (closeConfirm == MessageBoxResult.Yes)
                {
                    // The application is shut down only if the user agrees; otherwise it keeps
                    // running alongside the launched installer.
                    Application.Current.Shutdown();
                }
            }
            else
            {
                TxtUpdateNotes.Text = $"[ERROR] فشل التنزيل: {result.Message}";
                AppMessageBox.Show(result.Message, "فشل تحميل التحديث", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            AppMessageBox.Show($"خطأ أثناء تنزيل التحديث: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Both buttons are re-enabled on every path, including success and failure, so the
            // user can check again or retry.
            BtnApplyUpdate.IsEnabled = true;
            BtnCheckUpdates.IsEnabled = true;
        }
    }

    // =========================================================
    // 3. Local API & Hot Folder Handlers
    // =========================================================

    private void BtnToggleLocalApi_Click(object sender, RoutedEventArgs e)
    {
        // A non-null instance that is not running falls through to the start branch, which
        // replaces it with a new instance.
        if (_localSigner != null && _localSigner.IsRunning)
        {
            _localSigner.Stop();
            // Cleared so that the next start builds a fresh instance and attaches its handlers to
            // that one.
            _localSigner = null;
            BtnToggleLocalApi.Content = "🚀 تشغيل خادم التوقيع المحلي (Start Microservice)";
            BtnToggleLocalApi.Background = new SolidColorBrush(Color.FromRgb(0x16, 0xA3, 0x4A));
            TxtLocalApiStatus.Text = "الخدمة متوقفة";
            TxtLocalApiStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
            BadgeLocalApiStatus.Background = new SolidColorBrush(Color.FromRgb(0xFE, 0xF2, 0xF2));
            AppendLocalApiLog("[SYSTEM] تم إيقاف خدمة التوقيع المحلي.");
        }
        else
        {
            int port = 5055;
            // TryParse writes 0 to port when it fails, so the fallback is needed; for example
            // "abc", "0" and "-1" all end at 5055, while "8080" is kept.
            if (!int.TryParse(TxtLocalApiPort.Text, out port) || port <= 0)
            {
                port = 5055;
            }

            _localSigner = new Infrastructure.Integrations.LocalApi.LocalSignerMicroservice(_db, _signer, _etaApi);
            // Key settings are copied once before Start; editing the key box or checkbox later has
            // no effect until the server is stopped and started again.
            _localSigner.ApiKey = TxtLocalApiKey.Text.Trim();
            _localSigner.RequireApiKey = ChkRequireApiKey.IsChecked ?? false;

            // Both events are subscribed before Start so that messages raised while the server is
            // starting are not missed.
            _localSigner.OnRequestHandled += (time, method, path, status, ip) =>
            {
                Dispatcher.Invoke(() => AppendLocalApiLog($"[{time}] {method} {path} => {status} ({ip})"));
            };
            _localSigner.OnLog += msg =>
            {
                Dispatcher.Invoke(() => AppendLocalApiLog(msg));
            };

            try
            {
                // If Start throws, the new instance stays in `_localSigner`; the next click then
                // takes the stop branch only if IsRunning reports true.
                _localSigner.Start(port);
                BtnToggleLocalApi.Content = "⏹️ إيقاف خادم التوقيع المحلي";
                BtnToggleLocalApi.Background = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
                TxtLocalApiStatus.Text = $"قيد التشغيل على منفذ {port}";
                TxtLocalApiStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x16, 0xA3, 0x4A));
                BadgeLocalApiStatus.Background = new SolidColorBrush(Color.FromRgb(0xDC, 0xFC, 0xE7));
                AppendLocalApiLog($"[SYSTEM] جاهز لاستقبال طلبات التوقيع من Odoo/ERPNext على http://localhost:{port}/");
            }
            catch (Exception ex)
            {
                AppMessageBox.Show($"تعذر تشغيل خادم التوقيع المحلي على المنفذ {port}:\n{ex.Message}", "خطأ تشغيل", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private void AppendLocalApiLog(string message)
    {
        // The null check covers calls made before the log box exists.
        if (TxtLocalApiLog != null)
        {
            // The last 20 existing lines are kept and the new message is appended, so the box
            // holds at most 21 lines; on empty text Split returns one empty string, so the first
            // message ends up after a leading newline.
            var lines = TxtLocalApiLog.Text.Split('\n').TakeLast(20);
            TxtLocalApiLog.Text = string.Join('\n', lines) + "\n" + message;
        }
    }

    private void BtnBrowseHotFolder_Click(object sender, RoutedEventArgs e)
    {
        // The dialog opens at the typed path only when that directory exists, and falls back to
        // the C drive root otherwise.
        var dialog = new OpenFolderDialog
        {
            Title = "اختر مجلد مراقبة الفواتير التلقائي (Hot Folder)",
            InitialDirectory = Directory.Exists(TxtHotFolderPath.Text) ? TxtHotFolderPath.Text : @"C:\"
        };

        // ShowDialog returns a nullable bool, so comparing with true treats both cancel and null
        // as no choice.
        if (dialog.ShowDialog() == true)
        {
            TxtHotFolderPath.Text = dialog.FolderName;
        }
    }

    private void BtnToggleHotFolder_Click(object sender, RoutedEventArgs e)
    {
        // Stopping also clears the field, so every start creates a new watcher with its own event
        // handlers.
        if (_hotFolderWatcher != null && _hotFolderWatcher.IsRunning)
        {
            _hotFolderWatcher.Stop();
            _hotFolderWatcher = null;
            BtnToggleHotFolder.Content = "▶️ بدء مراقبة المجلد التلقائية";
            BtnToggleHotFolder.Background = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB));
            TxtHotFolderStatus.Text = "المراقبة متوقفة";
            TxtHotFolderStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
            BadgeHotFolderStatus.Background = new SolidColorBrush(Color.FromRgb(0xFE, 0xF2, 0xF2));

            AppendHotFolderLog("[INFO] تم إيقاف مراقبة المجلد.");
        }
        else
        {
            string path = TxtHotFolderPath.Text.Trim();
            // Only emptiness is checked here; a path that does not exist is left for Start to
            // reject through the catch block.
            if (string.IsNullOrWhiteSpace(path))
            {
                AppMessageBox.Show("يرجى تحديد مسار مجلد المراقبة أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _hotFolderWatcher = new Infrastructure.Integrations.HotFolder.HotFolderWatcherService(_db, _signer, _etaApi);
            // Each processed file refreshes the sent-invoices list and the dashboard on the UI
            // thread, whether it succeeded or failed.
            _hotFolderWatcher.OnFileProcessed += (fileName, success, msg) =>
            {
                Dispatcher.Invoke(() =>
                {
                    AppendHotFolderLog($"[{(success ? "OK" : "ERR")}] {fileName}: {msg}");
                    RefreshSentInvoicesList();
                    UpdateDashboardStats();
                });
            };
            _hotFolderWatcher.OnLog += msg =>
            {
                Dispatcher.Invoke(() => AppendHotFolderLog(msg));
            };

            try
            {
                // Handlers are attached before Start, mirroring the signing server, so early log
                // messages reach the log box.
                _hotFolderWatcher.Start(path);
                BtnToggleHotFolder.Content = "⏹️ إيقاف مراقبة المجلد";
                BtnToggleHotFolder.Background = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
                TxtHotFolderStatus.Text = "المراقبة مفعّلة ونشطة";
                TxtHotFolderStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x16, 0xA3, 0x4A));
                BadgeHotFolderStatus.Background = new SolidColorBrush(Color.FromRgb(0xDC, 0xFC, 0xE7));
                // The log names the "In" subfolder of the chosen path; for example "D:\Invoices"
                // is shown as "D:\Invoices\In".
                AppendHotFolderLog($"[INFO] بدء مراقبة المجلد: {Path.Combine(path, "In")}");
            }
            catch (Exception ex)
            {
                AppMessageBox.Show($"تعذر بدء مراقبة المجلد:\n{ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private void AppendHotFolderLog(string message)
    {
        if (TxtHotFolderLog != null)
        {
            // Same trimming as the signing-server log: at most 21 lines stay after each append.
            var lines = TxtHotFolderLog.Text.Split('\n').TakeLast(20);
            TxtHotFolderLog.Text = string.Join('\n', lines) + "\n" + message;
        }
    }
}
