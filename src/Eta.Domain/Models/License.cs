/*
 * Defines the data exchanged with a license server and the license state kept locally. Activation,
 * heartbeat and config-sync requests all identify the caller by a license key plus a hardware id.
 * The responses return a success or validity flag with a message, plus an optional LicenseInfo,
 * feature limits, and an EtaConfigPayload of company, environment and credential settings with
 * optional POS settings. These classes hold no logic, so no expiry, grace-period or revocation
 * check happens inside them.
 */
using System;
using System.Text.Json.Serialization;

namespace Eta.Domain.Models
{
    public class LicenseInfo
    {
        public string LicenseKey { get; set; } = "";
        public string ClientName { get; set; } = "";
        public string HardwareId { get; set; } = "";
        /// <summary>
        /// DateTime members without initializers hold DateTime.MinValue until set, so an unset
        /// IssuedAt or ExpiresAt is the earliest representable date, not null.
        /// </summary>
        public DateTime IssuedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public bool IsActive { get; set; }
        public bool IsRevoked { get; set; }
        public string RevocationReason { get; set; } = "";
        public DateTime LastCheckedAt { get; set; }
        /// <summary>
        /// Defaults to 7 when not supplied. Nothing in this class compares it against LastCheckedAt
        /// or ExpiresAt.
        /// </summary>
        public int GracePeriodDays { get; set; } = 7;
        public string Signature { get; set; } = "";
    }

    public class ActivationResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public LicenseInfo? License { get; set; }
        public EtaConfigPayload? EtaConfig { get; set; }
    }

    public class EtaConfigPayload
    {
        public string CompanyName { get; set; } = "";
        public string TaxRegistrationNumber { get; set; } = "";
        public string EtaEnvironment { get; set; } = "Sandbox";
        public string ActivityCode { get; set; } = "4610";
        public string BranchCode { get; set; } = "0";
        
        // OAuth2 Credentials
        public string ClientId { get; set; } = "";
        public string ClientSecret { get; set; } = "";
        /// <summary>
        /// Two client secret fields are carried side by side, here and in PosConfigPayload, and
        /// both are plain strings.
        /// </summary>
        public string ClientSecret2 { get; set; } = "";
        
        // Token PIN & Automation Setup
        public string TokenPin { get; set; } = "";
        public bool AutoSignInvoices { get; set; } = true;
        
        public PosConfigPayload? Pos { get; set; }
        public LicenseFeaturesPayload? Features { get; set; }
    }

    public class LicenseFeaturesPayload
    {
        /// <summary>
        /// An instance created without server values reports the "Enterprise" tier, with all three
        /// boolean feature flags true and MaxMonthlyInvoices at 0.
        /// </summary>
        public string Tier { get; set; } = "Enterprise";
        public bool DirectSql { get; set; } = true;
        public bool Odoo { get; set; } = true;
        public bool HotFolder { get; set; } = true;
        public int MaxMonthlyInvoices { get; set; } = 0;
    }

    public class PosConfigPayload
    {
        public string DeviceName { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public string Model { get; set; } = "Aspect-POS-Terminal";
        public string OsVersion { get; set; } = "Windows 11 POS 2.0";
        public string ClientId { get; set; } = "";
        public string ClientSecret { get; set; } = "";
        public string ClientSecret2 { get; set; } = "";
        public string BranchCode { get; set; } = "0";
        public string ReceiptVersion { get; set; } = "1.2";
    }

    public class ActivationRequest
    {
        public string LicenseKey { get; set; } = "";
        public string HardwareId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string AppVersion { get; set; } = "";
        public string OsVersion { get; set; } = "";
    }

    public class HeartbeatRequest
    {
        public string LicenseKey { get; set; } = "";
        public string HardwareId { get; set; } = "";
        public string AppVersion { get; set; } = "";
        public string OsVersion { get; set; } = "";
    }

    public class SyncConfigRequest
    {
        public string LicenseKey { get; set; } = "";
        public string HardwareId { get; set; } = "";
    }

    public class SyncConfigResponse
    {
        public bool Success { get; set; }
        public EtaConfigPayload? EtaConfig { get; set; }
        public string Message { get; set; } = "";
    }

    public class HeartbeatResponse
    {
        public bool IsValid { get; set; }
        public bool IsRevoked { get; set; }
        public string Reason { get; set; } = "";
        public DateTime ExpirationDate { get; set; }
        /// <summary>
        /// Initialized to the local UTC time at construction. A response deserialized without this
        /// field therefore keeps the client's clock value rather than the server's.
        /// </summary>
        public DateTime ServerTime { get; set; } = DateTime.UtcNow;
        public LicenseFeaturesPayload? Features { get; set; }
    }
}
