/*
 * Reads a JSON update manifest from an update server, compares its version with the running one,
 * then downloads and starts the installer it points to. The server base comes from an environment
 * variable or a built-in default, and both methods derive the manifest address through
 * ManifestUrl. The download is accepted only from the same scheme, host and port as that address.
 * CheckForUpdatesAsync resolves the manifest's download link to an absolute URL, which is the form
 * DownloadAndLaunchInstallerAsync expects. Network and HTTP errors in either method are reported
 * in the result rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Eta.Infrastructure.Updates;

/// <summary>
/// نتيجة فحص التحديثات من خادم Aspect (ملف البيان latest.json).
/// </summary>
public class AppUpdateCheckResult
{
    /// <summary>
    /// When false, Message explains why, and the version and release fields keep their empty
    /// defaults.
    /// </summary>
    public bool Success { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// True when the running version cannot be parsed or is lower than LatestVersion.
    /// </summary>
    public bool HasUpdate { get; set; }
    public string LatestVersion { get; set; } = "";
    public string ReleaseName { get; set; } = "";
    public string ReleaseDate { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
    /// <summary>
    /// An absolute address resolved against the manifest URL, or empty when the manifest gives
    /// none.
    /// </summary>
    public string DownloadUrl { get; set; } = "";
}

/// <summary>
/// فحص التحديثات من خادم Aspect وتنزيل حزمة التثبيت وتشغيلها.
/// عنوان الخادم يؤخذ من متغير البيئة ETA_UPDATE_SERVER_URL، وإلا فالخادم الرسمي.
/// </summary>
public class UpdateManagerService
{
    public const string DefaultServerBaseUrl = "https://aspect.selrinia.example";
    public const string ServerUrlEnvironmentVariable = "ETA_UPDATE_SERVER_URL";
    public const string ManifestPath = "/updates/latest.json";

    private readonly HttpClient _http;

    public UpdateManagerService(HttpClient? httpClient = null)
    {
        // A client created here uses a ten-minute timeout; a client passed in keeps its own
        // settings.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    private static string ManifestUrl()
    {
        // Read on every call rather than cached. Surrounding spaces and trailing slashes are
        // stripped before the path is appended, so a base ending in "/" still yields a single
        // slash before /updates/latest.json.
        var baseUrl = Environment.GetEnvironmentVariable(ServerUrlEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = DefaultServerBaseUrl;
        return baseUrl.Trim().TrimEnd('/') + ManifestPath;
    }

    /// <summary>
    /// يقرأ ملف البيان من خادم التحديثات ويقارن الإصدار الأحدث بالإصدار الحالي.
    /// </summary>
    public async Task<AppUpdateCheckResult> CheckForUpdatesAsync(string currentVersion)
    {
        var manifestUrl = ManifestUrl();
        try
        {
            var resp = await _http.GetAsync(manifestUrl);
            if (!resp.IsSuccessStatusCode)
            {
                return new AppUpdateCheckResult { Success = false, Message = $"استجاب خادم التحديثات بحالة HTTP {(int)resp.StatusCode}." };
            }

            var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
            // A missing version becomes empty and then fails Version.TryParse. So does a body that
            // parses to JSON null.
            var latest = json?["version"]?.ToString() ?? "";
            // Versions compare numerically per component, so 1.10.0 counts as newer than 1.9.0,
            // unlike a string comparison.
            if (!Version.TryParse(latest, out var latestVer))
            {
                return new AppUpdateCheckResult { Success = false, Message = "ملف بيان التحديثات لا يحتوي على رقم إصدار صالح." };
            }

            var download = json?["downloadUrl"]?.ToString() ?? "";
            if (!string.IsNullOrWhiteSpace(download))
            {
                // A relative link is resolved against the manifest address, so "setup.exe" points
                // into the same updates folder; an absolute link is kept as it is.
                download = new Uri(new Uri(manifestUrl), download).ToString();
            }

            // A current version that cannot be parsed is treated as outdated, so any valid
            // manifest version then offers an update.
            return new AppUpdateCheckResult
            {
                Success = true,
                LatestVersion = latest,
                HasUpdate = !Version.TryParse(currentVersion, out var currentVer) || latestVer > currentVer,
                ReleaseName = json?["releaseName"]?.ToString() ?? "",
                ReleaseDate = json?["releaseDate"]?.ToString() ?? "",
                ReleaseNotes = json?["notes"]?.ToString() ?? "",
                DownloadUrl = download
            };
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout or malformed JSON, becomes a failed result that
            // names the manifest address that was tried.
            return new AppUpdateCheckResult { Success = false, Message = $"تعذر الاتصال بخادم التحديثات ({manifestUrl}): {ex.Message}" };
        }
    }

    /// <summary>
    /// ينزّل حزمة التثبيت من خادم التحديثات نفسه إلى ملف مؤقت مع الإبلاغ عن نسبة التقدم، ثم يشغّل معالج التثبيت.
    /// </summary>
    public async Task<(bool Success, string Message, string SavedPath)> DownloadAndLaunchInstallerAsync(string url, Action<int>? progress = null)
    {
        // The installer URL must share scheme, host and port with the manifest address, compared
        // case-insensitively. url must also be absolute for the Uri constructor to accept it.
        var serverUrl = new Uri(ManifestUrl());
        if (Uri.Compare(new Uri(url), serverUrl, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
        {
            return (false, $"رابط حزمة التثبيت لا يتبع خادم التحديثات ({serverUrl.GetLeftPart(UriPartial.Authority)}).", "");
        }

        // The file name is the last path segment, or a fixed name when the URL ends in a slash.
        // File.Create below overwrites any earlier file of that name in the temp folder.
        var fileName = Path.GetFileName(new Uri(url).LocalPath);
        if (string.IsNullOrWhiteSpace(fileName)) fileName = "Aspect_ETA_TaxPortal_Setup.exe";
        var savedPath = Path.Combine(Path.GetTempPath(), fileName);

        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // rather than buffered whole in memory.
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode)
            {
                return (false, $"استجاب خادم التحديثات بحالة HTTP {(int)resp.StatusCode}.", "");
            }

            // -1 marks an unknown length; in that case no intermediate progress is reported.
            var total = resp.Content.Headers.ContentLength ?? -1;
            long received = 0;
            int lastPercent = -1;
            var buffer = new byte[81920];

            await using (var input = await resp.Content.ReadAsStreamAsync())
            await using (var output = File.Create(savedPath))
            {
                int read;
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    received += read;
                    if (total > 0)
                    {
                        // For a 200000-byte body read in full 81920-byte chunks, the percentages
                        // go 40, 81, 100; each is reported only when it changes.
                        int percent = (int)(received * 100 / total);
                        if (percent != lastPercent) progress?.Invoke(lastPercent = percent);
                    }
                }
            }
            // Sends a final 100 when the length was unknown or the last report fell short of 100.
            if (lastPercent != 100) progress?.Invoke(100);
        }
        catch (Exception ex)
        {
            return (false, $"تعذر تنزيل حزمة التثبيت: {ex.Message}", "");
        }

        try
        {
            // Shell execution hands the file to the operating system to open.
            Process.Start(new ProcessStartInfo(savedPath) { UseShellExecute = true });
            return (true, "تم تنزيل حزمة التثبيت وتشغيل معالج التثبيت.", savedPath);
        }
        catch (Exception ex)
        {
            // The saved path is still returned so the caller can point the user to the downloaded
            // file.
            return (false, $"تم تنزيل حزمة التثبيت إلى {savedPath} لكن تعذر تشغيل معالج التثبيت: {ex.Message}", savedPath);
        }
    }
}
