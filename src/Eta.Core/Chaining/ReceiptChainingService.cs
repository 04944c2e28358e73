using System.Security.Cryptography;
using System.Text;
using Eta.Domain.Models;
using Eta.Domain.Enums;
using Eta.Core.Canonicalization;

namespace Eta.Core.Chaining
{
    public class ReceiptChainingService
    {
        private readonly EtaCanonicalizer _canonicalizer;

        public ReceiptChainingService()
        {
            _canonicalizer = new EtaCanonicalizer();
        }

        /// <summary>
        /// Computes the UUID (SHA-256 hash of canonical receipt body) and links it to the previous UUID
        /// </summary>
        public string ComputeAndChainUuid(Receipt receipt, string previousUuid)
        {
            // 1. Set previous UUID
            receipt.Header.PreviousUuid = previousUuid ?? string.Empty;

            // 2. Clear current UUID temporarily to hash the body
            receipt.Header.Uuid = string.Empty;

            // 3. Canonicalize the receipt body
            string canonicalBody = _canonicalizer.Canonicalize(receipt);

            // 4. Hash using SHA-256
            using var sha256 = SHA256.Create();
            byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(canonicalBody));

            // Each of the 32 SHA-256 bytes becomes two hex digits, giving a 64-character string;
            // byte 0x0A becomes "0a".
            var sb = new StringBuilder(hashBytes.Length * 2);
            foreach (var b in hashBytes)
            {
                sb.Append(b.ToString("x2")); // Lowercase hexadecimal
            }

            string uuid = sb.ToString();
            // Assigned only after hashing, so the hash never covers its own value. The receipt is
            // changed in place, and PreviousUuid stays set.
            receipt.Header.Uuid = uuid;

            return uuid;
        }

        /// <summary>
        /// Generates ETA electronic receipt QR Code public verification URL
        /// Format: http://[preprod.]invoicing.eta.gov.eg/receipts/search/{uuid}/share/{date}#Total:{total},IssuerRIN:{rin}
        /// </summary>
        public string GenerateQrCodeUrl(Receipt receipt, EtaEnvironment env)
        {
            string domain = env == EtaEnvironment.Production
                ? "invoicing.eta.gov.eg"
                : "preprod.invoicing.eta.gov.eg";

            string dateStr = receipt.Header.DateTimeIssued;
            // Invariant "F5" always uses a dot and five decimals, whatever the server culture;
            // 1234.5 becomes "1234.50000".
            string totalStr = receipt.TotalAmount.ToString("F5", System.Globalization.CultureInfo.InvariantCulture);
            string issuerRin = receipt.Seller.Rin;
            string uuid = receipt.Header.Uuid;

            // The values are inserted without URL escaping.
            return $"http://{domain}/receipts/search/{uuid}/share/{dateStr}#Total:{totalStr},IssuerRIN:{issuerRin}";
        }
    }
}
