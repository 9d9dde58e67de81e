/*
 * Exposes .php files to the workspace debug launch system, accepting every launch action and
 * leaving launch settings as they are.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Workspace;
using Microsoft.VisualStudio.Workspace.Debug;
using PHP.VisualStudio.Debugger;

namespace PHP.Project.Debugger
{
    /// <summary>
    /// Type name and schema come from PhpLaunchDebugTargetProvider, so the configuration and the
    /// debug target agree on the "php" launch type.
    /// </summary>
    [ExportLaunchConfigurationProvider(ProviderType, new[] { ".php" }, PhpLaunchDebugTargetProvider.LaunchTypeName, PhpLaunchDebugTargetProvider.JsonSchema)]
    internal class PhpLaunchConfigurationProvider : ILaunchConfigurationProvider
    {
        public const string ProviderType = "A1A44422-CA38-4DE0-B389-8101DAD82751";

        public bool IsDebugLaunchActionSupported(DebugLaunchActionContext debugLaunchActionContext)
        {
            return true;
        }

        public void CustomizeLaunchConfiguration(DebugLaunchActionContext debugLaunchActionContext, IPropertySettings launchSettings)
        {
        }
    }
}
