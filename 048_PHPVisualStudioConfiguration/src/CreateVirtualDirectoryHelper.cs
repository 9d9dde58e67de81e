/*
 * Maps a URL and a physical folder onto the IIS sites configuration. A site is chosen by matching
 * the URL's scheme, port and host against site bindings. Beneath it, the code looks up the
 * application whose path equals the URL path and that application's root virtual directory. In
 * create mode any missing level is added, with a new site name, id and application pool when
 * needed, and each change sets _isDirty. The public entry points run this walk and then call
 * Update, which commits through the owning ServerManager only when something was marked dirty.
 */
using AppHostAdminLibrary;
using IIS.AdministrationSlim;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace PHP.VisualStudio.Configuration
{
	public sealed class CreateVirtualDirectoryHelper
	{
		/// <summary>
		/// Name and numeric id of the site that a lookup found or created, handed back to callers;
		/// both are fixed at construction.
		/// </summary>
		public sealed class SiteInfo
		{
			private readonly string _name;
			private readonly int _id;

			public SiteInfo(string name, int id)
			{
				this._name = name;
				this._id = id;
			}

			public string Name
			{
				get
				{
					return this._name;
				}
			}

			public int Id
			{
				get
				{
					return this._id;
				}
			}
		}

        /// <summary>
        /// Turns a suggested name into one that contains no reserved characters and matches no
        /// existing site name.
        /// </summary>
        private static class SiteNameGeneratorHelper
        {
            public const string DefaultSiteName = "PhpApplication";

            /// <summary>
            /// Null or empty input gives an empty string and anything else is trimmed, so later
            /// steps never see null.
            /// </summary>
            private static string Normalize(
              string input)
            {
                if (string.IsNullOrEmpty(input))
                    return string.Empty;
                else
                    return input.Trim();
            }

            /// <summary>
            /// Each pass finds the first remaining bad character and replaces every occurrence of
            /// it, repeating until none is left. With a space as the replacement, "a/b?c" becomes
            /// "a b c". The final trim removes spaces produced at either end.
            /// </summary>
            private static string ReplaceCharacters(string name, char[] badCharacters, char replacementChar)
            {
                var value = Normalize(name);
                int i;
                while ((i = value.IndexOfAny(badCharacters)) != -1)
                {
                    var badChar = value[i];
                    value = value.Replace(badChar, replacementChar);
                }

                return value.Trim();
            }

            private static string ReplaceIllegalSiteNameCharacters(
                string name, char replacementChar)
            {
                return ReplaceCharacters(name, CreateVirtualDirectoryHelper.InvalidSiteNameCharacters(), replacementChar);
            }

            /// <summary>
            /// Names are compared with the invariant culture ignoring case, so "App" collides with
            /// "app".
            /// </summary>
            private static bool IsSiteNameUnique(
              IAppHostElementCollection siteCollection,
              string siteName)
            {
                for (int i = 0; i < siteCollection.Count; i++)
                {
                    if (string.Equals(siteCollection[i].Properties["name"].Value.ToString(), siteName, StringComparison.InvariantCultureIgnoreCase))
                        return false;
                }
                return true;
            }

            /// <summary>
            /// An empty or all-illegal suggestion falls back to DefaultSiteName. Collisions are
            /// resolved by appending 1, 2, … directly to the cleaned name. For example, "My/App"
            /// cleans to "My App"; if "My App" and "My App1" already exist, "My App2" is returned.
            /// </summary>
            public static string GenerateUniqueSiteName(
              IAppHostElementCollection siteCollection, string siteNameSuggestion)
            {
                var siteName = ReplaceIllegalSiteNameCharacters(siteNameSuggestion, ' ');

                if(string.IsNullOrEmpty(siteName.Trim()))
                {
                    siteName = DefaultSiteName;
                }

                var uniqueSiteName = siteName;
                int suffix = 1;
                while (!SiteNameGeneratorHelper.IsSiteNameUnique(siteCollection, uniqueSiteName))
                {
                    uniqueSiteName = siteName + suffix.ToString();
                    ++suffix;
                }
                return uniqueSiteName;
            }
        }


		/// <summary>
		/// Server manager whose application host configuration Update marks dirty and commits.
		/// </summary>
		private ServerManager _owner;
        /// <summary>
        /// Sites collection read once in the constructor; lookups, name checks and id generation
        /// all work against it, and new sites are added to it.
        /// </summary>
        private IAppHostElementCollection _sites;
        // path to website which should contain php application
        private Uri _uri;
        private string _physicalPath;
        // name of the site which should be created, if it is not existing
        private string _siteNameSuggestion;
        /// <summary>
        /// Set after each configuration change made here; Update commits only while it is true and
        /// then clears it.
        /// </summary>
        private bool _isDirty;

        /// <summary>
        /// Returns a new array on each call, so a caller may modify it without affecting other
        /// callers.
        /// </summary>
        public static char[] InvalidSiteNameCharacters()
        {
            return new[] { '\\', '/', '?', ';', ':', '@', '&', '=', '+', '$', ',', '|', '"', '<', '>' };
        }

        /// <summary>
        /// True only when the InetMgr Parameters key exists and its IncrementalSiteIDCreation value
        /// is the integer 1. A missing key, a missing value (read as 0) or any exception, including
        /// a failed cast of a non-integer value, gives false. The key is opened read-only and
        /// closed in finally on every path.
        /// </summary>
        private static bool IsIncrementalSiteIDCreationSet()
        {
            RegistryKey registryKey = null;
            try
            {
                registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\InetMgr\\Parameters", false);
                if (registryKey == null)
                    return false;
                if ((int)registryKey.GetValue("IncrementalSiteIDCreation", 0) == 1)
                    return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (registryKey != null)
                {
                    registryKey.Close();
                    registryKey = null;
                }
            }
            return false;
        }

		/// <summary>
		/// Yields sites by index from a count taken when enumeration starts, so it is lazy and
		/// reads _sites afresh each time it is enumerated.
		/// </summary>
		private IEnumerable<IAppHostElement> Sites
		{
			get
			{
				var sitesCount = (int)_sites.Count;
				for (int i = 0; i < sitesCount; i++)
					yield return _sites[i];
			}
		}

        /// <summary>
        /// Scans each binding of each site; bindings whose port text does not parse as an integer
        /// are ignored rather than counted as conflicts.
        /// </summary>
        private bool PortIsUnique(int port)
        {
            foreach (var site in Sites)
            {
                foreach (var binding in site.GetBindingsEnumerator())
                {
                    var info = new BindingInfo(binding);
                    var curPort = 0;
                    if (int.TryParse(info.Port, out curPort) && port == curPort)
                        return false;
                }
            }

            return true;
        }

        private int GetRandomPort()
        {
            // get random number from 1025 - 65534
            return new Random().Next(1025, 65535);
        }

        /// <summary>
        /// Gets an unused port.
        /// </summary>
        /// <returns>An unused port</returns>
        public int GetAvailablePort()
        {
            // Draws random ports until one appears in no configured binding; the check looks only
            // at this configuration, not at ports in use on the machine.
            var port = 0;

            do
            {
                port = GetRandomPort();
            } while (!PortIsUnique(port));

            return port;
        }

        private IAppHostElement GetSite()
        {
            var scheme = _uri.Scheme;
            var port = _uri.Port;
            var host = _uri.Host;

            foreach (var site in Sites)
            {
                foreach (var binding in site.GetBindingsEnumerator())
                {
                    var info = new BindingInfo(binding);
                    var curPort = 0;
                    if (string.Equals(info.Protocol, scheme, StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(info.Port, out curPort) && port == curPort &&
                        string.Equals(info.HostName, host, StringComparison.OrdinalIgnoreCase))
                    {
                        return site;
                    }
                }
            }

            return null;
        }

        private void SetDirty()
        {
            _isDirty = true;
        }

        /// <summary>
        /// Calls SetDirty on the application host configuration and then CommitChanges. _isDirty is
        /// cleared only after the commit returns, so if the commit throws, the flag stays set.
        /// </summary>
        private void Update()
        {
            if (_isDirty)
            {
                var manager = this._owner.GetApplicationHostConfiguration();
                manager.SetDirty();
                _owner.CommitChanges();
                _isDirty = false;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when the sites section is missing, and the Uri
        /// constructor throws on a malformed url. A null siteNameSuggestion later falls back to the
        /// default site name.
        /// </summary>
        public CreateVirtualDirectoryHelper(ServerManager serverManager, string url, string physicalPath, string siteNameSuggestion = null)
        {
            _owner = serverManager;
            var manager = _owner.GetApplicationHostConfiguration();
            var sitesSection = manager.ConfigFile.GetAdminSection("system.applicationHost/sites", string.Empty);
            if (sitesSection == null)
                throw new InvalidOperationException("Can't find sites section");
            _sites = sitesSection.Collection;

            _uri = new Uri(url);
            _physicalPath = physicalPath;
            _siteNameSuggestion = siteNameSuggestion;
        }

        /// <summary>
        /// Checks whether virtual directory for physicalPath exists
        /// </summary>
        /// <param name="site">web site which contains virtual directory for physicalPath</param>
        public bool VirtualDirectoryExits(out SiteInfo site)
        {
            // Check mode adds nothing and sets no dirty flag, so the Update that follows has
            // nothing to commit.
            bool result = EnsureCorrectVirtualDirectory(true, out site);
            Update();
            return result;
        }

        /// <summary>
        /// Creates the web site, application and virtual directory for _physicalPath,
        /// where they do not exist yet
        /// </summary>
        public SiteInfo CreateVirtualDirectory()
        {
            SiteInfo site;
            // The boolean result is not needed here; site is non-null both when the site was found
            // and when it was newly created.
            EnsureCorrectVirtualDirectory(false, out site);
            Update();
            return site;
        }

        /// <summary>
        /// Gets <see cref="IAppHostElement"/> which represents the virtual directory
        /// whose path equals to virtualPath
        /// </summary>
        private static IAppHostElement GetVirtualDirectory(IAppHostElement siteElement, string virtualPath, string physicalPath)
        {
            foreach(var applicationElem in siteElement.GetEnumerator())
            {
                foreach (var directoryElem in applicationElem.GetEnumerator())
                {
                    if (directoryElem.Properties["path"].Value.ToString() == virtualPath)
                        return directoryElem;
                }
            }
            return null;
        }

        /// <summary>
        /// If a virtual directory does not exist for _physicalPath, creates it
        /// </summary>
        /// <returns>true, if there already exists a virtual directory, false otherwise</returns>
        private bool EnsureCorrectVirtualDirectory(bool check, out SiteInfo siteInfo)
        {
            IAppHostElement siteElement = null;
            IAppHostElement appElement = null, dirElement = null;

            var scheme = _uri.Scheme;
            var domain = _uri.Host;
            var port = _uri.Port.ToString();
            var virtualPath = _uri.LocalPath.TrimEnd('/');
            if(virtualPath.Length == 0)
            {
                virtualPath = "/";
            }

            var localPhysicalPath = _physicalPath;

            siteInfo = null;
            siteElement = GetSite();
            if (siteElement == null)
            {
                if (!check)
                {
                    siteInfo = CreateSiteAndApplicationAndVirtualDirectory(
                        SiteNameGeneratorHelper.GenerateUniqueSiteName(_sites, _siteNameSuggestion), scheme, "*:" + port + ":" + domain, virtualPath, localPhysicalPath);
                    SetDirty();                    
                }
                return false;
            }

            var siteId = 0;
            // An id that does not parse leaves siteId at 0.
            int.TryParse(siteElement.Properties["id"].Value.ToString(), out siteId);
            siteInfo = new SiteInfo(siteElement.Properties["name"].Value.ToString(), siteId);

            // find application
            foreach (var app in siteElement.GetEnumerator())
            {
                // Applications are matched on path ignoring case, unlike the exact comparison in
                // GetVirtualDirectory.
                if(string.Equals(app.Properties["path"].Value.ToString(), virtualPath, StringComparison.InvariantCultureIgnoreCase))
                {
                    appElement = app;
                    break;
                }
            }

            // no application 
            if (appElement == null)
            {
                if (!check)
                {
                    CreateApplicationAndVirtualDirectory(virtualPath, localPhysicalPath, siteElement.Collection);
                    SetDirty();
                }
                return false;
            }

            // find virtual directory
            foreach (var dir in appElement.GetEnumerator())
            {
                // Only the application's root directory, with path "/", counts here.
                if (string.Equals(dir.Properties["path"].Value.ToString(), "/", StringComparison.InvariantCultureIgnoreCase))
                {
                    dirElement = dir;
                    break;
                }
            }
            // no virtual directory
            if (dirElement == null)
            {
                if (!check)
                {
                    CreateVirtualDirectory(localPhysicalPath, appElement.Collection);
                    SetDirty();
                }
                return false;
            }

            // virtual directory found
            if (string.Compare(
                Path.GetFullPath(dirElement.Properties["physicalPath"].Value.ToString()).TrimEnd('\\'),
                Path.GetFullPath(localPhysicalPath).TrimEnd('\\'),
                StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                if (check)
                    return false;
                // set physicalPath to the given
                dirElement.Properties["physicalPath"].Value = localPhysicalPath;
                SetDirty();
            }
            return true;
        }

        /// <summary>
        /// Builds a site element with a name and id, one application with its root directory, and
        /// one binding, then returns the name and id it used.
        /// </summary>
        private SiteInfo CreateSiteAndApplicationAndVirtualDirectory(string siteName, string bindingProtocol,
            string bindingInformation, string virtualPath, string physicalPath)
        {
            // create a new site
            var siteElem = _sites.CreateNewElement("site");
            siteElem.Properties["name"].Value = siteName;

            int siteId;
            // The id is generated before AddElement, so the new site is not among the ids checked
            // for collisions.
            siteElem.Properties["id"].Value = siteId = GenerateNewSiteID(siteName);
            _sites.AddElement(siteElem, -1);

            // add a default application
            IAppHostElementCollection defaultSiteCollection = siteElem.Collection;
            CreateApplicationAndVirtualDirectory(virtualPath, physicalPath, defaultSiteCollection);

            // add binding
            IAppHostElementCollection bindingCollection = siteElem.ChildElements["bindings"].Collection;
            IAppHostElement bindingElem = bindingCollection.CreateNewElement("binding");
            bindingElem.Properties["protocol"].Value = bindingProtocol;
            bindingElem.Properties["bindingInformation"].Value = bindingInformation;
            bindingCollection.AddElement(bindingElem, -1);

            return new SiteInfo(siteName, siteId);
        }

        /// <summary>
        /// The directory is added to the new application before the application is added to
        /// siteCollection. The pool comes from GetUnmanagedAppPool, which may itself add a pool and
        /// set the dirty flag.
        /// </summary>
        private void CreateApplicationAndVirtualDirectory(string virtualPath, string physicalPath , IAppHostElementCollection siteCollection)
        {
            IAppHostElement defaultApp = siteCollection.CreateNewElement("application");
            defaultApp.Properties["path"].Value = virtualPath;
            defaultApp.Properties["applicationPool"].Value = GetUnmanagedAppPool();

            IAppHostElementCollection defaultAppCollection = defaultApp.Collection;
            CreateVirtualDirectory(physicalPath, defaultAppCollection);

            siteCollection.AddElement(defaultApp, -1);
        }

        /// <summary>
        /// The directory always has path "/", which makes it the application's root directory.
        /// </summary>
        private static void CreateVirtualDirectory(string physicalPath, IAppHostElementCollection applicationCollection)
        {
            IAppHostElement defaultAppVDir = applicationCollection.CreateNewElement("virtualDirectory");
            defaultAppVDir.Properties["path"].Value = "/";
            defaultAppVDir.Properties["physicalPath"].Value = physicalPath;
            applicationCollection.AddElement(defaultAppVDir, -1);
        }

        /// <summary>
        /// Reads the "Id" property of each site and converts it to a number for comparison.
        /// </summary>
        private bool ExistsSiteId(int siteID)
        {
            int sitesCount = (int)_sites.Count;
            for (int i = 0; i < sitesCount; i++)
            {
                IAppHostElement siteElement = _sites[i];
                if (siteID == Convert.ToInt64(siteElement.Properties["Id"].Value))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the registry setting on each call to choose between the two id schemes.
        /// </summary>
        private int GenerateNewSiteID(string siteName)
        {
            if (CreateVirtualDirectoryHelper.IsIncrementalSiteIDCreationSet())
                return this.GenerateNewSiteIDIncremental();
            else
                return this.GenerateNewSiteIDFromName(siteName);
        }

        /// <summary>
        /// Starts from the absolute hash of the name and counts up by one until no site uses the
        /// id.
        /// </summary>
        private int GenerateNewSiteIDFromName(string siteName)
        {
            var siteID = siteName.GetHashCode();
            siteID = Math.Abs(siteID);
            while (this.ExistsSiteId(siteID))
                ++siteID;
            return siteID;
        }

        /// <summary>
        /// Returns the smallest positive id that no site uses, or count + 1 when ids 1..count are
        /// all taken. Slot 0 stays 0, so after sorting, index i can be compared with i; ids of 0
        /// are skipped. For ids {1, 2, 4} the sorted slots are [0, 1, 2, 4], and slot 3 holds 4, so
        /// 3 is returned.
        /// </summary>
        private int GenerateNewSiteIDIncremental()
        {
            var siteID = (int)_sites.Count + 1;
            long[] siteIds = new long[siteID];
            int filledSlots = 1;
            for (int i = 1; i < siteID; ++i)
            {
                long id = Convert.ToInt64(_sites[i - 1].Properties["Id"].Value);
                if (id != 0L)
                {
                    siteIds[filledSlots++] = id;
                }
            }
            Array.Sort<long>(siteIds, 0, filledSlots);
            for (int i = 1; i < siteID; ++i)
            {
                if (siteIds[i] != i)
                    return i;
            }
            return siteID;
        }

        /// <summary>
        /// Returns the name of the first application pool whose managedRuntimeVersion is empty. If
        /// there is none, it adds UnmanagedClassicAppPool with an empty runtime version, Classic
        /// pipeline and autoStart, and marks the configuration dirty so the next Update commits it.
        /// A missing applicationPools section throws InvalidOperationException.
        /// </summary>
        private string GetUnmanagedAppPool()
        {
            var manager = _owner.GetApplicationHostConfiguration();
            var section = manager.ConfigFile.GetAdminSection("system.applicationHost/applicationPools", string.Empty);
            if (section == null)
                throw new InvalidOperationException("Can't find ApplicationPool section");
            var collection = section.Collection;

            foreach(var pool in section.GetEnumerator())
            {
                if (pool.Properties["managedRuntimeVersion"].Value.ToString() == string.Empty)
                {
                    return pool.Properties["name"].Value.ToString();
                }
            }

            var newPool = section.Collection.CreateNewElement("add");
            newPool.Properties["name"].Value = "UnmanagedClassicAppPool";
            newPool.Properties["managedRuntimeVersion"].Value = string.Empty;
            newPool.Properties["managedPipelineMode"].Value = "Classic";
            newPool.Properties["autoStart"].Value = "true";
            collection.AddElement(newPool, -1);
            this.SetDirty();
            return "UnmanagedClassicAppPool";
        }
	}
}
