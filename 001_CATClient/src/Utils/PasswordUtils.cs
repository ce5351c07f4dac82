/*
 * Converts passwords to and from Base64 text protected by Windows DPAPI, with no extra entropy and
 * machine scope by default. The IfPossible variants pass null, empty or whitespace input through
 * unchanged.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PrinoVan.Utils {
    public static class PasswordUtils {

        /// <summary>
        /// Reverses EncryptPassword by decoding Base64, unprotecting with the same scope and
        /// reading UTF-8; invalid Base64 or data protected elsewhere makes this throw.
        /// </summary>
        public static string DecryptPassword(string password, DataProtectionScope dataProtectionScope = DataProtectionScope.LocalMachine) {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(password), null, dataProtectionScope));
        }

        public static string EncryptPassword(string password, DataProtectionScope dataProtectionScope = DataProtectionScope.LocalMachine) {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, dataProtectionScope));
        }

        /// <summary>
        /// Whitespace-only input is returned as it is, so it is never treated as protected data.
        /// </summary>
        public static string DecryptPasswordIfPossible(string password, DataProtectionScope dataProtectionScope = DataProtectionScope.LocalMachine) {
            if (string.IsNullOrWhiteSpace(password)) return password;
            return DecryptPassword(password, dataProtectionScope);
        }

        public static string EncryptPasswordIfPossible(string password, DataProtectionScope dataProtectionScope = DataProtectionScope.LocalMachine) {
            if (string.IsNullOrWhiteSpace(password)) return password;
            return EncryptPassword(password, dataProtectionScope);
        }

        
    }
}
