/*
 * Checks for, or sets up, trust of the IIS Express development certificate by copying it from the
 * LocalMachine personal store into the CurrentUser root store. Both public entry points go through
 * EnsureTrustIISExpressCert; with check true nothing is added, and the result says whether a copy
 * is needed. A certificate qualifies only with subject CN=localhost, the server-authentication key
 * usage, a private key, the expected friendly name and no subject alternative name extension.
 */
using Renvilia.VisualStudio.Shell;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

#nullable enable

namespace Renvilia.PHP.Nodes.Environments.IIS
{
    internal static class WebSSLCertificateTrustHelper
    {
        public const string IISExpressCertificateFriendlyName = "IIS Express Development Certificate";
        /// <summary>
        /// Enhanced key usage OID for TLS server authentication.
        /// </summary>
        public const string OidKpServerAuth = "1.3.6.1.5.5.7.3.1";
        /// <summary>
        /// Subject alternative name extension OID; certificates carrying it are rejected by
        /// IsMatched.
        /// </summary>
        public const string OidSubjectAltName = "2.5.29.17";

        public static bool IsIISExpressCertTrusted() => EnsureTrustIISExpressCert(true);

        public static void TrustIISExpressCertificate() => EnsureTrustIISExpressCert(false);

        /// <summary>
        /// The personal store opens with OpenExistingOnly, which throws if that store does not
        /// exist. The root store opens for writing even in check mode. Both are closed in finally,
        /// whatever the outcome.
        /// </summary>
        private static bool EnsureTrustIISExpressCert(bool check)
        {
            var personalStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            var rootCAStore = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            try
            {
                personalStore.Open(OpenFlags.OpenExistingOnly);
                rootCAStore.Open(OpenFlags.ReadWrite);

                return Execute(personalStore, rootCAStore, check);
            }
            finally
            {
                personalStore.Close();
                rootCAStore.Close();
            }
        }

        private static bool Execute(X509Store personalStore, X509Store rootCAStore, bool check)
        {
            // check if IIS Express cert is already installed
            var certificates = LookForIISExpressCert(rootCAStore.Certificates);
            // A matching certificate already in the root store means trust is in place.
            if (certificates.Count > 0)
            {
                return true;
            }

            // find
            certificates = LookForIISExpressCert(personalStore.Certificates);
            // Zero or several personal-store matches also return true, and nothing is added.
            if (certificates.Count != 1)
            {
                return true;
            }

            if (!check)
            {
                // Only when exactly one match exists and check is false is that certificate added
                // to the CurrentUser root store.
                rootCAStore.Add(certificates[0]);
                return true;
            }

            // False only when checking, with one personal match and no root match.
            return false;
        }

        private static List<X509Certificate2> LookForIISExpressCert(X509Certificate2Collection certificates)
        {
            // validOnly is false in both Find calls, so expired or untrusted certificates are
            // still candidates.
            certificates = certificates
                .Find(X509FindType.FindBySubjectDistinguishedName, "CN=localhost", false)
                .Find(X509FindType.FindByApplicationPolicy, OidKpServerAuth, false);

            var matchedCerts = new List<X509Certificate2>();

            foreach (var cert in certificates)
            {
                if (IsMatched(cert))
                {
                    matchedCerts.Add(cert);
                }
            }

            return matchedCerts;
        }

        /// <summary>
        /// Requires a private key and an exact friendly name match; any subject alternative name
        /// extension excludes the certificate.
        /// </summary>
        private static bool IsMatched(X509Certificate2 cert)
        {
            if (cert.HasPrivateKey && cert.FriendlyName == IISExpressCertificateFriendlyName)
            {
                foreach (var ext in cert.Extensions)
                {
                    if (ext.Oid!.Value == OidSubjectAltName)
                    {
                        return false;
                    }
                }
                return true;
            }

            return false;
        }
    }
}
