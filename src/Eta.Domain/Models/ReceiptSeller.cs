/*
 * Describes the selling branch and its device. The registration number, trade name, branch code,
 * address, device serial and activity code have no ignore condition of their own, and they default
 * to empty strings and a new Address.
 */
using System.Text.Json.Serialization;

namespace Eta.Domain.Models;

public class ReceiptSeller
{
    [JsonPropertyName("rin")]
    public string Rin { get; set; } = "";

    [JsonPropertyName("companyTradeName")]
    public string CompanyTradeName { get; set; } = "";

    private string? _syndicateLicenseNumber;
    [JsonPropertyName("syndicateLicenseNumber")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SyndicateLicenseNumber
    {
        // Blank input is stored as null and any other input is trimmed, so an unset license number
        // leaves syndicateLicenseNumber out of the JSON.
        get => string.IsNullOrWhiteSpace(_syndicateLicenseNumber) ? null : _syndicateLicenseNumber.Trim();
        set => _syndicateLicenseNumber = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    [JsonPropertyName("branchCode")]
    public string BranchCode { get; set; } = "";

    [JsonPropertyName("branchAddress")]
    public Address BranchAddress { get; set; } = new();

    [JsonPropertyName("deviceSerialNumber")]
    public string DeviceSerialNumber { get; set; } = "";

    [JsonPropertyName("activityCode")]
    public string ActivityCode { get; set; } = "";
}
