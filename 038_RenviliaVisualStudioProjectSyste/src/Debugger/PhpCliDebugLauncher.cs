/*
 * Debug launcher for PHP command-line runs: it resolves a PHP environment for the project and
 * hands target building to PhpCliDebugQueryTarget. Launch failures are shown in a message instead
 * of being passed on.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;
using PHP.Project;
using PHP.VisualStudio.Debugger;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger
{
    public class PhpCliDebugLauncher : DebugLauncherBase
    {
        private readonly IProjectFolder _project;

        public PhpCliDebugLauncher(IServiceProvider site, IProjectFolder project)
            : base(site)
        {
            _project = project;
        }

        public override async Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions)
        {
            var resolver = Renvilia.VisualStudio.Shell.Services.ComponentModel.GetService<IPhpEnvironmentResolverService>();

            // WithCLI is applied to the project's resolved id before the environment lookup.
            var id = resolver.ResolveId(_project).WithCLI();

            var env = await resolver.ResolveEnvironmentAsync(_project, id);
            // RequiresCliEnv runs before any target is built, so its checks gate target creation.
            DebugLaunchHelpers.RequiresCliEnv(env);

            var phpCliDebugQueryTarget = new PhpCliDebugQueryTarget(_project.Settings, env);

            return await phpCliDebugQueryTarget.QueryDebugTargetsAsync(launchOptions);
        }

        public override async Task LaunchAsync(DebugLaunchOptions launchOptions)
        {
            try
            {
                await base.LaunchAsync(launchOptions);
            }
            catch (Exception ex)
            {
                // Any exception from the base launch aborts PhpDebugger and is shown to the user
                // with its message; the task then completes normally.
                PhpDebugger.Abort();
                global::PHP.Project.Utils.ShowErrorMessage(_serviceProvider, string.Format(Resources.UnableToStartDebugging, ex.Message));
            }
        }
    }
}
