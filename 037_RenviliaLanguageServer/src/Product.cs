using System;
using Renvilia.VisualStudio.Features;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Text;
using System.Net;
using System.Runtime.InteropServices;
using System.Buffers;
using System.Security.Cryptography;

namespace Renvilia.LanguageServer
{
    /// <summary>
    /// Product level info.
    /// </summary>
    public static class Product
    {
        /// <summary>
        /// Tries the local app-data folder, then the roaming one, creating the folder if needed.
        /// Returns null if both fail or come back empty.
        /// </summary>
        public static string AppDataPath
        {
            get
            {
                try
                {
                    var appdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
                    if (!string.IsNullOrEmpty(appdata))
                    {
                        return appdata;
                    }
                }
                catch
                {
                    // ignore
                }

                try
                {
                    var appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
                    if (!string.IsNullOrEmpty(appdata))
                    {
                        return appdata;
                    }
                }
                catch
                {
                    // ignore
                }

                return null;
            }
        }

        /// <summary>
        /// Whether the extension is in standalone LSP mode.
        /// </summary>
        private static bool s_standalone_lsp => !s_vscode;

        /// <summary>
        /// To protect against malforming of URI, we use a different set of base64 characters to translate the key
        /// </summary>
        internal static string AdjustKeyForUrl(string key)
        {
            if (key == null)
            {
                return null;
            }

            // Each substitution is undone by UnadjustKeyForUrl. Base64 never contains '-', '|' or
            // '_', so the round trip is exact, e.g. "ab+/==" becomes "ab-|__".
            return key.Replace('+', '-').Replace('/', '|').Replace('=', '_');
        }

        /// <summary>
        /// Convert the key back from URL safe characters to base64 characters
        /// </summary>
        internal static string UnadjustKeyForUrl(string key)
        {
            if (key == null)
            {
                return null;
            }

            return key.Replace('-', '+').Replace('|', '/').Replace('_', '=');
        }

        /// <summary>
        /// Returns true only when the service answers 404. A success, a 401, an empty key, or any
        /// other failure (network, cancellation, other status) gives false. The code shown never
        /// returns null.
        /// </summary>
        internal static async ValueTask<bool?> IsKeyBlacklistedAsync(string encoded_key, CancellationToken cancellation)
        {
            //
            if (string.IsNullOrWhiteSpace(encoded_key))
            {
                return false;
            }

            string decoded_key = UnadjustKeyForUrl(encoded_key);
            // The user name is sent as both machine_id and u.
            string userName = Environment.UserName ?? "user";   // the machine is queried in a different way the client is authenticated 

            try
            {
                // Yields so the caller gets control back before the HTTP work begins.
                await Task.Yield(); // do not block the thread

                using (HttpClient client = new HttpClient())
                {
                    // we don't care about the response result in case the request was successful,
                    // the http client throws an exception if the response doesn't succeeded (200-299 (success))
                    string response = await client.GetStringAsync($"https://api.licensing.example/license/?method=startup&machine_id={userName}&product={"PRODUCT-ID-PLACEHOLDER"}&platform=lsp&version=0.0.0&u={userName}&license_key={HttpUtility.UrlEncode(decoded_key)}", cancellation);
                    return false;
                }
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                return false;
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // A 404 marks the key as blocked.
                return true;
            }
            catch (Exception)
            {
                {
                    // an unexpected error occured, the key is not considered blacklisted
                    return false;
                }
            }
        }

        #region Products

        /// <summary>
        /// Thrown by ThrowIfInactive. Its message uses the feature's display name.
        /// </summary>
        class FeatureNotAvailableException : InvalidOperationException
        {
            readonly PhpFeature Feature;

            public FeatureNotAvailableException(PhpFeature feature) : base($"Feature {feature.DisplayName} is not licensed.")
            {
                this.Feature = feature;
            }
        }

        /// <summary>
        /// Data validity.
        /// </summary>
        static bool s_value = false;

        /// <summary>
        /// Whether the extension is in VS Code mode.
        /// </summary>
        static bool s_vscode = false;


        /// <summary>
        /// Free is always active. Commercial0002 is active only after verified license data.
        /// Exactly one of VSCode or StandaloneLSP is active, because s_standalone_lsp is the
        /// negation of s_vscode.
        /// </summary>
        public static bool IsActive(this PhpFeature feature)
        {
            var activeFeatures = LicenseFeatureLevel.Free | (s_value ? LicenseFeatureLevel.Commercial0002 : 0) | (s_vscode ? LicenseFeatureLevel.VSCode : 0) | (s_standalone_lsp ? LicenseFeatureLevel.StandaloneLSP : 0) | 0;
            // A feature is active if any of its availability flags is active.
            return (feature.Availability & activeFeatures) != 0;
        }

        public static bool IsVsCode => s_vscode;

        /// <summary>
        /// Throws <see cref="InvalidOperationException"/> if the feature is not active.
        /// </summary>
        public static void ThrowIfInactive(this PhpFeature feature)
        {
            if (!feature.IsActive())
            {
                throw new FeatureNotAvailableException(feature);
            }
        }

        /// <summary>
        /// Attempt to parse license data.
        /// </summary>
        static bool GetLicenseData(JsonElement element, string defaultOwner, out string publicCredentials, out string description)
        {
            // {"license":"Open Source (2014-12-17)","expiration":"2014-12-23T09:55:34Z"}
            if (element.TryGetProperty("license", out var ekey) && element.TryGetProperty("expiration", out var eexpiration))
            {
                // owner:
                if ((element.TryGetProperty("name", out var ename) ? ename.ToString() : defaultOwner) is { } name)
                {
                    // "{USERNAME}#{LICENSE}#{EXPIRATION}"
                    description = null;
                    // This is the text the signature is checked against, so field order and the
                    // '#' separators must match the signed form: "owner#license#expiration".
                    publicCredentials = name + "#" + ekey + "#" + eexpiration;

                    // fallback date:
                    if (element.TryGetProperty("fallbackdate", out var efallback) && efallback.ValueKind == JsonValueKind.String)
                    {
                        var efallbackstr = efallback.ToString();
                        // The fallback date is also part of the signed text when it is present.
                        publicCredentials = publicCredentials + "#" + efallbackstr;

                        // Expiry is checked only outside VS Code mode, and only when a fallback
                        // date is present. Without one, expiration is never checked here.
                        if (!IsVsCode)
                        {
                            // Parse throws on a bad expiration. The string overload of
                            // ProcessJsonValue catches that, but the element path does not.
                            var expirationDate = DateTime.Parse(eexpiration.ToString());
                            if (!DateTime.TryParse(efallbackstr, out var fallbackAsOfDate))
                            {
                                fallbackAsOfDate = expirationDate;  // fallback to regular expiration date
                            }

                            // Data is rejected only when it has both expired and its fallback date
                            // is before BuildDate. So a build older than the fallback date keeps
                            // working after expiry.
                            if (expirationDate < DateTime.UtcNow && fallbackAsOfDate < CommonLanguageServerAssemblyInfo.BuildDate)
                            {
                                return false;   // key has expired and it's fallback date is of the build.
                            }
                        }
                    }

                    return true;    // the data seems legit
                }
            }

            //  {"email":...,"name":...}
            if (element.TryGetProperty("email", out var email) && element.TryGetProperty("name", out var name2))
            {
                // The second accepted shape. Only this shape sets a description, e.g. "Ann <a@x>".
                publicCredentials = $"{name2}#{email}";
                description = $"{name2} <{email}>";
                return true;
            }

            publicCredentials = null;
            description = null;
            return false; // GetData has failed
        }

        /// <summary>
        /// Attempt to parse VSCode extension data.
        /// </summary>
        static bool GetVSCodeSignatureData(JsonElement element, out string type, out string description)
        {
            // type is the "ide" string. The signed text is "ide#version".
            if (element.TryGetProperty("ide", out var typeele) && element.TryGetProperty("version", out var verEL))
            {
                type = typeele.GetString();
                description = $"{typeele}#{verEL}";
                return true;
            }
            else
            {
                type = null;
                description = null;
                return false;
            }
        }

        /// <summary>
        /// Attempts to parse the license JSON value.
        /// Valid license data is marked by "license","expiration" and "signature" fields.
        /// </summary>
        /// <param name="server">Server.</param>
        /// <param name="value">The JSON value being processed.</param>
        /// <param name="credentials">Signed credentials.</param>
        /// <param name="defaultOwner">Default owner of the license that is displayed in the Solution Explorer.</param>
        /// <returns>Whether the value represents a license.</returns>
        public static bool ProcessOption(ILanguageServer server, JsonElement value, out string credentials, string defaultOwner)
        {
            // For arrays, the credentials of the first successful element are kept. Every element
            // is still processed, so later elements still update s_value and s_vscode.
            credentials = null;


            if (value.ValueKind == JsonValueKind.Array)
            {
                var success = false;
                foreach (var jsonValue in value.EnumerateArray())
                {
                    if (ProcessOption(server, jsonValue, out var signature, defaultOwner))
                    {
                        if (credentials == null)
                            credentials = signature;
                        success = true;
                    }
                }

                return success;
            }
            else if (value.ValueKind == JsonValueKind.String)
            {
                // A string value holds JSON text, which is parsed first.
                return ProcessJsonValue(server, value.ToString(), out credentials, defaultOwner);
            }
            else
            {
                if (ProcessJsonValue(server, value, out credentials, defaultOwner))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Attempts to parse the license JSON value.
        /// Valid license data is marked by "license","expiration" and "signature" fields.
        /// </summary>
        /// <param name="value">The JSON value being processed.</param>
        /// <param name="publicCredentials">Unsigned credentials.</param>
        /// <param name="defaultOwner">Default owner of the license that is displayed in the Solution Explorer.</param>
        /// <returns>Whether the value represents a license.</returns>
        public static bool ProcessJsonValue(ILanguageServer server, string value, out string publicCredentials, string defaultOwner)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                try
                {
                    // Parse errors and any exception from the element overload give false.
                    var root = JsonDocument.Parse(value).RootElement;
                    return ProcessJsonValue(server, root, out publicCredentials, defaultOwner);
                }
                catch { } // ignore && fallback return false
            }
            publicCredentials = null;
            return false;
        }

        private static bool ProcessJsonValue(ILanguageServer server, JsonElement root, out string publicCredentials, string defaultOwner)
        {
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("signature", out var eSignature))
            {
                // The license shape is tried first, so an object matching both shapes is treated
                // as a license.
                if (GetLicenseData(root, defaultOwner, out var data, out publicCredentials))
                {
                    // s_value reflects the most recently processed license object.
                    return (s_value = VerifyData(data, eSignature.GetString()));
                }
                else if (GetVSCodeSignatureData(root, out var type, out data))
                {
                    // Editor data returns true even when its signature fails. Only s_vscode
                    // records the verification result.
                    s_vscode = (type == "vscode") && VerifyData(data, eSignature.GetString());
                    publicCredentials = null;
                    return true;
                }
            }

            // A non-object, or an object without "signature", clears s_value.
            s_value = false;
            publicCredentials = null;
            return s_value;
        }

        private static bool VerifyData(string data, string signature)
        {
            // Missing data, a missing signature or a missing key gives false. A signature that is
            // not valid base64 throws FormatException.
            if (data != null && signature != null && TryGetRSA(out var rsa))
            {
                var dataBytes = Encoding.UTF8.GetBytes(data);
                var signatureBytes = Convert.FromBase64String(signature);

                using (rsa)
                    return rsa.VerifyData(dataBytes, SHA256.Create(), signatureBytes);
            }

            return false;
        }

        /// <summary>
        /// Encodes the given string using the RSA public key.
        /// </summary>
        public static string EncryptToBase64(string value)
        {
            try
            {
                // Returns null for empty input or on any failure. ASCII encoding turns non-ASCII
                // characters into '?'. Passing true selects OAEP padding.
                if (!string.IsNullOrEmpty(value) && TryGetRSA(out var rsa))
                {
                    var dataBytes = Encoding.ASCII.GetBytes(value);
                    var encryptedBytes = rsa.Encrypt(dataBytes, true);
                    return Convert.ToBase64String(encryptedBytes);
                }
            }
            catch
            {
                // ignore
            }

            return null;
        }

        static readonly byte[] s_r = Encoding.ASCII.GetBytes("-----BEGIN PUBLIC KEY-----\nPUBLIC-KEY-PLACEHOLDER\n-----END PUBLIC KEY-----");

        /// <summary>
        /// Helper function that tries to fill <paramref name="rsa"/> with public key imported from PEM string/bytes.
        /// </summary>
        static bool TryGetRSA(out RSACryptoServiceProvider rsa)
        {
            // The bytes are ASCII, so widening each byte to a char rebuilds the PEM text exactly.
            string PEM = string.Create(s_r.Length, s_r, (str, bytes) =>     // convert bytes back to PEM ascii string
            {
                for (int i = 0; i < str.Length; i++)
                {
                    str[i] = (char)bytes[i];
                }
            });

            try
            {
                rsa = new RSACryptoServiceProvider();
                // If the import fails, the method returns false and rsa is null.
                rsa.ImportFromPem(PEM);
                return true;
            }
            catch
            {
                // ignore
            }

            rsa = null;
            return false;
        }

        #endregion
    }
}
