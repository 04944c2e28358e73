/*
 * Derives and checks password hashes with PBKDF2-SHA256. HashPassword draws a fresh random salt
 * and returns the hash and the salt as Base64. VerifyPassword derives a hash again from the
 * supplied password and the stored salt, then compares it with the stored hash. Both methods share
 * the constants below, so a stored pair verifies only under the same settings.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Eta.Core.Security
{
    public static class PasswordHasher
    {
        private const int SaltSize = 16; // 128 bit
        private const int KeySize = 32;  // 256 bit
        /// <summary>
        /// Changing Iterations or KeySize makes every previously stored hash fail verification,
        /// since VerifyPassword derives with the current values.
        /// </summary>
        private const int Iterations = 100000; // 100k iterations of PBKDF2-SHA256

        /// <summary>
        /// Hashes a password using PBKDF2 with a random salt.
        /// Returns (HashBase64, SaltBase64)
        /// </summary>
        public static (string Hash, string Salt) HashPassword(string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);

            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(
                password,
                salt,
                Iterations,
                HashAlgorithmName.SHA256,
                KeySize);

            return (
                Convert.ToBase64String(hash),
                Convert.ToBase64String(salt)
            );
        }

        /// <summary>
        /// Verifies a password against a stored PBKDF2 hash and salt.
        /// </summary>
        public static bool VerifyPassword(string password, string storedHash, string storedSalt)
        {
            try
            {
                byte[] saltBytes = Convert.FromBase64String(storedSalt);
                byte[] originalHashBytes = Convert.FromBase64String(storedHash);

                byte[] computedHash = Rfc2898DeriveBytes.Pbkdf2(
                    password,
                    saltBytes,
                    Iterations,
                    HashAlgorithmName.SHA256,
                    KeySize);

                // FixedTimeEquals returns false when the lengths differ, so a stored hash of
                // another size never matches.
                return CryptographicOperations.FixedTimeEquals(originalHashBytes, computedHash);
            }
            catch
            {
                return false;
            }
        }
    }
}
