// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools.Project), which no registry
// serves: project configurations and their build, written from the PHP project package's calls and
// overrides.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudioTools.Project
{
    /// <summary>The configurations of a project, made on first request and kept by name and platform.</summary>
    public class ConfigProvider
    {
        private readonly ProjectNode _project;
        private readonly Dictionary<string, ProjectConfig> _configs = new Dictionary<string, ProjectConfig>(StringComparer.OrdinalIgnoreCase);

        public ConfigProvider(ProjectNode project)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
        }

        /// <summary>The configuration names that the project file lists (Debug when it lists none).</summary>
        public IEnumerable<string> ConfigurationNames
        {
            get
            {
                var build = _project.BuildProject;
                if (build != null && build.ConditionedProperties.TryGetValue(ProjectFileConstants.Configuration, out var names) && names.Count > 0)
                {
                    return names;
                }
                return new[] { "Debug" };
            }
        }

        public int GetCfgOfName(string pszCfgName, string pszPlatformName, out IVsCfg ppCfg)
        {
            ppCfg = null;
            if (string.IsNullOrEmpty(pszCfgName)) return VSConstants.E_INVALIDARG;
            if (!ConfigurationNames.Contains(pszCfgName, StringComparer.OrdinalIgnoreCase)) return VSConstants.E_INVALIDARG;
            var key = pszCfgName + "|" + pszPlatformName;
            if (!_configs.TryGetValue(key, out var config))
            {
                config = _project is CommonProjectNode common
                    ? common.MakeConfiguration(pszCfgName)
                    : new ProjectConfig(_project, pszCfgName);
                config.PlatformName = pszPlatformName;
                _configs[key] = config;
            }
            ppCfg = config;
            return VSConstants.S_OK;
        }
    }

    /// <summary>One configuration (Debug, Release ...) of a project: its properties and how it is debugged.</summary>
    public class ProjectConfig : IVsDebuggableProjectCfg
    {
        private readonly Dictionary<string, string> _propertiesCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private BuildableProjectConfig _buildableCfg;

        public ProjectConfig(ProjectNode project, string configuration)
        {
            ProjectMgr = project ?? throw new ArgumentNullException(nameof(project));
            ConfigName = configuration;
        }

        public ProjectNode ProjectMgr { get; }

        public string ConfigName { get; }

        public string PlatformName { get; set; }

        /// <summary>
        /// A property of this configuration: the project is evaluated with the configuration set;
        /// the value is cached unless <paramref name="resetCache"/> is given.
        /// </summary>
        public virtual string GetConfigurationProperty(string propertyName, bool resetCache)
        {
            if (!resetCache && _propertiesCache.TryGetValue(propertyName, out var cached)) return cached;
            var build = ProjectMgr.BuildProject;
            string value = null;
            if (build != null)
            {
                var props = new Dictionary<string, string>(build.GlobalProperties) { [ProjectFileConstants.Configuration] = ConfigName };
                if (!string.IsNullOrEmpty(PlatformName)) props[ProjectFileConstants.Platform] = PlatformName;
                var instance = new Microsoft.Build.Execution.ProjectInstance(build.Xml, props, build.ToolsVersion, build.ProjectCollection);
                value = instance.GetProperty(propertyName)?.EvaluatedValue;
            }
            _propertiesCache[propertyName] = value;
            return value;
        }

        public virtual void SetConfigurationProperty(string propertyName, string propertyValue)
        {
            var build = ProjectMgr.BuildProject ?? throw new InvalidOperationException("The project is not loaded.");
            var condition = $" '$({ProjectFileConstants.Configuration})' == '{ConfigName}' ";
            var group = build.Xml.PropertyGroups.FirstOrDefault(g => string.Equals(g.Condition, condition, StringComparison.OrdinalIgnoreCase))
                ?? build.Xml.AddPropertyGroup();
            if (string.IsNullOrEmpty(group.Condition)) group.Condition = condition;
            group.SetProperty(propertyName, propertyValue ?? string.Empty);
            build.ReevaluateIfNecessary();
            _propertiesCache[propertyName] = propertyValue;
            ProjectMgr.SetProjectFileDirty(true);
        }

        #region IVsCfg

        public int get_DisplayName(out string pbstrDisplayName)
        {
            pbstrDisplayName = string.IsNullOrEmpty(PlatformName) ? ConfigName : ConfigName + "|" + PlatformName;
            return VSConstants.S_OK;
        }

        public int get_IsDebugOnly(out int pfIsDebugOnly)
        {
            pfIsDebugOnly = string.Equals(ConfigName, "Debug", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            return VSConstants.S_OK;
        }

        public int get_IsReleaseOnly(out int pfIsReleaseOnly)
        {
            pfIsReleaseOnly = string.Equals(ConfigName, "Release", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            return VSConstants.S_OK;
        }

        #endregion

        #region IVsProjectCfg

        /// <summary>
        /// The stub reports E_NOTIMPL with no enumerator, so a caller that asks this configuration
        /// for its outputs gets none, although IVsProjectCfg defines this call to enumerate the
        /// configuration's outputs.
        /// </summary>
        public int EnumOutputs(out IVsEnumOutputs ppIVsEnumOutputs)
        {
            ppIVsEnumOutputs = null;
            return VSConstants.E_NOTIMPL;
        }

        public int OpenOutput(string szOutputCanonicalName, out IVsOutput ppIVsOutput)
        {
            ppIVsOutput = null;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// The stub gives null and E_NOTIMPL even though ConfigProvider exists here, whereas
        /// IVsProjectCfg defines this call to return the provider that owns the configuration.
        /// </summary>
        public int get_ProjectCfgProvider(out IVsProjectCfgProvider ppIVsProjectCfgProvider)
        {
            ppIVsProjectCfgProvider = null;
            return VSConstants.E_NOTIMPL;
        }

        public virtual int get_BuildableProjectCfg(out IVsBuildableProjectCfg ppIVsBuildableProjectCfg)
        {
            ppIVsBuildableProjectCfg = _buildableCfg ?? (_buildableCfg = new BuildableProjectConfig(this));
            return VSConstants.S_OK;
        }

        public int get_CanonicalName(out string pbstrCanonicalName) => get_DisplayName(out pbstrCanonicalName);

        public int get_Platform(out Guid pguidPlatform)
        {
            pguidPlatform = Guid.Empty;
            return VSConstants.E_NOTIMPL;
        }

        public int get_IsPackaged(out int pfIsPackaged)
        {
            pfIsPackaged = 0;
            return VSConstants.S_OK;
        }

        public int get_IsSpecifyingOutputSupported(out int pfIsSpecifyingOutputSupported)
        {
            pfIsSpecifyingOutputSupported = 0;
            return VSConstants.S_OK;
        }

        public int get_TargetCodePage(out uint puiTargetCodePage)
        {
            puiTargetCodePage = (uint)System.Text.Encoding.Default.CodePage;
            return VSConstants.S_OK;
        }

        public int get_UpdateSequenceNumber(Microsoft.VisualStudio.OLE.Interop.ULARGE_INTEGER[] puliUSN) => VSConstants.E_NOTIMPL;

        public int get_RootURL(out string pbstrRootURL)
        {
            pbstrRootURL = null;
            return VSConstants.E_NOTIMPL;
        }

        #endregion

        #region IVsDebuggableProjectCfg

        /// <summary>
        /// The stub starts nothing and returns E_NOTIMPL for every launch flag;
        /// IVsDebuggableProjectCfg defines this call to start the project, with or without the
        /// debugger.
        /// </summary>
        public virtual int DebugLaunch(uint grfLaunch) => VSConstants.E_NOTIMPL;

        /// <summary>
        /// The stub always sets pfCanLaunch to 0 and ignores grfLaunch, so the shell treats this
        /// configuration as one it cannot start or debug.
        /// </summary>
        public virtual int QueryDebugLaunch(uint grfLaunch, out int pfCanLaunch)
        {
            pfCanLaunch = 0;
            return VSConstants.S_OK;
        }

        #endregion
    }

    /// <summary>A configuration of a file-based project.</summary>
    public class CommonProjectConfig : ProjectConfig
    {
        public CommonProjectConfig(CommonProjectNode project, string configuration)
            : base(project, configuration)
        {
        }
    }

    /// <summary>Builds a configuration with MSBuild and reports to the shell's build callbacks.</summary>
    public class BuildableProjectConfig : IVsBuildableProjectCfg
    {
        private readonly ProjectConfig _config;
        private readonly Dictionary<uint, IVsBuildStatusCallback> _callbacks = new Dictionary<uint, IVsBuildStatusCallback>();
        private uint _nextCookie = 1;
        private bool _building;

        public BuildableProjectConfig(ProjectConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public int get_ProjectCfg(out IVsProjectCfg ppIVsProjectCfg)
        {
            ppIVsProjectCfg = _config;
            return VSConstants.S_OK;
        }

        public int AdviseBuildStatusCallback(IVsBuildStatusCallback pIVsBuildStatusCallback, out uint pdwCookie)
        {
            pdwCookie = _nextCookie++;
            _callbacks[pdwCookie] = pIVsBuildStatusCallback;
            return VSConstants.S_OK;
        }

        public int UnadviseBuildStatusCallback(uint dwCookie)
        {
            _callbacks.Remove(dwCookie);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The stub ignores dwOptions and runs the whole target before returning, so BuildBegin and
        /// BuildEnd both reach the callbacks inside this call; IVsBuildableProjectCfg lets a build
        /// go on after StartBuild returns and report its end later through the callbacks.
        /// </summary>
        public int StartBuild(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions) => Build("Build", pIVsOutputWindowPane);

        public int StartClean(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions) => Build("Clean", pIVsOutputWindowPane);

        public int StartUpToDateCheck(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions) => VSConstants.E_NOTIMPL;

        public int QueryStatus(out int pfBuildDone)
        {
            pfBuildDone = _building ? 0 : 1;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The stub ignores fSync and does nothing, whereas IVsBuildableProjectCfg defines Stop to
        /// halt a build that is running; the Wait call below likewise returns at once without
        /// waiting.
        /// </summary>
        public int Stop(int fSync) => VSConstants.S_OK;

        public int Wait(uint dwMilliseconds, int fTickWhenMessageQNotEmpty) => VSConstants.S_OK;

        public int QueryStartBuild(uint dwOptions, int[] pfSupported, int[] pfReady) => QueryStart(pfSupported, pfReady);

        public int QueryStartClean(uint dwOptions, int[] pfSupported, int[] pfReady) => QueryStart(pfSupported, pfReady);

        public int QueryStartUpToDateCheck(uint dwOptions, int[] pfSupported, int[] pfReady)
        {
            if (pfSupported != null && pfSupported.Length > 0) pfSupported[0] = 0;
            if (pfReady != null && pfReady.Length > 0) pfReady[0] = 0;
            return VSConstants.S_OK;
        }

        private int QueryStart(int[] pfSupported, int[] pfReady)
        {
            if (pfSupported != null && pfSupported.Length > 0) pfSupported[0] = 1;
            if (pfReady != null && pfReady.Length > 0) pfReady[0] = _building ? 0 : 1;
            return VSConstants.S_OK;
        }

        /// <summary>Runs the target synchronously, telling the callbacks when it begins and ends.</summary>
        private int Build(string target, IVsOutputWindowPane output)
        {
            var build = _config.ProjectMgr.BuildProject;
            if (build == null) return VSConstants.E_UNEXPECTED;
            _building = true;
            int fContinue = 1;
            foreach (var cb in _callbacks.Values.ToArray()) cb.BuildBegin(ref fContinue);
            var ok = false;
            try
            {
                if (fContinue != 0)
                {
                    var instance = build.CreateProjectInstance();
                    instance.SetProperty(ProjectFileConstants.Configuration, _config.ConfigName);
                    ok = instance.Build(target, null);
                    output?.OutputStringThreadSafe($"{build.FullPath}: {target} {(ok ? "succeeded" : "failed")}.{Environment.NewLine}");
                }
            }
            finally
            {
                _building = false;
                foreach (var cb in _callbacks.Values.ToArray()) cb.BuildEnd(ok ? 1 : 0);
            }
            return VSConstants.S_OK;
        }
    }
}
