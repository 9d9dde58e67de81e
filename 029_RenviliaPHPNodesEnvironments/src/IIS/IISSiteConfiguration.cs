/*
 * Checks and repairs the project's site in a web server configuration, and reads ports and URLs
 * from that configuration. Validate works in stages. If the site is missing or mapped elsewhere,
 * it returns one issue whose fix creates the site, and skips the rest. Otherwise it checks the
 * https binding when SSL is on, then collects php.ini issues from the site-scoped configuration.
 * IsValidated changes only when Validate runs, and the fixes run later, when a caller invokes
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvilia.PHP.Config.IISExpress;
using Renvilia.PHP.Nodes.Environments.Config;

namespace Renvilia.PHP.Nodes.Environments.IIS
{
    /// <summary>
    /// The site that serves a project's web root at the project URL, in a web server's
    /// configuration; validation reports a missing or moved site (fixed by creating or remapping
    /// it), a missing https binding and the php.ini issues of the site's PHP.
    /// </summary>
    internal sealed class IISSiteConfiguration : ISiteConfiguration
    {
        /// <summary>
        /// Supplies the remote URL, web root, project name and SSL settings that every check is
        /// built from.
        /// </summary>
        readonly BaseIISEnvironment _env;
        readonly IISServerConfiguration _config;

        public IISSiteConfiguration(BaseIISEnvironment env, IISServerConfiguration config)
        {
            _env = env ?? throw new ArgumentNullException(nameof(env));
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public bool IsValidated { get; private set; }

        /// <summary>
        /// A new helper is built on each call, from the environment's values at that moment.
        /// </summary>
        CreateVirtualDirectoryHelper GetVirtualDirectoryHelper()
            => _config.GetVirtualDirectoryHelper(_env.RemoteUrl, _env.WebRoot, _env.Project.ProjectName);

        /// <summary>
        /// Throws when the configuration has no site for the project.
        /// </summary>
        public SiteInfo Site
        {
            get
            {
                if (!GetVirtualDirectoryHelper().VirtualDirectoryExits(out var site))
                    throw new InvalidOperationException(Resources.VirtualDirectoryIsMissing);
                return site;
            }
        }

        /// <summary>
        /// The configuration of the project's site, or of the server until the site exists.
        /// </summary>
        public IISServerConfiguration GetSiteConfig()
        {
            // Falls back to the server configuration both when the site is missing and when no
            // site-level configuration is returned.
            if (GetVirtualDirectoryHelper().VirtualDirectoryExits(out var site))
                return _config.GetSiteConfig(site.Name, site.ApplicationPath, site.VirtualPath) ?? _config;
            return _config;
        }

        public IEnumerable<IEnvironmentIssue> Validate()
        {
            var issues = new List<IEnvironmentIssue>();
            var helper = GetVirtualDirectoryHelper();

            // IsValidated tracks only whether the site was found, so binding or php.ini issues
            // leave it true.
            IsValidated = helper.VirtualDirectoryExits(out var site, out var details, out _);
            if (!IsValidated)
            {
                // MappedToDifferentPath names the existing site, which the null-conditional allows
                // to be null. Any other failure gives the generic missing-site text.
                var text = details == CreateVirtualDirectoryHelper.Details.MappedToDifferentPath
                    ? string.Format(Resources.SiteMappedToDifferentPath, site?.Name)
                    : Resources.VirtualDirectoryIsMissing;
                // The fix ignores the host. It refreshes _config after creating the directory so
                // later lookups on the same configuration object can see the new site.
                issues.Add(new SiteIssue(text, _env.RemoteUrl, host => Task.Run(() =>
                {
                    helper.CreateVirtualDirectory();
                    _config.Refresh();
                })));
                // Returns early because the binding and php.ini checks need a site-level
                // configuration.
                return issues;
            }

            if (_env.SslEnabled)
            {
                // The binding is checked and added on the site-scoped configuration, and Update
                // must follow AddHttpsBinding for the change to be saved.
                var https = GetSiteConfig().GetHttpsBindingHelper();
                if (!https.HttpsBindingExists(_env.SslPort))
                {
                    issues.Add(new SiteIssue(Resources.AskConfigureIisExpressBinding, _env.SslPort.ToString(), host => Task.Run(() =>
                    {
                        https.AddHttpsBinding(_env.SslPort);
                        https.Update();
                    })));
                }
            }

            var siteConfig = GetSiteConfig();
            IList<PHPConfigIssue> configIssues;
            try
            {
                configIssues = siteConfig.GetConfigIssues();
            }
            catch (PhpConfigurationException ex)
            {
                // An unreadable php.ini becomes one issue with no fix. The binding issue found
                // earlier is kept.
                issues.Add(new SiteIssue(ex.Message, ex.InnerException?.Message, null));
                return issues;
            }

            // An issue gets a fix only when it has a recommended value, and the fix applies just
            // that issue's index. Xdebug issues are flagged so that only debugging shows them.
            issues.AddRange(configIssues.Select(issue => new SiteIssue(
                issue.IssueDescription,
                issue.Recommendation,
                issue.RecommendedValue != null
                    ? host => Task.Run(() => siteConfig.ApplyRecommendedSettings(new[] { issue.IssueIndex }, host))
                    : (Func<IElevatedHost, Task>)null,
                PHPConfigIssue.Indexes.IsXdebug(issue.IssueIndex) ? IssueFlags.DebuggerOnly : IssueFlags.None)));

            return issues;
        }

        public int GenerateSslPort() => _config.GenerateNewSSLPort();

        public Uri GetUnsecureUrl() => _config.TryGetUnsecureUrlForPath(_env.WebRoot);

        public Uri GetSecureUrl() => _config.TryGetSecureUrlForPath(_env.WebRoot);

        /// <summary>
        /// Only reorders the base arguments, with flags defaulting to None.
        /// </summary>
        sealed class SiteIssue : BaseSimpleEnvironmentIssue
        {
            public SiteIssue(string text, string description, Func<IElevatedHost, Task> fixAsync, IssueFlags flags = IssueFlags.None)
                : base(text, description, flags, fixAsync)
            {
            }
        }
    }
}
