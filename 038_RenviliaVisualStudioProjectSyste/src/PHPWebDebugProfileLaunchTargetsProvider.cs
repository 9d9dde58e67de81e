/*
 * Tells the project system's debugger which launch profiles a PHP, non-managed project can start,
 * and hands each launch step to an imported web debug launcher. SupportsProfile decides by the
 * profile's command name through the nested SupportedCommands class. That class matches names
 * case-insensitively against a fixed set and also maps a name to a KnownHost, with "php" treated
 * as the CLI host.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using static Renvilia.PHP.Nodes.Project.ProjectProperties;
using Renvilia.VisualStudio.ProjectSystem.Debugger;
using Renvilia.VisualStudio.ProjectSystem.Wrappers;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;

namespace Renvilia.VisualStudio.ProjectSystem
{
    /// <summary>
    /// Exported through MEF and offered only to projects whose capabilities satisfy the PHP &amp;
    /// !Managed expression.
    /// </summary>
    [Export(typeof(IDebugProfileLaunchTargetsProvider))]
    [AppliesTo("PHP & !Managed")]
    internal class PHPWebDebugProfileLaunchTargetsProvider : IDebugProfileLaunchTargetsProvider
    {
        /// <summary>
        /// Supplied by MEF; the before-launch, after-launch and query methods all forward to it
        /// with the same options and profile.
        /// </summary>
        [Import]
        IWebDebugLauncher WebProjectLauncher { get; set; }

        public Task OnAfterLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile)
        {
            return WebProjectLauncher.OnAfterLaunchAsync(launchOptions, profile);
        }

        public Task OnBeforeLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile)
        {
            return WebProjectLauncher.OnBeforeLaunchAsync(launchOptions, profile);
        }

        public Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile)
        {
            // These profiles (PHPDev, IISExpress, Custom, CLI) launch with their own settings.
            return WebProjectLauncher.QueryDebugTargetsAsync(launchOptions, profile, useProjectEnvironment: false);
        }

        /// <summary>
        /// A null profile or a null command name gives false rather than throwing.
        /// </summary>
        public bool SupportsProfile(ILaunchProfile profile)
        {
            return (profile != null) && SupportedCommands.Supports(profile.CommandName);
        }

        public class SupportedCommands
        {
            public static bool Supports(string commandname) => commandname != null && s_allCommands.Contains(commandname);

            /// <summary>
            /// Returns false for unknown names. For example "PHP" passes the case-insensitive check
            /// and becomes KnownHost.CLI, while "IISExpress" goes through KnownHost's explicit
            /// string conversion.
            /// </summary>
            public static bool TryCommandNameToHostName(string commandname, out KnownHost host)
            {
                if (Supports(commandname))
                {
                    host = commandname.Equals("php", StringComparison.InvariantCultureIgnoreCase)
                        ? KnownHost.CLI
                        : (KnownHost)commandname;

                    return true;
                }
                else
                {
                    // Out parameters must be assigned, so on failure host is converted from a null
                    // string.
                    host = (KnownHost)(string)null;
                    return false;
                }
            }

            /// <summary>
            /// Shared by Supports and TryCommandNameToHostName; "php" is an extra alias accepted
            /// alongside the host names.
            /// </summary>
            static readonly HashSet<string> s_allCommands = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
            {
                KnownHost.PHPDev, KnownHost.IISExpress, KnownHost.Custom, KnownHost.CLI, "php"
            };
        }
    }
}
