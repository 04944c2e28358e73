using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Eta.Core.Serialization;

namespace Eta.Core.Canonicalization
{
    /// <summary>
    /// Builds the canonical string from invoice JSON: uppercase keys, every value quoted, and no
    /// separators.
    /// </summary>
    public class EtaCanonicalizer
    {
        /// <summary>
        /// Canonicalizes a JSON string by converting object keys to UPPERCASE, removing whitespace,
        /// and skipping signatures section as per ETA rules.
        /// </summary>
        public string Canonicalize(string json)
        {
            // JsonNode.Parse throws on malformed input. A JSON null document yields an empty
            // string.
            var node = JsonNode.Parse(json);
            if (node == null) return string.Empty;

            // ETA rules: Exclude the signatures property from the canonical string
            if (node is JsonObject obj && obj.ContainsKey("signatures"))
            {
                // Only the top-level signatures property is dropped; nested properties with that
                // name remain.
                obj.Remove("signatures");
            }

            var sb = new StringBuilder();
            SerializeNode(node, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Canonicalizes an object instance by serializing it to JSON first
        /// </summary>
        public string Canonicalize<T>(T obj)
        {
            // The serializer options decide which property names and values appear, so changing
            // them changes the canonical string.
            string json = JsonSerializer.Serialize(obj, EtaJsonOptions.Relaxed);
            return Canonicalize(json);
        }

        private void SerializeNode(JsonNode node, StringBuilder sb)
        {
            if (node is JsonObject obj)
            {
                foreach (var kvp in obj)
                {
                    // A property with a null value is skipped entirely, including its key.
                    if (kvp.Value == null) continue;

                    // In ETA Canonicalization, keys are NOT written directly as `"key": value`.
                    // Instead, they are appended directly as `"KEY_NAME"` followed immediately by the value.
                    sb.Append('"').Append(kvp.Key.ToUpperInvariant()).Append('"');

                    // The key is written once and then again before each array element. Example:
                    // {"a":[1,2]} gives "A""A""1""A""2", and an empty array gives just "A".
                    if (kvp.Value is JsonArray arr)
                    {
                        foreach (var item in arr)
                        {
                            if (item == null) continue;
                            sb.Append('"').Append(kvp.Key.ToUpperInvariant()).Append('"');
                            SerializeNode(item, sb);
                        }
                    }
                    else if (kvp.Value is JsonObject)
                    {
                        SerializeNode(kvp.Value, sb);
                    }
                    else if (kvp.Value is JsonValue val)
                    {
                        SerializeValue(val, sb);
                    }
                }
            }
            else if (node is JsonArray arr)
            {
                foreach (var item in arr)
                {
                    if (item == null) continue;
                    SerializeNode(item, sb);
                }
            }
            else if (node is JsonValue value)
            {
                SerializeValue(value, sb);
            }
        }

        private void SerializeValue(JsonValue val, StringBuilder sb)
        {
            var element = val.GetValue<JsonElement>();
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    string str = element.GetString() ?? string.Empty;
                    // Do not HTML encode in canonical string for consistent hashing
                    sb.Append('"').Append(str).Append('"');
                    break;
                case JsonValueKind.Number:
                    // The raw text keeps the number exactly as it was written, e.g. 1.50 stays
                    // "1.50".
                    sb.Append('"').Append(element.GetRawText()).Append('"');
                    break;
                case JsonValueKind.True:
                    sb.Append("\"true\"");
                    break;
                case JsonValueKind.False:
                    sb.Append("\"false\"");
                    break;
                default:
                    sb.Append('"').Append(element.ToString()).Append('"');
                    break;
            }
        }
    }
}
