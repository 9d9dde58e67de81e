/*
 * Checks or builds an IIS site, application and root virtual directory for a URL and physical
 * folder through a ServerManager, and also offers site-name, port and path lookups against the
 * same server. The public check and create methods all go through EnsureCorrectVirtualDirectory.
 * It runs one walk in either check mode, which returns the first missing or mismatched piece as a
 * Details value, or create mode, which adds or re-points whatever is missing. Each edit calls
 * SetDirty, and Update commits through the ServerManager once after the walk, so one call commits
 * at most once.
 */
using System;
using System.IO;
using System.Management;
using Microsoft.VisualStudioTools;
using Microsoft.Web.Administration;
using Renvilia.VisualStudio.Shell;

namespace Renvilia.PHP.Nodes.Environments.IIS
{
    /// <summary>
    /// Helper routines for creating virtual directories in IIS.
    /// </summary>
    public sealed class CreateVirtualDirectoryHelper
    {
        /// <summary>
        /// Server configuration that every lookup reads and every change goes into; nothing is
        /// saved until Update calls CommitChanges on it.
        /// </summary>
        private readonly ServerManager _owner;
        /// <summary>
        /// Parsed target URL: its scheme, host and port select the site binding, and its local path
        /// selects the application.
        /// </summary>
        private readonly Uri _uri;
        private readonly string _physicalPath;
        private readonly string _siteNameSuggestion;

        /// <summary>
        /// Set by any step that changes the configuration and cleared by Update after committing,
        /// so a walk that changes nothing never commits.
        /// </summary>
        private bool _isDirty;

        private ServerManager ServerManager => _owner;

        /// <summary>
        /// Outcome of a check-mode walk: OK, or the first problem found, checked in the order site,
        /// application, virtual directory, physical path.
        /// </summary>
        public enum Details
        {
            OK,
            SiteMissing,
            ApplicationMissing,
            VirtualDirectoryMissing,
            MappedToDifferentPath
        }

        /// <summary>
        /// Result passed back from the walk; SiteInfo and AppPoolIdentity fill in as each level is
        /// found, so a failure result still carries whatever was resolved before it.
        /// </summary>
        struct VirtualDirectoryResult
        {
            public bool Success;
            public SiteInfo SiteInfo;
            public Details Details;
            public string AppPoolIdentity;

            /// <summary>
            /// Because this is a struct, the method returns a changed copy and leaves the receiver
            /// as it was, so callers must use the returned value.
            /// </summary>
            public VirtualDirectoryResult With(bool success, Details details)
            {
                var result = this;
                result.Success = success;
                result.Details = details;
                return result;
            }
        }

        /// <summary>
        /// The Uri constructor throws if url is null or not an absolute URI, so a bad URL fails
        /// here rather than during the walk.
        /// </summary>
        public CreateVirtualDirectoryHelper(ServerManager serverManager, string url, string physicalPath, string siteNameSuggestion = null)
        {
            _owner = serverManager;
            _uri = new Uri(url);
            _physicalPath = physicalPath;
            _siteNameSuggestion = siteNameSuggestion;
        }

        #region Public methods

        /// <summary>
        /// Check mode only: reports whether the site, application, root virtual directory and
        /// physical path all match, without changing the server; on failure site holds whatever was
        /// resolved before the failing step.
        /// </summary>
        public bool VirtualDirectoryExits(out SiteInfo site)
        {
            var createResult = EnsureCorrectVirtualDirectory(check: true);
            site = createResult.SiteInfo;
            return createResult.Success;
        }

        /// <summary>
        /// Same check, but it also returns which piece failed and the application pool account;
        /// that account is already set once the application is found, even if a later step fails.
        /// </summary>
        public bool VirtualDirectoryExits(out SiteInfo site, out Details details, out string appPoolIdentity)
        {
            var createResult = EnsureCorrectVirtualDirectory(check: true);
            site = createResult.SiteInfo;
            details = createResult.Details;
            appPoolIdentity = createResult.AppPoolIdentity;
            return createResult.Success;
        }

        /// <summary>
        /// Ensures a site exists with the specified url, creates the necessary application and virtual directory
        /// pointing to the supplied physical path.
        /// </summary>
        /// <returns>SiteInfo containing details of the created virtual directory</returns>
        public SiteInfo CreateVirtualDirectory()
        {
            // In create mode each missing or mismatched piece is added or fixed instead of ending
            // the walk, so the returned SiteInfo describes the final state.
            var createResult = EnsureCorrectVirtualDirectory(check: false);
            return createResult.SiteInfo;
        }

        #endregion

        #region Private Methods

        private VirtualDirectoryResult EnsureCorrectVirtualDirectory(bool check)
        {
            // The walk and Update run in one delegate passed to the UI thread's Invoke, so the
            // changes are committed right after the walk that made them and before the result is
            // returned.
            return ShellUtils.GetUIThread().Invoke(() =>
            {
                var result = EnsureCorrectVirtualDirectoryImpl(check);
                Update();
                return result;
            });
        }

        private VirtualDirectoryResult EnsureCorrectVirtualDirectoryImpl(bool check)
        {
            Site site = null;
            Microsoft.Web.Administration.Application application = null;
            VirtualDirectory virtualDirectory = null;

            string scheme = _uri.Scheme;
            string hostname = _uri.Host;
            var port = _uri.Port.ToString();

            var path = _uri.LocalPath.TrimEnd('/');

            if (path.Length == 0)
                path = "/";

            var physicalPath = _physicalPath;

            var result = new VirtualDirectoryResult
            {
                Details = Details.OK
            };

            //look for the specified site
            try { site = GetSite(); }
            catch (Exception) { }

            // Any exception from the site lookup is swallowed above, so a lookup failure is
            // treated the same as no matching site.
            if (site == null)
            {
                if (check)
                    return result.With(success: false, details: Details.SiteMissing);

                site = ServerManager.Sites.Add(GenerateUniqueSiteName(_siteNameSuggestion), scheme, "*:" + port + ":" + hostname, physicalPath);
                SetDirty();
            }

            result.SiteInfo = new SiteInfo(site.Name, site.Id);

            //look for the application
            foreach (Microsoft.Web.Administration.Application app in site.Applications)
            {
                // Application paths are compared ignoring case, so /App and /app count as the same
                // application.
                if (string.Equals(app.Path, path, StringComparison.InvariantCultureIgnoreCase))
                {
                    application = app;
                    break;
                }
            }

            if (application == null)
            {
                if (!check)
                {
                    application = site.Applications.Add(path, physicalPath);
                    // A new application goes to a pool with no managed runtime, and an existing
                    // such pool is reused; choosing the pool may itself mark the configuration
                    // dirty.
                    application.ApplicationPoolName = GetUnmanagedAppPool();
                    SetDirty();
                }
                else
                {
                    return result.With(success: false, details: Details.ApplicationMissing);
                }
            }

            result.SiteInfo.ApplicationPath = application.Path;
            // Worked out before the virtual directory checks so that later failure results still
            // report the pool account.
            result.AppPoolIdentity = GetApplicationPoolIdentity(application);

            //look for the virtual directory
            foreach (VirtualDirectory dir in application.VirtualDirectories)
            {
                // Only the application's root virtual directory, path /, is considered; other
                // virtual directories under the application are ignored.
                if (string.Equals(dir.Path, "/", StringComparison.InvariantCultureIgnoreCase))
                {
                    virtualDirectory = dir;
                    break;
                }
            }

            if (virtualDirectory == null)
            {
                if (!check)
                {
                    virtualDirectory = application.VirtualDirectories.Add("/", physicalPath);
                    SetDirty();
                }
                else
                {
                    return result.With(success: false, details: Details.VirtualDirectoryMissing);
                }
            }

            result.SiteInfo.VirtualPath = virtualDirectory.Path;
            result.SiteInfo.PhysicalPath = virtualDirectory.PhysicalPath;

            //check vdirs are the same, exit otherwise
            if (!CommonUtils.IsSameDirectory(virtualDirectory.PhysicalPath, physicalPath))
                if (!check)
                {
                    // Create mode re-points the existing root virtual directory instead of
                    // replacing it, and records the new path in the result.
                    virtualDirectory.PhysicalPath = physicalPath;
                    result.SiteInfo.PhysicalPath = physicalPath;
                    SetDirty();
                }
                else
                {
                    return result.With(success: false, details: Details.MappedToDifferentPath);
                }

            return result.With(success: true, details: Details.OK);
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Turns a free-form suggestion into a site name by replacing the characters in
        /// InvalidSiteNameCharacters and trimming; null or empty input becomes empty.
        /// </summary>
        private static class SiteNameGeneratorHelper
        {
            public const string DefaultSiteName = "PhpApplication";

            private static string Normalize(string input)
            {
                if (string.IsNullOrEmpty(input))
                    return string.Empty;

                return input.Trim();
            }

            private static string ReplaceCharacters(string name, char[] badCharacters, char replacementChar)
            {
                string resultName = Normalize(name);
                int index;

                // Each pass replaces every occurrence of the first bad character found, so the
                // loop runs once per distinct bad character, and the replacement must not itself
                // be a bad character. For example, a/b?c/ becomes a b c followed by a space, which
                // is then trimmed to a b c.
                while ((index = resultName.IndexOfAny(badCharacters)) != -1)
                {
                    resultName = resultName.Replace(resultName[index], replacementChar);
                }

                return resultName.Trim();
            }

            public static string ReplaceIllegalSiteNameCharacters(string name, char replacementChar)
            {
                return ReplaceCharacters(name, InvalidSiteNameCharacters, replacementChar);
            }
        }

        /// <summary>
        /// Characters replaced in generated site names; a new array is returned on each access.
        /// </summary>
        private static char[] InvalidSiteNameCharacters => new[] { '\\', '/', '?', ';', ':', '@', '&', '=', '+', '$', ',', '|', '"', '<', '>' };

        /// <summary>
        /// Returns the first pool whose managed runtime version is empty, meaning no managed
        /// runtime. If there is none, it adds a Classic-pipeline pool that starts automatically and
        /// marks the configuration dirty, so the later Update saves it; it throws if the pool
        /// collection is null.
        /// </summary>
        private string GetUnmanagedAppPool()
        {
            var pools = _owner.ApplicationPools;

            if (pools == null)
            {
                throw new InvalidOperationException("Can't find ApplicationPool section");
            }

            foreach (ApplicationPool p in pools)
            {
                if (p.ManagedRuntimeVersion == string.Empty)
                    return p.Name;
            }

            var newAppPool = pools.CreateElement();
            newAppPool.Name = "UnmanagedClassicAppPool";
            newAppPool.ManagedRuntimeVersion = String.Empty;
            newAppPool.ManagedPipelineMode = ManagedPipelineMode.Classic;
            newAppPool.AutoStart = true;
            pools.Add(newAppPool);
            SetDirty();

            return newAppPool.Name;
        }

        /// <summary>
        /// Maps the application's pool to the account its worker process runs as: the pool name for
        /// ApplicationPoolIdentity, the configured user for SpecificUser, and fixed NT AUTHORITY
        /// names for the built-in service accounts. It returns null when no pool name is set.
        /// </summary>
        private string GetApplicationPoolIdentity(Microsoft.Web.Administration.Application application)
        {
            if (application == null)
                throw new ArgumentNullException("application");

            if (String.IsNullOrEmpty(application.ApplicationPoolName))
                return null;

            var appPool = _owner.ApplicationPools[application.ApplicationPoolName];

            // A pool name that points at a pool missing from the configuration raises an error
            // instead of returning null.
            if (appPool == null)
                throw new InvalidOperationException("Application pool '" + application.ApplicationPoolName + "' does not exist");

            switch (appPool.ProcessModel.IdentityType)
            {
                case ProcessModelIdentityType.ApplicationPoolIdentity:
                    return appPool.Name;

                case ProcessModelIdentityType.SpecificUser:
                    return appPool.ProcessModel.UserName;

                case ProcessModelIdentityType.LocalService:
                    return @"NT AUTHORITY\LOCAL SERVICE";

                case ProcessModelIdentityType.LocalSystem:
                    return @"NT AUTHORITY\SYSTEM";

                case ProcessModelIdentityType.NetworkService:
                    return @"NT AUTHORITY\NETWORK SERVICE";

                default:
                    throw new InvalidOperationException(String.Format("Unknown ProcessModelIdentityType '{0}'", appPool.ProcessModel.IdentityType));
            }
        }

        /// <summary>
        /// With no argument, the helper's own URL is used.
        /// </summary>
        private Site GetSite(Uri uri = null)
        {
            return GetExistingSiteImpl(uri);
        }

        /// <summary>
        /// Returns the first site, in configuration order, with a binding whose protocol and
        /// normalized host equal the URI's scheme and host ignoring case, and whose endpoint port
        /// equals the URI's port; returns null when no binding matches.
        /// </summary>
        private Site GetExistingSiteImpl(Uri uri)
        {
            if (uri == null)
                uri = _uri;

            // extract the required values for comparisons
            string scheme = uri.Scheme;
            var port = uri.Port;
            string hostname = uri.Host;

            //iterate the sites to find one that can handle our uri
            var sites = ServerManager.Sites;
            for (int i = 0; i < sites.Count; i++)
            {
                var site = sites[i];

                // iterate the bindings to analyse if our uri exists
                foreach (Binding binding in site.Bindings)
                {
                    //normalize empty binding to '*' for comparison 
                    string bindingHost = Utils.NormalizeBindingHost(binding.Host);

                    // determine if we have a match
                    if (String.Equals(binding.Protocol, scheme, StringComparison.OrdinalIgnoreCase) &&
                        (binding.EndPoint.Port == port)
                        && String.Equals(bindingHost, hostname, StringComparison.OrdinalIgnoreCase)
                    )
                        return site;
                }
            }

            return null;
        }

        private void SetDirty()
        {
            _isDirty = true;
        }

        /// <summary>
        /// Commits only when something changed; resetting the flag stops a later check-only call
        /// from committing again.
        /// </summary>
        private void Update()
        {
            if (_isDirty)
            {
                _owner.CommitChanges();
                _isDirty = false;
            }
        }

        #endregion

        #region Other helpers

        /// <summary>
        /// Sanitizes the suggestion and falls back to PhpApplication when nothing is left. It then
        /// appends 0, 1, 2 and so on until no site has the name, ignoring case; for example, My/App
        /// becomes My App, and if that name is taken, My App0.
        /// </summary>
        public string GenerateUniqueSiteName(string siteNameSuggestion)
        {
            string result = SiteNameGeneratorHelper.ReplaceIllegalSiteNameCharacters(siteNameSuggestion, ' ').Trim();
            if (result.Length == 0)
            {
                result = SiteNameGeneratorHelper.DefaultSiteName;
            }

            var uniqueName = result;
            var counter = 0;

            while (!IsSiteNameUnique(uniqueName))
            {
                uniqueName = String.Format("{0}{1}", result, counter++);
            }

            return uniqueName;
        }

        private bool IsSiteNameUnique(string siteName)
        {
            var sites = ServerManager.Sites;
            for (int i = 0; i < sites.Count; i++)
            {
                if (string.Equals(sites[i].Name, siteName, StringComparison.InvariantCultureIgnoreCase))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Only IP/port/host bindings are considered; the break leaves only the inner loop, but
        /// once a match sets the flag to false it stays false.
        /// </summary>
        private bool PortIsUnique(int port)
        {
            bool isUnique = true;

            foreach (var site in ServerManager.Sites)
            {
                foreach (var binding in site.Bindings)
                {
                    if (binding.IsIPPortHostBinding)
                    {
                        if (port == BindingUtility.GetPortFromBinding(binding.BindingInformation))
                        {
                            isUnique = false;
                            break;
                        }
                    }
                }
            }

            return isUnique;
        }

        private int GetRandomPort()
        {
            // just return a random port in the dynamic range (see http://support.microsoft.com/kb/832017 for details)
            Random rnd = new Random();
            // Random.Next excludes its upper bound, so ports fall between 1025 and 65534.
            return rnd.Next(1025, 65535);
        }

        /// <summary>
        /// Keeps drawing random ports until one is not used by any site binding.
        /// </summary>
        public int GetAvailablePort()
        {
            int newPort;
            do
                newPort = GetRandomPort();
            while (!PortIsUnique(newPort));

            return newPort;
        }

        /// <summary>
        /// Finds the site whose root application's root virtual directory points at the given path,
        /// comparing both after expanding environment variables and ignoring case. Because the
        /// strings must match exactly, a difference in a trailing separator counts as a mismatch;
        /// returns null when nothing matches.
        /// </summary>
        public string GetSiteNameFromPath(string path)
        {
            foreach (var site in ServerManager.Sites)
            {
                if (site.Applications.Count > 0)
                {
                    var sitePath = Environment.ExpandEnvironmentVariables(site.Applications["/"].VirtualDirectories["/"].PhysicalPath);
                    var expandedPath = Environment.ExpandEnvironmentVariables(path);

                    if (string.Equals(sitePath, expandedPath, StringComparison.OrdinalIgnoreCase))
                        return site.Name;
                }
            }

            return null;
        }
        #endregion
    }
}
