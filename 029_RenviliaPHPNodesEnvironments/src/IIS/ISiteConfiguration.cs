using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Nodes.Environments.IIS
{
    /// <summary>
    /// The web server site of a project's environment.
    /// </summary>
    internal interface ISiteConfiguration
    {
        /// <summary>
        /// The project's site.
        /// </summary>
        SiteInfo Site { get; }

        /// <summary>
        /// Whether the last validation found the project's site.
        /// </summary>
        bool IsValidated { get; }

        /// <summary>
        /// The server configuration scoped to the project's site.
        /// </summary>
        IISServerConfiguration GetSiteConfig();

        IEnumerable<IEnvironmentIssue> Validate();

        int GenerateSslPort();

        Uri GetUnsecureUrl();

        Uri GetSecureUrl();
    }
}
