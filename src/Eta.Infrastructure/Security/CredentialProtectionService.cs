using System;
using System.Security.Cryptography;
using System.Text;
using Eta.Infrastructure.Licensing;

namespace Eta.Infrastructure.Security
{
    /// <summary>
    /// حماية بيانات الاعتماد الحساسة (Client Secrets / PIN) أثناء التخزين، وختم بيانات الترخيص المحلية.
    /// يعمل على Windows و Linux: AES-256-GCM بمفتاح مشتق من بصمة الجهاز ومادة خاصة بالتطبيق (بدون DPAPI).
    /// </summary>
    public static class CredentialProtectionService
    {
        private const string CipherPrefix = "ENC1:";
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private const string AppKeyMaterial = "EtaTaxPortal|Aspect|CredentialProtection|v1";

        private static readonly Lazy<byte[]> MachineMaterial = new Lazy<byte[]>(() =>
            Encoding.UTF8.GetBytes(AppKeyMaterial + "|" + new HardwareFingerprintService().GetHardwareId()));

        private static readonly Lazy<byte[]> EncryptionKey = new Lazy<byte[]>(() => DeriveKey("credential-encryption"));
        private static readonly Lazy<byte[]> SealKey = new Lazy<byte[]>(() => DeriveKey("license-local-seal"));

        private static byte[] DeriveKey(string purpose)
        {
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, MachineMaterial.Value, 32,
                Encoding.UTF8.GetBytes(AppKeyMaterial), Encoding.UTF8.GetBytes(purpose));
        }

        /// <summary>
        /// تشفير قيمة نصية للتخزين. القيمة الفارغة تبقى فارغة.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return plainText ?? string.Empty;

            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var tag = new byte[TagSize];
            var cipher = new byte[plainBytes.Length];

            using (var aes = new AesGcm(EncryptionKey.Value, TagSize))
            {
                aes.Encrypt(nonce, plainBytes, cipher, tag);
            }

            var blob = new byte[NonceSize + TagSize + cipher.Length];
            Buffer.BlockCopy(nonce, 0, blob, 0, NonceSize);
            Buffer.BlockCopy(tag, 0, blob, NonceSize, TagSize);
            Buffer.BlockCopy(cipher, 0, blob, NonceSize + TagSize, cipher.Length);
            return CipherPrefix + Convert.ToBase64String(blob);
        }

        /// <summary>
        /// فك تشفير قيمة مخزنة. القيم القديمة المخزنة كنص صريح (قبل التشفير) تُعاد كما هي للترحيل السلس،
        /// والقيمة المشفرة التي لا يمكن فكها على هذا الجهاز (مفتاح مختلف / تلاعب) تُعاد فارغة.
        /// </summary>
        public static string Decrypt(string storedValue)
        {
            if (string.IsNullOrEmpty(storedValue)) return storedValue ?? string.Empty;
            if (!storedValue.StartsWith(CipherPrefix, StringComparison.Ordinal)) return storedValue;

            try
            {
                var blob = Convert.FromBase64String(storedValue.Substring(CipherPrefix.Length));
                if (blob.Length < NonceSize + TagSize) return string.Empty;

                var nonce = blob.AsSpan(0, NonceSize);
                var tag = blob.AsSpan(NonceSize, TagSize);
                var cipher = blob.AsSpan(NonceSize + TagSize);
                var plainBytes = new byte[cipher.Length];

                using (var aes = new AesGcm(EncryptionKey.Value, TagSize))
                {
                    aes.Decrypt(nonce, cipher, tag, plainBytes);
                }
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// يحسب الختم المحلي (HMAC-SHA256) لحمولة الترخيص القياسية.
        /// </summary>
        public static string ComputeLocalSeal(string payload)
        {
            var mac = HMACSHA256.HashData(SealKey.Value, Encoding.UTF8.GetBytes(payload ?? string.Empty));
            return Convert.ToBase64String(mac);
        }

        /// <summary>
        /// يتحقق من مطابقة الختم المحلي للحمولة.
        /// </summary>
        public static bool VerifyLocalSeal(string payload, string seal)
        {
            if (string.IsNullOrWhiteSpace(seal)) return false;
            try
            {
                var expected = HMACSHA256.HashData(SealKey.Value, Encoding.UTF8.GetBytes(payload ?? string.Empty));
                var actual = Convert.FromBase64String(seal.Trim());
                return CryptographicOperations.FixedTimeEquals(expected, actual);
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
