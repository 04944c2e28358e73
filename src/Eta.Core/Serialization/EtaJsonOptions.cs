/*
 * Holds two shared serializer settings that differ only in indentation: both leave out null
 * properties and write characters such as Arabic text unescaped.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Eta.Core.Serialization
{
    public static class EtaJsonOptions
    {
        /// <summary>
        /// EtaCanonicalizer serializes with Relaxed, so altering these settings alters canonical
        /// strings and their hashes.
        /// </summary>
        public static readonly JsonSerializerOptions Relaxed = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            WriteIndented = false
        };

        public static readonly JsonSerializerOptions Indented = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            WriteIndented = true
        };
    }
}
