using System.Text.Json.Serialization;

namespace Eta.Domain.Models
{
    /// <summary>
    /// Issuer and Receiver have the same shape and JSON names but are separate types. Both default
    /// Type to "B".
    /// </summary>
    public class Issuer
    {
        [JsonPropertyName("address")]
        public Address Address { get; set; } = new Address();

        [JsonPropertyName("type")]
        public string Type { get; set; } = "B";

        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
    }

    public class Receiver
    {
        [JsonPropertyName("address")]
        public Address Address { get; set; } = new Address();

        [JsonPropertyName("type")]
        public string Type { get; set; } = "B";

        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// These defaults match the placeholder that Document.Signatures inserts.
    /// </summary>
    public class Signature
    {
        [JsonPropertyName("signatureType")]
        public string SignatureType { get; set; } = "I";

        [JsonPropertyName("value")]
        public string Value { get; set; } = "";
    }
}
