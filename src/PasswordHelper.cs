/*
 * Hash makes a new random 16-byte salt on each call, so the same password hashes to different
 * strings; Verify splits the stored text, re-derives a 32-byte key with that salt and compares it
 * in fixed time.
 */
using System;
using System.Security.Cryptography;

namespace ET.Server
{
    /// <summary>
    /// Account passwords are stored as "salt:hash", PBKDF2 with SHA-256, both in base64.
    /// </summary>
    public static class PasswordHelper
    {
        /// <summary>
        /// The count is not written into the stored string, so changing it makes every existing
        /// hash fail Verify.
        /// </summary>
        private const int Iterations = 100000;

        public static string Hash(string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            return $"{Convert.ToBase64String(salt)}:{Convert.ToBase64String(Derive(password, salt))}";
        }

        public static bool Verify(string password, string stored)
        {
            string[] parts = stored.Split(':');
            // Text without exactly one colon gives false, bad base64 throws FormatException, and a
            // hash of another length compares unequal.
            return parts.Length == 2 && CryptographicOperations.FixedTimeEquals(Derive(password, Convert.FromBase64String(parts[0])), Convert.FromBase64String(parts[1]));
        }

        private static byte[] Derive(string password, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        }
    }
}
