/*
 * Works out which PHP environment a project targets, then finds a matching installed runtime or
 * executable. ResolveId reads the project settings into a PhpEnvironmentId. When a host or version
 * is missing, it first tries the ordered default-environment exports and then built-in defaults.
 * StoreId writes such an id back into the settings. ResolveEnvironmentAsync gathers the hosts
 * matching the id from the imported environment providers and ranks their environments. The
 * one-argument overload and ResolveExecutable both start from ResolveId. The two provider
 * collections are filled by MEF import, so composition must finish before any resolution method
 * runs.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Shell;
using static Renvilia.VisualStudio.Shell.Services;
using Microsoft.VisualStudio.Utilities;
using PHP.Project.Immutable;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// Exported through MEF under the service interface. Its members are implemented explicitly, so
    /// they can only be reached through an IPhpEnvironmentResolverService reference, which is why
    /// the overloads below cast this to that interface.
    /// </summary>
    [Export(typeof(IPhpEnvironmentResolverService))]
    public sealed class PhpEnvironmentResolverService : IPhpEnvironmentResolverService
    {
        /// <summary>
        /// Composition of <see cref="IPhpExecutableProvider"/>.
        /// </summary>
        [ImportMany]
        internal IEnumerable<IPhpExecutableProvider> ExecutableProviders { get; set; } = null!;

        /// <summary>
        /// Composition of <see cref="IPhpEnvironmentProvider"/>.
        /// </summary>
        [ImportMany]
        internal IEnumerable<IPhpEnvironmentProvider> EnvironmentProviders { get; set; } = null!;

        /// <summary>
        /// Default version used when the project carries the C# type GUID or any CompilationMode
        /// property. It survives only if neither the settings nor a default provider supplies a
        /// version.
        /// </summary>
        public static readonly Version/*!*/DefaultPhalangerVersion = new Version(4, 0);

        /// <summary>
        /// Default version for ordinary PHP projects, with the same fallback role as the field
        /// above.
        /// </summary>
        public static readonly Version/*!*/DefaultPHPVersion = new Version(8, 4);

        #region IPhpEnvironmentResolverService Members

        /// <summary>
        /// Explicit settings override the computed defaults. If the host or the version is missing
        /// and a default provider offers a matching id, that id is returned as is, and the stored
        /// runtime name and path are ignored. Throws ArgumentException when the project has no
        /// settings.
        /// </summary>
        PhpEnvironmentId IPhpEnvironmentResolverService.ResolveId(IProjectFolder project)
        {
            var settings = project.Settings ?? throw new ArgumentException(nameof(project.Settings));

            var type = this.ResolveEnvironmentType(settings);
            // True whenever the CompilationMode property exists at all, even with an empty value,
            // or the type GUIDs contain the C# GUID.
            var isPhalangerOrCSharp =
                (settings.GetProperty(ProjectProperties.ProjectTypeGuids) ?? string.Empty).IndexOf("7FB7D0AD-ABC6-4BF8-BB4D-B2C68B00F984", StringComparison.OrdinalIgnoreCase) >= 0 || // C#
                (settings.GetProperty(new PropertyKey<string>("CompilationMode")) != null); // Phalanger (CompilationMode is not project property, historically found in Phalanger projects)

            // Example: a console OutputType without the C# GUID gives Type CLI, host CLI, runtime
            // "PHP" and version 8.4. A library project with the C# GUID gives Type dotNET, host
            // dotNET and the other runtime name with version 4.0.
            PhpEnvironmentId defaultId = new PhpEnvironmentId
            {
                Type = type,
                HostName = (type == EnvironmentType.CLI) ? ProjectProperties.KnownHost.CLI :
                                (isPhalangerOrCSharp ? ProjectProperties.KnownHost.dotNET : ProjectProperties.KnownHost.PHPDev), // IIS
                RuntimeName = isPhalangerOrCSharp ? "Phalanger" : "PHP",
                RuntimeVersion = isPhalangerOrCSharp ? DefaultPhalangerVersion : DefaultPHPVersion,
            };

            string? runtimeName = settings.GetProperty(ProjectProperties.RuntimeName);
            var runtimeVersion = settings.GetProperty(ProjectProperties.RuntimeVersion);
            // The stored environment name is converted to KnownHost; IsEmpty then means no host
            // was saved.
            ProjectProperties.KnownHost hostName = (ProjectProperties.KnownHost)settings.GetProperty(ProjectProperties.EnvironmentName);
            string? runtimePath = settings.GetProperty(ProjectProperties.RuntimePath);

            if (hostName.IsEmpty)
            {
                // backward: LaunchProfile
                string? server = settings.GetProperty(new PropertyKey<string>("Server"));
                if (server != null)
                {
                    // The comparison is ordinal and ignores case. A Server value other than these
                    // three leaves the host empty, so the default-provider search below still
                    // runs.
                    if (StringUtils.EqualsOrdinalIgnoreCase(server, "PHPDev")) hostName = ProjectProperties.KnownHost.PHPDev;
                    if (StringUtils.EqualsOrdinalIgnoreCase(server, "IISExpress")) hostName = ProjectProperties.KnownHost.IISExpress;
                    else if (StringUtils.EqualsOrdinalIgnoreCase(server, "Custom")) hostName = ProjectProperties.KnownHost.Custom;
                }
            }

            // Exports are sorted by their IOrderable metadata, and each GetDefaultId call is
            // wrapped in GuardedOperations.Call with a null fallback. An id must have the same
            // Type, and must also equal any host or exact version already known. The first
            // survivor wins. Example: host IISExpress, no version, type IIS returns the first
            // IIS/IISExpress id, whatever its version. With no survivor, control falls through to
            // the defaults.
            if (hostName.IsEmpty || runtimeVersion == null)
            {
                // prefer the latest binary available
                foreach (var env in Orderer.Order(ComponentModel.DefaultExportProvider.GetExports<IDefaultPhpEnvironmentProvider, IOrderable>())
                    .Select(x => x.Value)
                    .Select(p => GuardedOperations.Call(p, () => p.GetDefaultId(project), default(PhpEnvironmentId?)))
                    .Where(x => x.HasValue)
                    .Select(x => x!.Value)
                    .Where(x => x.Type == type && (hostName.IsEmpty || hostName.Equals(x.HostName)) && (runtimeVersion == null || x.RuntimeVersion == runtimeVersion)))
                {
                    return env;
                }
            }

            // Only values found in settings overwrite the defaults; a host that converts to a null
            // string keeps the computed default host.
            if ((string)hostName != null) defaultId.HostName = (string)hostName;
            if (runtimeName != null) defaultId.RuntimeName = runtimeName;
            if (runtimeVersion != null) defaultId.RuntimeVersion = runtimeVersion;
            if (runtimePath != null) defaultId.Path = runtimePath;

            return defaultId;
        }

        /// <summary>
        /// An empty runtime name, or "PHP" in any case, is removed instead of stored, so ResolveId
        /// recomputes its default name. The host is always written.
        /// </summary>
        void IPhpEnvironmentResolverService.StoreId(IProjectSettingsStorage settings, PhpEnvironmentId id)
        {
            ExceptionUtils.ThrowIfNull(settings);

            // runtime name
            if (string.IsNullOrEmpty(id.RuntimeName) || string.Equals(id.RuntimeName, "PHP", StringComparison.OrdinalIgnoreCase))
            {
                settings.RemoveProperty(ProjectProperties.RuntimeName);
            }
            else
            {
                settings.SetProperty(ProjectProperties.RuntimeName, id.RuntimeName, false);
            }

            settings.SetProperty(ProjectProperties.EnvironmentName, id.HostName, false);

            // runtime version
            if (id.RuntimeVersion != null && id.RuntimeVersion != new Version())
            {
                // Truncated to major.minor, so 8.3.12 is stored as 8.3. A null or 0.0 version
                // leaves any stored version untouched rather than removing it.
                settings.SetProperty(ProjectProperties.RuntimeVersion, new Version(id.RuntimeVersion.Major, id.RuntimeVersion.Minor), false);
            }

            // runtime path
            if (string.IsNullOrEmpty(id.Path))
            {
                // An empty path is removed, so ResolveId keeps the default path and
                // ResolveExecutable falls back to the providers.
                settings.RemoveProperty(ProjectProperties.RuntimePath);
            }
            else
            {
                settings.SetProperty(ProjectProperties.RuntimePath, id.Path, true);
            }
        }

        /// <summary>
        /// Throws when the project, host name or runtime name is null, and returns null for an id
        /// that is not PHP.
        /// </summary>
        async Task<IPhpEnvironment?> IPhpEnvironmentResolverService.ResolveEnvironmentAsync(IProjectFolder project, PhpEnvironmentId id)
        {
            ExceptionUtils.ThrowIfNull(project);
            ExceptionUtils.ThrowIfNull(id.HostName);
            ExceptionUtils.ThrowIfNull(id.RuntimeName);

            if (!id.IsPhp)
            {
                return null;
            }

            if (EnvironmentProviders == null)
            {
                throw new InvalidOperationException("EnvironmentProviders could not be imported.");
            }

            List<PhpHostEnvironments>? hosts = new List<PhpHostEnvironments>();
            //other known hosts
            var host = String.IsNullOrEmpty(id.HostName) ? ProjectProperties.KnownHost.PHPDev : (ProjectProperties.KnownHost)id.HostName;

            foreach (var e in EnvironmentProviders)
            {
                foreach (var h in e.GetHosts(project))
                {
                    if (host.Equals(h.HostId)) hosts.Add(h);
                }
            }

            // Five candidates are tracked across every environment of every matching host. The
            // result prefers them in the order declared, and environments without a RuntimeVersion
            // are skipped entirely.
            IPhpEnvironment? exactWellKnown = null; // .Equals(Host, RuntimeVersion, !Path) && WellKnown
            IPhpEnvironment? exactAvail = null; // .Equals(Host, RuntimeVersion, !Path); followes given "Path", otherwise some exact
            IPhpEnvironment? exact = null; // .Equals(Host, RuntimeVersion, !Path)
            IPhpEnvironment? maxAvail = null; // .Equals(Host, Any, !Path); whatever the installed, including .Development
            IPhpEnvironment? latest = null; // max PhpEnvironment where (!.Development)

            foreach (var h in hosts)
            {
                var envs = await h.GetEnvironmentsAsync();
                foreach (var x in envs)
                {
                    var well = x as IWellKnownPhpEnvironment;
                    // An environment that does not implement IWellKnownPhpEnvironment counts as
                    // non-development here.
                    var wellKnownNotADevelopment = well?.IsDevelopment != true;

                    var x_id = x.Id;

                    // here we prefer wellknown environments, NOTE: this may behave opposite than the Package.TryStartSpecificRuntime method
                    if (x_id.RuntimeVersion != null)
                    {
                        if (wellKnownNotADevelopment)
                        {
                            // latest is the highest version among non-development environments,
                            // installed or not; with strict <, the first seen of equal versions
                            // stays.
                            if (latest is null || latest.Id.RuntimeVersion < x_id.RuntimeVersion)
                            {
                                latest = x;
                            }
                        }

                        // maxAvail is the highest installed version, development builds included.
                        if (x.IsInstalled() && x_id.RuntimeVersion != null)
                        {
                            if (maxAvail is null || maxAvail.Id.RuntimeVersion < x_id.RuntimeVersion)
                            {
                                maxAvail = x;
                            }
                        }

                        // Versions match on major and minor only, and a null requested version
                        // matches everything. Example: a request for 8.3 accepts both 8.3.0 and
                        // 8.3.14, and exact keeps 8.3.14.
                        if (id.RuntimeVersion == null || (id.RuntimeVersion.Major == x_id.RuntimeVersion.Major && id.RuntimeVersion.Minor == x_id.RuntimeVersion.Minor))
                        {
                            if (exact is null || exact.Id.RuntimeVersion < x_id.RuntimeVersion)
                            {
                                exact = x;
                            }
                            bool isWellKnown = x_id.RuntimeVersion != null && well?.IsWellKnown == true;

                            // Only installed or well-known environments compete for exactWellKnown
                            // and exactAvail.
                            if (x.IsInstalled() || isWellKnown)
                            {
                                // A case-insensitive path match returns at once, bypassing all
                                // ranking.
                                if (id.Path != null && string.Equals(id.Path, x_id.Path, StringComparison.CurrentCultureIgnoreCase)) // path already prioritized through ExecutableProviders, NOTE: x_id.Path could have been null in the past => '/target=PHP530/path=C:\Program Files (x86)\PHP\php.exe': selects '5.4' instead of '5.3'!
                                {
                                    return x; // exact match
                                }

                                if (isWellKnown)
                                {
                                    // The <= lets a later environment with an equal version
                                    // replace the earlier one, unlike the strict < used for the
                                    // other candidates.
                                    if (exactWellKnown is null || exactWellKnown.Id.RuntimeVersion <= x_id.RuntimeVersion)
                                    {
                                        exactWellKnown = x;
                                    }
                                }

                                // A full version match, build included, replaces exactAvail;
                                // otherwise the first candidate seen stays. Example: a request for
                                // 8.3.5 seeing 8.3.2 and then 8.3.5 ends with 8.3.5.
                                if (id.RuntimeVersion != null && id.RuntimeVersion == x_id.RuntimeVersion)
                                {
                                    exactAvail = x;
                                }

                                if (exactAvail is null)
                                {
                                    exactAvail = x;
                                }
                            }
                        }
                    }
                }
            }

            // Example: nothing installed with a matching major.minor yields exact, even if it is
            // not installed. No matching version at all yields the highest installed version, and
            // failing that, the newest non-development one.
            return exactWellKnown ?? exactAvail ?? exact ?? maxAvail ?? latest;
        }

        /// <summary>
        /// Resolves the id from the project settings and then ranks environments for it.
        /// </summary>
        Task<IPhpEnvironment?> IPhpEnvironmentResolverService.ResolveEnvironmentAsync(IProjectFolder project)
        {
            var id = ((IPhpEnvironmentResolverService)this).ResolveId(project);
            return ((IPhpEnvironmentResolverService)this).ResolveEnvironmentAsync(project, id);
        }

        /// <summary>
        /// Returns null for an id that is not PHP. A stored path not ending in php.exe is
        /// redirected to php.exe in the same directory, so C:\php\php-cgi.exe becomes
        /// C:\php\php.exe. If that file exists, it is returned with the id's version without asking
        /// any provider.
        /// </summary>
        PhpExecutable? IPhpEnvironmentResolverService.ResolveExecutable(IProjectFolder folder)
        {
            var id = ((IPhpEnvironmentResolverService)this).ResolveId(folder);
            if (id.IsPhp)
            {
                string full_path = id.Path;
                if (!string.IsNullOrEmpty(full_path) && !full_path.EndsWith("php.exe", StringComparison.InvariantCultureIgnoreCase))
                {
                    full_path = Path.Combine(Path.GetDirectoryName(full_path), "php.exe");
                }
                if (File.Exists(full_path))
                {
                    return new PhpExecutable(full_path, id.RuntimeVersion, true, Renvilia.PHP.Nodes.Environments.Config.PhpVersion.Is64Bit(full_path), isDevelopment: false);
                }

                PhpExecutable? bestExec = null;
                PhpExecutable? first = null;

                if (ExecutableProviders == null)
                {
                    throw new InvalidOperationException("ExecutableProviders could not be imported.");
                }

                foreach (var provider in ExecutableProviders)
                {
                    foreach (var exec in provider.GetExecutables())
                    {
                        // bestExec is the highest existing executable whose major.minor equals the
                        // requested version; with no requested version, bestExec stays null.
                        if (exec.Exists && id.RuntimeVersion != null && id.RuntimeVersion.Major == exec.Version.Major && id.RuntimeVersion.Minor == exec.Version.Minor)
                        {
                            if (bestExec == null || bestExec.Version < exec.Version)
                            {
                                bestExec = exec;
                            }
                        }

                        // The fallback prefers an existing executable over a missing one; at equal
                        // existence, a higher non-development version replaces it. Example: a
                        // missing 8.4, then an existing 8.1, then an existing development 8.2
                        // leaves 8.1.
                        if (first == null || ((first.Exists == false && exec.Exists) || (first.Exists == exec.Exists && first.Version < exec.Version && !exec.IsDevelopment)))
                        {
                            first = exec;
                        }
                    }
                }

                return bestExec ?? first;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// OutputType defaults to "Library" when absent. Either of the two listed type GUIDs forces
        /// IIS before OutputType is looked at. Any unrecognized OutputType also yields IIS.
        /// </summary>
        private EnvironmentType ResolveEnvironmentType(IProjectSettingsStorage/*!*/settings)
        {
            ExceptionUtils.ThrowIfNull(settings);

            string outType = settings.GetProperty(new PropertyKey<string>("OutputType")) ?? "Library";
            string typeGuids = settings.GetProperty(ProjectProperties.ProjectTypeGuids) ?? string.Empty;
            bool isCSharp = typeGuids.IndexOf("7FB7D0AD-ABC6-4BF8-BB4D-B2C68B00F984", StringComparison.OrdinalIgnoreCase) >= 0;

            if (typeGuids.IndexOf("73520F3B-57D4-4D7D-8280-D81F0A3C992B", StringComparison.OrdinalIgnoreCase) >= 0 ||
                typeGuids.IndexOf("349c5851-65df-11da-9384-00065b846f21", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return EnvironmentType.IIS;
            }
            else if (StringUtils.EqualsOrdinalIgnoreCase(outType, "console") || StringUtils.EqualsOrdinalIgnoreCase(outType, "exe"))
            {
                return EnvironmentType.CLI;
            }
            else if (StringUtils.EqualsOrdinalIgnoreCase(outType, "winexe"))
            {
                return EnvironmentType.GUI;
            }
            else if (StringUtils.EqualsOrdinalIgnoreCase(outType, "library"))
            {
                // Library projects carrying the C# GUID are dotNET. Otherwise a StartupFile with
                // no WebRoot selects CLI, and anything else falls back to IIS.
                if (isCSharp) return EnvironmentType.dotNET;

                // NOTE: PHP uses WebRoot everywhere
                var webroot = settings.GetProperty(ProjectProperties.WebRoot); // "WebPagesMapPath": this property is only Website specific and pointless as it specifies the format of "WebProjectProperties.StartPageUrl" => "index.php"

                // NOTE: StartupFile was used to represent command line arguments, path to the script only
                if (string.IsNullOrEmpty(webroot) && !string.IsNullOrEmpty(settings.GetProperty(ProjectProperties.StartupFile))) // web projects shouldn't affect cli scripts either
                {
                    // projects with a startup file other than php.exe, which is used as default in non-web projects
                    // are expected to be used in cli, so we support php.exe startup script as 'console' application
                    return EnvironmentType.CLI;
                }
                else
                {
                    return EnvironmentType.IIS; // we default web projects now to IIS for HTML preview yet we don't support IIS on Linux
                }
            }

            return EnvironmentType.IIS;
        }
        #endregion
    }
}
