/*
 * Handles commands from the Visual Studio standard 2K command set for projects matching the
 * "PHPWEbApp" capability. MEF supplies the constructor's services, and the class passes two of
 * them on to the single publish command it lists.
 */
namespace Renvilia.VisualStudio.ProjectSystem.Commands
{
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using Renvilia.PHP.Nodes.Providers;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.ProjectSystem;
    using Microsoft.VisualStudio.ProjectSystem.VS;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;

    /// <summary>
    /// The export attributes tie this handler to that command set, limit it to matching projects,
    /// and set its precedence among other handlers for the same group.
    /// </summary>
    [ExportCommandGroup(VSConstants.CMDSETID.StandardCommandSet2K_string)]
    [AppliesTo("PHPWEbApp")]
    [Order(500)]
    internal class VSStd2KCommandSetHandler : BaseAsyncCommandSetHandler
    {
        readonly IUnconfiguredProjectCommonServices uncofiguredProjectCommonServices;
        readonly IProjectManagerService projectServices;

        /// <summary>
        /// MEF calls this constructor, resolving all three parameters from the composition
        /// container.
        /// </summary>
        [ImportingConstructor]
        public VSStd2KCommandSetHandler(SVsServiceProvider serviceProvider, IUnconfiguredProjectCommonServices unconfiguredProjectServices, IProjectManagerService projectServices)
            : base(serviceProvider)
        {
            uncofiguredProjectCommonServices = unconfiguredProjectServices;
            this.projectServices = projectServices;
        }

        /// <summary>
        /// Assigns a new list, replacing any earlier CommandHandlers value; PhpPublishCommand is
        /// its only entry.
        /// </summary>
        protected override void PopulateCommandHanders()
        {
            this.CommandHandlers = new System.Collections.Generic.List<IProjectCommand>
            {
                new PhpPublishCommand(uncofiguredProjectCommonServices, projectServices),
            };
        }
    }
}
