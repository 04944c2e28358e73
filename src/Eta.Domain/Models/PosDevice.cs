using System.ComponentModel.DataAnnotations.Schema;

namespace Eta.Domain.Models;

/// <summary>
/// A device's ClientId shows in full up to 12 characters. Longer ids show the first 10 plus "...",
/// so a 20-character id displays as 13.
/// </summary>
public class PosDevice
{
    public int Id { get; set; }
    
    public string DeviceName { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public string Model { get; set; } = "Aspect-POS";
    public string OsVersion { get; set; } = "1.0";
    
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    public string ClientSecret2 { get; set; } = string.Empty;

    /// <summary>
    /// A string, not a number. ReceiptSeller.BranchCode defaults to empty instead.
    /// </summary>
    public string BranchCode { get; set; } = "0";
    public string ActivityCode { get; set; } = "4610";

    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Set when the object is constructed, in UTC, not when it is stored.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Null until something assigns it.
    /// </summary>
    public DateTime? LastSyncAt { get; set; }

    /// <summary>
    /// Gets the operational status text for UI display.
    /// </summary>
    [NotMapped]
    public string StatusText => IsActive ? "الجهاز النشط" : "احتياطي";

    /// <summary>
    /// Gets the masked ClientId for UI display.
    /// </summary>
    [NotMapped]
    public string DisplayClientId => !string.IsNullOrWhiteSpace(ClientId) ? (ClientId.Length > 12 ? ClientId.Substring(0, 10) + "..." : ClientId) : "غير محدد";

    /// <summary>
    /// Gets the combined selector text for device selection ComboBoxes.
    /// </summary>
    [NotMapped]
    public string SelectorDisplayText => $"{DeviceName} ({(!string.IsNullOrWhiteSpace(SerialNumber) ? SerialNumber : "بدون سيريال")}){(IsActive ? " ★ [النشط]" : "")}";
}
