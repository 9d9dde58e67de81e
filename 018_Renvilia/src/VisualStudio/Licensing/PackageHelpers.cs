/*
 * Supplies the cryptographic and ID helpers used by the license code. They cover DPAPI protection
 * of stored values, Base64 MD5 digests, RSA encryption for the buy link, machine ID trimming and
 * RSA signature checks. The crypto calls catch their own failures and return a fallback (the
 * input, an empty result or false), so a failing provider shows up as an invalid license rather
 * than an exception.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Renvilia.VisualStudio.Licensing
{
    /// <summary>
    /// Various helpers for package license related functionality and encryption.
    /// </summary>
    /// <remarks>The code in this class has been obfuscated.</remarks>
    internal static class PackageHelpers
    {
        public const string ApiUrl = "https://api.renvilia.example/license/";

        public static readonly Func<string, bool> IsNonEmpty = str => str != null && str.Length != 0;
        /// <summary>
        /// Uses the implicit char-to-int conversion, so GetState gets the character code that
        /// serves as the s_licenses key.
        /// </summary>
        public static readonly Func<char, int> CharToInt = ch => ch;
        public static readonly Func<bool, int> BoolToInt = b => b ? 1 : 0;

        private static readonly byte[] entropy = System.Text.Encoding.UTF8.GetBytes("a1b2c3d4e5");

        /// <summary>
        /// Encrypts for the current Windows user with extra entropy. If DPAPI throws
        /// CryptographicException, the data is returned unprotected, and Unprotect's matching
        /// fallback lets such values read back unchanged.
        /// </summary>
        internal static byte[] Protect(byte[] data)
        {
            try
            {
                return ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                return data;
            }
        }

        /// <summary>
        /// Returns the input unchanged on CryptographicException, so the result alone does not show
        /// whether decryption happened.
        /// </summary>
        internal static byte[] Unprotect(byte[] data)
        {
            try
            {
                return ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                return data;
            }
        }

        /// <summary>
        /// Returns the Base64 MD5 hash of the UTF-8 text, always 24 characters ending in "==", or
        /// an empty string for null or empty input.
        /// </summary>
        internal static string md5base(string str)
        {
            if (String.IsNullOrEmpty(str)) return String.Empty;

            // Create public key
            return md5base(Encoding.UTF8.GetBytes(str));
        }

        internal static string md5base(byte[] str)
        {
            if (str == null) return String.Empty;

            // Create public key
            return Convert.ToBase64String(new MD5CryptoServiceProvider().ComputeHash(str));
        }

        /// <summary>
        /// ASCII encoding turns non-ASCII characters into '?' before RSA encryption; empty input
        /// gives an empty string.
        /// </summary>
        internal static string EncodeKey( string str )
        {
            if ( !string.IsNullOrEmpty( str ) )
            {
                return EncryptToBase64( System.Text.Encoding.ASCII.GetBytes( str ) );
            }

            return string.Empty;
        }

        /// <summary>
        /// Uses OAEP padding (the second argument true). Any encryption failure, for example input
        /// too long for the key, yields an empty array and so an empty Base64 string.
        /// </summary>
        internal static string EncryptToBase64(byte[] bytes)
        {
            byte[] encrypted;

            using (RSACryptoServiceProvider csp = new RSACryptoServiceProvider())
            {
                csp.ImportParameters( PublicKey );

                try
                {
                    encrypted = csp.Encrypt( bytes, true );
                }
                catch (Exception)
                {
                    encrypted = new byte[0];
                }
            }

            return Convert.ToBase64String( encrypted );
        }

        #region Storage Ids

        /// <summary>
        /// Fallback identity used only when every hardware part is empty. It is built from
        /// environment values, so it changes with machine name, user or processor count.
        /// </summary>
        internal static string DefaultMachineId => Environment.MachineName +
               Environment.OSVersion.Platform.ToString() +
               Environment.ProcessorCount.ToString() +
               Environment.UserDomainName +
               Environment.UserName +
               (Environment.Is64BitOperatingSystem ? "x" : "");

        /// <summary>
        /// Applies the same trimming as PackageLicense._MachineIdCleanup but without the
        /// SerialFixedPart prefix. With three 24-character digests, the text is 66 characters after
        /// removing six '=' signs, minus any '+', and the loop deletes it down to 48.
        /// </summary>
        internal static string AdjustMachineId(string ids)
        {
            if (string.IsNullOrEmpty(ids))
            {
                ids = md5base(DefaultMachineId);
            }

            StringBuilder toclear = new StringBuilder(ids)
                    .Replace("=", "")
                    .Replace("+", "");

            // For 66 characters, cnt is 18, and each deletion index (i × current length) / 18
            // moves along the shrinking string, spreading removals from start to end.
            int cnt = toclear.Length - 48;
            for (int i = 0; i < cnt; i++)
            {
                int rnd = ((i * toclear.Length) / cnt) % toclear.Length;
                toclear.Remove(rnd, 1);
            }

            return toclear.ToString();
        }

        #endregion
        #region Validation of PackageExx.Net Signatures

        /// <summary>
        /// License verification public data.
        /// </summary>
        internal static RSAParameters PublicKey => new RSAParameters {
            Exponent = new byte[] { 1, 0, 1 },
            // Placeholder for the 1024-bit license verification key modulus.
            Modulus = new byte[128],
        };

        /// <summary>
        /// Verifies if the given signature matches the data, using the license verification public key.
        /// </summary>
        internal static bool IsSignatureValid(byte[] data, byte[] signature)
        {
            if (data == null) return false;
            if (signature == null) return false;

            // Verifies a PKCS#1 signature over the SHA-1 hash of data using PublicKey. A null
            // argument or any exception, such as a malformed key or signature, gives false.
            try
            {
                // Create public key
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters( PublicKey );

                    // Verify the signature with the hash
                    return rsa.VerifyData( data, new SHA1CryptoServiceProvider(), signature );
                }
            }
            catch { }

            return false;
        }

        #endregion
    }
}
