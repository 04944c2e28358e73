using Eta.Domain.Models;
using Eta.Infrastructure.Persistence;
using System;
using System.Net.Http;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Eta.Infrastructure.Licensing;

/// <summary>
/// Keeps one local license row, validates it offline and syncs it with the license server. Every
/// change to a sealed field is followed by a fresh seal so later offline checks still pass.
/// </summary>
public class LicenseManager
{
    /// <summary>
    /// عنوان خادم تراخيص Aspect الأساسي (جاهز للإنتاج).
    /// </summary>
    public const string DefaultServerBaseUrl = "https://licensing.example";

    private readonly HardwareFingerprintService _fingerprintService;
    private readonly AppDbContext _dbContext;
    private readonly HttpClient _httpClient;

    public LicenseManager(AppDbContext dbContext, HttpClient? httpClient = null)
    {
        _fingerprintService = new HardwareFingerprintService();
        _dbContext = dbContext;
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>
    /// جلب بصمة العتاد الحالية للجهاز.
    /// </summary>
    public string GetHardwareFingerprint() => _fingerprintService.GetHardwareId();

    /// <summary>
    /// التحقق المحلي من سريان وصلاحية الترخيص السارى في قاعدة البيانات (Offline & Grace period).
    /// </summary>
    public (bool IsValid, string Message, LicenseInfo? License) ValidateCurrentLicense()
    {
        // Active rows sort before inactive ones and ties go to the latest check. An active row
        // therefore wins over a newer inactive one if several exist.
        var license = _dbContext.Licenses
            .OrderByDescending(l => l.IsActive)
            .ThenByDescending(l => l.LastCheckedAt)
            .FirstOrDefault();

        if (license == null)
        {
            return (false, "البرنامج غير مفعّل. يرجى إدخال كود الترخيص للتفعيل.", null);
        }

        // 1. Check if explicitly disabled locally
        if (!license.IsActive)
        {
            // This runs before the seal check, so an inactive row reports its own reason even when
            // its seal no longer verifies.
            var reason = string.IsNullOrWhiteSpace(license.RevocationReason)
                ? "تم إيقاف الترخيص أو فك ارتباط هذا الجهاز من لوحة إدارة Aspect."
                : license.RevocationReason;
            return (false, "الترخيص غير مفعّل على هذا الجهاز: " + reason, license);
        }

        // 1.2 Verify Local AES Seal (Anti-Tampering against SQLite Browser / DB Editors)
        // Skip tamper-check for older or empty sealed values to allow seamless migration/activation
        if (!string.IsNullOrWhiteSpace(license.Signature) && !VerifyLicenseSeal(license))
        {
            // A non-blank Signature that matches none of the accepted formats lands here. A blank
            // Signature skips the seal check entirely.
            return (false, "تم اكتشاف تلاعب أو تعديل غير مصرح به في بيانات الترخيص (Tamper Detected). يرجى إعادة تفعيل البرنامج أونلاين.", license);
        }

        // 1.5 Check if manually revoked (IsRevoked explicitly set to true by Aspect admin dashboard sync)
        if (license.IsRevoked)
        {
            var reason = string.IsNullOrWhiteSpace(license.RevocationReason)
                ? "تم إيقاف الترخيص عن بُعد بواسطة الإدارة."
                : license.RevocationReason;
            return (false, $"تم إيقاف الترخيص عن بُعد. السبب: {reason}", license);
        }

        // 2. Verify Hardware lock (Prevent transfer or copy)
        var currentHwId = _fingerprintService.GetHardwareId();
        // The fingerprint is recomputed on every call, so any change in the fingerprint sources
        // invalidates the stored license.
        if (!string.Equals(license.HardwareId, currentHwId, StringComparison.OrdinalIgnoreCase))
        {
            return (false, "الترخيص المسجل غير مطابق لبصمة هذا الجهاز. يرجى طلب نقل الترخيص من الدعم الفني.", license);
        }

        // 3. Check Expiration Date
        if (DateTime.UtcNow > license.ExpiresAt)
        {
            return (false, $"انتهت فترة صلاحية الترخيص في {license.ExpiresAt:yyyy-MM-dd}. برجاء تجديد الاشتراك.", license);
        }

        // 4. Enforce Offline Grace Period (user must connect once per period)
        var daysSinceLastCheck = (DateTime.UtcNow - license.LastCheckedAt).TotalDays;
        // With GracePeriodDays = 7, a check 7.5 days ago fails and exactly 7.0 days still passes.
        // A LastCheckedAt in the future gives negative days and passes.
        if (daysSinceLastCheck > license.GracePeriodDays)
        {
            return (false, $"انتهت فترة السماح بدون اتصال بالإنترنت ({license.GracePeriodDays} أيام). يرجى الاتصال بالإنترنت للتحقق من سريان الترخيص.", license);
        }

        return (true, "الترخيص سارٍ ومفعّل على هذا الجهاز.", license);
    }

    /// <summary>
    /// تفعيل الترخيص أونلاين عن طريق الاتصال بسيرفر الترخيص.
    /// </summary>
    public async Task<(bool Success, string Message, EtaConfigPayload? EtaConfig)> ActivateOnlineAsync(string serverBaseUrl, string licenseKey, string clientName)
    {
        // إن لم يُحدَّد رابط مخصص فالمعتمد هو خادم الإنتاج الرسمي
        var effectiveBaseUrl = string.IsNullOrWhiteSpace(serverBaseUrl) ? DefaultServerBaseUrl : serverBaseUrl.TrimEnd('/');
        var hardwareId = _fingerprintService.GetHardwareId();

        var request = new ActivationRequest
        {
            LicenseKey = licenseKey.Trim().ToUpperInvariant(),
            HardwareId = hardwareId,
            MachineName = Environment.MachineName,
            AppVersion = "3.0.0",
            OsVersion = Environment.OSVersion.ToString()
        };

        try
        {
            var url = effectiveBaseUrl + "/api/license/activate";
            var jsonContent = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(url, jsonContent);
            var responseBody = await response.Content.ReadAsStringAsync();

            // The body is parsed whatever the HTTP status. A non-JSON body throws and ends in the
            // catch below.
            var activationResult = JsonSerializer.Deserialize<ActivationResponse>(responseBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (activationResult == null || !activationResult.Success || activationResult.License == null)
            {
                return (false, activationResult?.Message ?? "فشل التفعيل عبر الإنترنت من سيرفر Aspect.", null);
            }

            // نجاح! قم بتحديث قاعدة البيانات المحلية للترخيص
            var license = activationResult.License;
            license.LastCheckedAt = DateTime.UtcNow; // Update grace check timestamp
            license.IsActive = true;
            license.IsRevoked = false;
            license.RevocationReason = "";
            // This must come after IsRevoked is reset, because IsRevoked is part of the sealed
            // payload. LastCheckedAt and IsActive are not sealed.
            license.Signature = Eta.Infrastructure.Security.CredentialProtectionService.ComputeLocalSeal(BuildCanonicalSealPayload(license));

            // حذف أي تراخيص سابقة قديمة لضمان وجود ترخيص واحد فعال
            var oldLicenses = _dbContext.Licenses.ToList();
            _dbContext.Licenses.RemoveRange(oldLicenses);
            
            _dbContext.Licenses.Add(license);
            await _dbContext.SaveChangesAsync();

            // The returned EtaConfig is handed to the caller and not stored here.
            return (true, "تم تفعيل البرنامج وربطه بجهازك بنجاح عبر سيرفر Aspect!", activationResult.EtaConfig);
        }
        catch (Exception ex)
        {
            return (false, $"تعذر الاتصال بسيرفر التراخيص ({effectiveBaseUrl}): {ex.Message}", null);
        }
    }

    /// <summary>
    /// جلب إعدادات الربط الضريبي السحابية من خادم Aspect.
    /// </summary>
    public async Task<(bool Success, string Message, EtaConfigPayload? EtaConfig)> FetchCloudConfigAsync(string serverBaseUrl, string licenseKey)
    {
        var effectiveBaseUrl = string.IsNullOrWhiteSpace(serverBaseUrl) ? DefaultServerBaseUrl : serverBaseUrl.TrimEnd('/');
        var hardwareId = _fingerprintService.GetHardwareId();

        var request = new SyncConfigRequest
        {
            LicenseKey = licenseKey.Trim().ToUpperInvariant(),
            HardwareId = hardwareId
        };

        try
        {
            var url = effectiveBaseUrl + "/api/license/sync-config";
            var jsonContent = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(url, jsonContent);
            var responseBody = await response.Content.ReadAsStringAsync();

            var syncResult = JsonSerializer.Deserialize<SyncConfigResponse>(responseBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (syncResult == null || !syncResult.Success || syncResult.EtaConfig == null)
            {
                return (false, syncResult?.Message ?? "فشل استرجاع إعدادات الربط من سيرفر Aspect.", null);
            }

            return (true, "تم استرجاع إعدادات الربط الضريبي السحابية بنجاح!", syncResult.EtaConfig);
        }
        catch (Exception ex)
        {
            return (false, $"تعذر الاتصال بسيرفر التراخيص ({effectiveBaseUrl}): {ex.Message}", null);
        }
    }

    /// <summary>
    /// يبني الحمولة القياسية المعتمدة (Canonical Payload) لحساب وتدقيق الختم التشفيري المحلي (HMAC-SHA256).
    /// </summary>
    public static string BuildCanonicalSealPayload(LicenseInfo license)
    {
        // Forcing UTC kind makes the round-trip format always end in "Z". The payload then stays
        // identical whether ExpiresAt is read back as Utc or Unspecified. IsRevoked renders as
        // "True" or "False".
        var expiresIso = DateTime.SpecifyKind(license.ExpiresAt, DateTimeKind.Utc).ToString("O");
        return $"{license.LicenseKey}|{license.HardwareId}|{expiresIso}|{license.IsRevoked}";
    }

    /// <summary>
    /// يتحقق بأمان وتوافق من الختم التشفيري للترخيص المحلي، ويدعم الترحيل السلس وترقية التوقيعات القديمة (Schema-aware Migration).
    /// </summary>
    public bool VerifyLicenseSeal(LicenseInfo license)
    {
        // A blank signature never verifies here; ValidateCurrentLicense avoids calling this with
        // one.
        if (string.IsNullOrWhiteSpace(license.Signature)) return false;

        var canonicalPayload = BuildCanonicalSealPayload(license);
        if (Eta.Infrastructure.Security.CredentialProtectionService.VerifyLocalSeal(canonicalPayload, license.Signature!))
        {
            return true;
        }

        // Try verifying against legacy format without forced UTC kind for backward compatibility
        var legacyPayload = $"{license.LicenseKey}|{license.HardwareId}|{license.ExpiresAt:O}|{license.IsRevoked}";
        if (Eta.Infrastructure.Security.CredentialProtectionService.VerifyLocalSeal(legacyPayload, license.Signature!))
        {
            // Verification therefore may write to the database as a side effect.
            SelfHealLicenseSeal(license, canonicalPayload);
            return true;
        }

        // Try against legacy format with spaces instead of 'T'
        var legacySpacePayload = $"{license.LicenseKey}|{license.HardwareId}|{license.ExpiresAt:yyyy-MM-dd HH:mm:ss}|{license.IsRevoked}";
        if (Eta.Infrastructure.Security.CredentialProtectionService.VerifyLocalSeal(legacySpacePayload, license.Signature!))
        {
            SelfHealLicenseSeal(license, canonicalPayload);
            return true;
        }

        // Try against legacy format with standard 'Z' suffix
        var legacyUtcPayload = $"{license.LicenseKey}|{license.HardwareId}|{license.ExpiresAt:yyyy-MM-ddTHH:mm:ssZ}|{license.IsRevoked}";
        if (Eta.Infrastructure.Security.CredentialProtectionService.VerifyLocalSeal(legacyUtcPayload, license.Signature!))
        {
            SelfHealLicenseSeal(license, canonicalPayload);
            return true;
        }

        return false;
    }

    /// <summary>
    /// يعيد ضبط وختم التوقيع بالمعيار التشفيري المعتمد الجديد في قاعدة البيانات (Self-Healing Auto-Migration).
    /// </summary>
    private void SelfHealLicenseSeal(LicenseInfo license, string canonicalPayload)
    {
        try
        {
            license.Signature = Eta.Infrastructure.Security.CredentialProtectionService.ComputeLocalSeal(canonicalPayload);
            // SaveChanges persists every pending tracked change on this context, not only the new
            // signature.
            _dbContext.SaveChanges();
        }
        catch
        {
            // Silently continue if self-healing write fails, validation still returns success
        }
    }

    /// <summary>
    /// طلب نبضة حية أونلاين للتأكد من حالة الترخيص في سيرفر Aspect (Remote Kill Switch).
    /// عند تعذر الاتصال بالإنترنت، يتم الاعتماد على فحص الجدول المحلي مع تطبيق مهلة السماح.
    /// </summary>
    public async Task<(bool IsValid, bool IsOnline, string Message)> CheckRemoteHeartbeatAsync(string serverBaseUrl)
    {
        var license = _dbContext.Licenses
            .OrderByDescending(l => l.IsActive)
            .ThenByDescending(l => l.LastCheckedAt)
            .FirstOrDefault();

        if (license == null)
        {
            return (false, false, "لا يوجد ترخيص مسجل محلياً.");
        }

        var effectiveBaseUrl = string.IsNullOrWhiteSpace(serverBaseUrl) ? DefaultServerBaseUrl : serverBaseUrl;

        try
        {
            var heartbeatPayload = new HeartbeatRequest
            {
                LicenseKey = license.LicenseKey,
                HardwareId = license.HardwareId,
                AppVersion = "3.0.0",
                OsVersion = Environment.OSVersion.ToString()
            };

            var url = effectiveBaseUrl.TrimEnd('/') + "/api/license/heartbeat";
            var jsonContent = new StringContent(JsonSerializer.Serialize(heartbeatPayload), Encoding.UTF8, "application/json");
            
            var response = await _httpClient.PostAsync(url, jsonContent);
            // A non-success status leaves the stored row untouched and reports the local result as
            // offline.
            if (!response.IsSuccessStatusCode)
            {
                var offline = ValidateCurrentLicense();
                return (offline.IsValid, false, $"استجاب خادم Aspect بحالة ({response.StatusCode}). حالة الترخيص المحلي: {offline.Message}");
            }

            var responseBody = await response.Content.ReadAsStringAsync();
            var heartbeatResult = JsonSerializer.Deserialize<HeartbeatResponse>(responseBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (heartbeatResult != null)
            {
                // Either flag revokes the license. The row is deactivated, so
                // ValidateCurrentLicense then stops at the inactive check with this reason.
                if (heartbeatResult.IsRevoked || !heartbeatResult.IsValid)
                {
                    // REMOTE KILL SWITCH ACTIVATED BY ADMIN!
                    license.IsRevoked = true;
                    license.IsActive = false;
                    license.RevocationReason = !string.IsNullOrWhiteSpace(heartbeatResult.Reason)
                        ? heartbeatResult.Reason
                        : "تم إيقاف أو إلغاء تفعيل هذا الجهاز من لوحة إدارة Aspect.";
                    // Re-sealed after IsRevoked changes so the stored seal keeps matching the
                    // payload.
                    license.Signature = Eta.Infrastructure.Security.CredentialProtectionService.ComputeLocalSeal(BuildCanonicalSealPayload(license));

                    await _dbContext.SaveChangesAsync();

                    return (false, true, "تم إيقاف هذا الترخيص عن بُعد من قبل الإدارة. السبب: " + license.RevocationReason);
                }
                else
                {
                    // ENSURE LOCAL RECORD IS UNBLOCKED AND UPDATED
                    license.IsRevoked = false;
                    license.IsActive = true;
                    license.RevocationReason = "";
                    license.LastCheckedAt = DateTime.UtcNow;
                    
                    // Only a date after DateTime.MinValue replaces ExpiresAt, so a default value
                    // keeps the stored expiry.
                    if (heartbeatResult.ExpirationDate > DateTime.MinValue)
                    {
                        license.ExpiresAt = heartbeatResult.ExpirationDate;
                    }
                    // ExpiresAt and IsRevoked may have changed above, so the seal is recomputed
                    // before saving.
                    license.Signature = Eta.Infrastructure.Security.CredentialProtectionService.ComputeLocalSeal(BuildCanonicalSealPayload(license));
                    await _dbContext.SaveChangesAsync();
                    
                    return (true, true, "الترخيص سارٍ ومؤكد عبر خادم Aspect.");
                }
            }
        }
        catch (Exception ex)
        {
            // Offline grace period fallback
            var offline = ValidateCurrentLicense();
            // Timeouts (10 seconds with the default client), network errors and JSON parse errors
            // fall back to the offline check with its grace period.
            return (offline.IsValid, false, $"تعذر الاتصال بخادم التراخيص ({ex.Message}). حالة الترخيص المحلي: {offline.Message}");
        }

        // Reached when the body deserializes to null; that result is reported as offline.
        var fallback = ValidateCurrentLicense();
        return (fallback.IsValid, false, fallback.Message);
    }

    /// <summary>
    /// مسح الترخيص المحفوظ محلياً (تستخدم للعودة إلى شاشة التفعيل).
    /// </summary>
    public async Task ResetLocalLicenseAsync()
    {
        // With no rows left, ValidateCurrentLicense reports the program as not activated.
        var oldLicenses = _dbContext.Licenses.ToList();
        _dbContext.Licenses.RemoveRange(oldLicenses);
        await _dbContext.SaveChangesAsync();
    }
}
