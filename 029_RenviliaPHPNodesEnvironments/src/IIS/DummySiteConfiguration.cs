/*
 * Provides one shared ISiteConfiguration for use when IISExpress is absent. Members that need a
 * real site throw InvalidOperationException, while validation, port and URL members return fixed
 * defaults so environment-level code can still run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.Web.Administration;
using Renvilia.PHP.Nodes.Project;
using PHP.Debugger.Server;
using Renvilia.PHP.Nodes.Environments.Config;

namespace Renvilia.PHP.Nodes.Environments.IIS
{
    /// <summary>
    /// Used when IISExpress is not installed. Most methods in this class
    /// should be called only in cases when VSEnvironment is used.
    /// </summary>
    internal sealed class DummySiteConfiguration : ISiteConfiguration
    {
        private static readonly DummySiteConfiguration _instance;

        /// <summary>
        /// The static constructor builds the single instance before first access, so Instance never
        /// returns null.
        /// </summary>
        static DummySiteConfiguration()
        {
            _instance = new DummySiteConfiguration();
        }

        private DummySiteConfiguration()
        {
        }

        public static DummySiteConfiguration Instance
        {
            get
            {
                return _instance;
            }
        }

        public SiteInfo Site
        {
            get
            {
                throw new InvalidOperationException("IISExpress has to be installed for this operation to work.");
            }
        }

        public bool IsValidated
        {
            get { throw new InvalidOperationException("IISExpress has to be installed for this operation to work."); }
        }

        public IISServerConfiguration GetSiteConfig()
        {
            throw new InvalidOperationException("IISExpress has to be installed for this operation to work.");
        }

        // Only Environment checks will be run in VS environment
        public IEnumerable<IEnvironmentIssue> Validate()
        {
            // Yields an empty sequence, so no site issues are ever reported.
            yield break;
        }

        public int GenerateSslPort()
        {
            // Always 44300, the same value HttpsBindingHelper.GenerateSSLPort falls back to, since
            // there is no server to scan for free ports.
            return 44300;
        }

        public Uri GetUnsecureUrl()
        {
            // Returns null because there is no site to build a URL from.
            return null;
        }

        public Uri GetSecureUrl()
        {
            return null;
        }
    }
}
