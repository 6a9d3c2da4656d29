using System;
using System.Security.Cryptography;
using System.Text;

namespace SwiftPack.Views
{
    /// <summary>
    /// Windows DPAPI wrapper for at-rest protection of stored secrets.
    /// Scope is CurrentUser — only the Windows account that encrypted the blob can decrypt it.
    /// </summary>
    public static class SecretProtector
    {
        /// <summary>
        /// Null or empty input returns an empty string rather than an encrypted blob, and any
        /// encryption failure also returns an empty string, so an empty result cannot tell
        /// "nothing" from "failed".
        /// </summary>
        public static string Encrypt(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            try
            {
                var bytes = Encoding.UTF8.GetBytes(plain);
                var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(protectedBytes);
            }
            catch { return ""; }
        }

        /// <summary>
        /// The input must be the Base64 output of Encrypt made by the same Windows user; bad Base64
        /// or a foreign blob gives an empty string.
        /// </summary>
        public static string Decrypt(string protectedBase64)
        {
            if (string.IsNullOrEmpty(protectedBase64)) return "";
            try
            {
                var blob = Convert.FromBase64String(protectedBase64);
                var plain = ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch { return ""; }   // different user / unreadable / corrupt → blank rather than crash
        }
    }
}
