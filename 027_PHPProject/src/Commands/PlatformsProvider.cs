/*
 * Builds, once and on demand, the list of PHP runtimes offered in the new-project dialog, and
 * picks the one matching the environment resolved for the project. Initialize queries every
 * IPhpEnvironmentProvider extension against a project folder built just for this call, keeps
 * console environments that are not remote and have a nonzero major version, merges entries
 * sharing runtime name and major.minor, and sorts the result. The preselected platform is computed
 * in the same pass, so CurrentPlatform stays null until GetAvailablePlatforms has been called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using static Renvilia.PHP.Nodes.Project.ProjectProperties;
using Renvilia.PHP.Nodes.Providers;
using static Renvilia.VisualStudio.Shell.Services;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Helpers;


namespace PHP.Project.Commands
{
    internal class PlatformsProvider : IPlatformProvider
    {
        private readonly string _projectName;

        private readonly string _projectDir;

        /// <summary>
        /// Set only when the resolved environment matches a listed platform; otherwise it remains
        /// null.
        /// </summary>
        IPlatformInfo _selectedPlatform;

        List<PlatformInfo> _platforms;

        public PlatformsProvider(string projectName, string projectDir)
        {
            _projectName = projectName;
            _projectDir = projectDir;
        }

        public string ProjectName => _projectName;

        public string ProjectDir => _projectDir;

        public IEnumerable<IPlatformInfo> GetAvailablePlatforms()
        {
            // The list is built on the first call, and later calls return the same cached
            // instance.
            if (_platforms == null)
            {
                Initialize();
            }

            return _platforms;
        }

        void Initialize()
        {
            var storage = new DummyProjectSettingsStorage();

            var folder = new DummyProjectFolder(null, null)
            {
                Settings = storage,
                ProjectName = this.ProjectName,
                ProjectDir = this.ProjectDir
            };

            EnvironmentType envType = EnvironmentType.Console;
            List<PlatformInfo> platforms = new List<PlatformInfo>();

            foreach (var env in ComponentModel.GetExtensions<IPhpEnvironmentProvider>()
                .SelectMany(p => p.GetEnvironments(folder)))
            {
                // Environments with no version or with major version 0 are dropped; the merge, the
                // sort and the matching below all read RuntimeVersion.
                if (env.Id.RuntimeVersion == null || env.Id.RuntimeVersion.Major == 0)
                    continue;

                // Only console environments are offered.
                if (env.Id.Type != envType)
                    continue;

                // don't use remote env as LocalPath and RelativePath are required
                if (env.Id.HostName == KnownEnvironmentEnum.RemoteExternal.ToString() ||
                    env.Id.HostName == KnownEnvironmentEnum.RemoteMapped.ToString())
                {
                    continue;
                }

                // Do not add multiple platforms with the same runtime version
                var version = platforms.FirstOrDefault(r =>
                    r.Environment.Id.RuntimeName == env.Id.RuntimeName &&
                    r.Environment.Id.RuntimeVersion.Major == env.Id.RuntimeVersion.Major &&
                    r.Environment.Id.RuntimeVersion.Minor == env.Id.RuntimeVersion.Minor);

                // Merge rules: when both entries are installed, the higher version wins; an
                // installed existing entry is never replaced by an uninstalled one; an uninstalled
                // existing entry is replaced by any installed candidate or by a higher version.
                // Example: an existing uninstalled 8.1.5 is replaced by an installed 8.1.2.
                if (version != null)
                {
                    // Prefer installed
                    if (version.Environment.IsInstalled && env.IsInstalled)
                    {
                        if (env.Id.RuntimeVersion > version.Environment.Id.RuntimeVersion)
                            version.Environment = env;
                    }
                    else if (!version.Environment.IsInstalled && (env.IsInstalled || env.Id.RuntimeVersion > version.Environment.Id.RuntimeVersion))
                    {
                        version.Environment = env;
                    }
                }
                else
                    platforms.Add(new PlatformInfo(env));
            }

            // order by version
            platforms.Sort((a, b) => a.Environment.Id.RuntimeVersion.CompareTo(b.Environment.Id.RuntimeVersion));

            // The list above is sorted in ascending version order. The environment id resolved for
            // the folder is matched by runtime name and major.minor only, so the preselected entry
            // may differ in patch version; the merge leaves at most one entry per key.
            var settingsEnv = ComponentModel.GetService<IPhpEnvironmentResolverService>().ResolveId(folder);
            // A resolved id without a version selects nothing.
            if (settingsEnv.RuntimeVersion != null)
            {
                for (int i = 0; i < platforms.Count; i++)
                {
                    var candidate = platforms[i].Environment.Id;

                    if (candidate.RuntimeName == settingsEnv.RuntimeName &&
                        candidate.RuntimeVersion.Major == settingsEnv.RuntimeVersion.Major &&
                        candidate.RuntimeVersion.Minor == settingsEnv.RuntimeVersion.Minor)
                    {
                        this._selectedPlatform = platforms[i];
                        break;
                    }
                }
            }

            _platforms = platforms;
        }

        /// <summary>
        /// Remains null until GetAvailablePlatforms has run Initialize.
        /// </summary>
        public IPlatformInfo CurrentPlatform => _selectedPlatform;
    }
}
