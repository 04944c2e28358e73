/*
 * Models a postal address serialized to JSON with fixed camel-case property names. Country,
 * Governate, RegionCity, Street and BuildingNumber are always written, and they start as "EG" or
 * as empty strings. The six optional fields keep their text in private backing fields and
 * normalize it on both set and get: surrounding whitespace is trimmed and blank input becomes
 * null. Together with the WhenWritingNull ignore condition, this means an optional field left
 * blank is dropped from the JSON rather than written as an empty value.
 */
using System.Text.Json.Serialization;

namespace Eta.Domain.Models
{
    public class Address
    {
        /// <summary>
        /// Backing field for BranchId. It is declared apart from the other backing fields but
        /// follows the same trim-or-null rule.
        /// </summary>
        private string? _branchId;
        
        [JsonPropertyName("country")]
        public string Country { get; set; } = "EG";

        [JsonPropertyName("governate")]
        public string Governate { get; set; } = "";

        [JsonPropertyName("regionCity")]
        public string RegionCity { get; set; } = "";

        [JsonPropertyName("street")]
        public string Street { get; set; } = "";

        [JsonPropertyName("buildingNumber")]
        public string BuildingNumber { get; set; } = "";

        private string? _postalCode;

        private string? _floor;

        private string? _room;

        private string? _landmark;

        private string? _additionalInformation;

        [JsonPropertyName("postalCode")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? PostalCode
        {
            get => !string.IsNullOrWhiteSpace(_postalCode) ? _postalCode.Trim() : null;
            // Example: " 11511 " is stored as "11511", while "" or "   " is stored as null and the
            // key is then omitted. The getter applies the same test, so a read never returns blank
            // or untrimmed text.
            set => _postalCode = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        [JsonPropertyName("floor")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Floor
        {
            get => !string.IsNullOrWhiteSpace(_floor) ? _floor.Trim() : null;
            set => _floor = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        [JsonPropertyName("room")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Room
        {
            get => !string.IsNullOrWhiteSpace(_room) ? _room.Trim() : null;
            set => _room = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        [JsonPropertyName("landmark")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Landmark
        {
            get => !string.IsNullOrWhiteSpace(_landmark) ? _landmark.Trim() : null;
            set => _landmark = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        [JsonPropertyName("additionalInformation")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? AdditionalInformation
        {
            get => !string.IsNullOrWhiteSpace(_additionalInformation) ? _additionalInformation.Trim() : null;
            set => _additionalInformation = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        [JsonPropertyName("branchID")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? BranchId
        {
            get => !string.IsNullOrWhiteSpace(_branchId) ? _branchId.Trim() : null;
            set => _branchId = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
