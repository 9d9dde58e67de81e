/*
 * Wizard that builds a project from source files already on disk. It offers a single source page
 * bound to the shared model. During creation it first posts a status line, then builds the project
 * node through PrepareProjectNodeAsync, and only then hands over to the base class creation.
 * Telemetry for this flow uses the event name overridden here.
 */
using Renvilia.PHP.Nodes.Environments;
using PHP.Project.GUI.Resources;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace PHP.Project.GUI.CreateProjectWizard
{
    /// <summary>
    /// Wizard performing to generate a project from source files.
    /// </summary>
    internal class FromExistingCodeWizard : NewProjectWizardAbstract
    {
        protected override string TelemetryEventName => "FromExistingCode";

        public FromExistingCodeWizard(NewProjectModel model, string title = null)
            : base(model, title ?? WizardDialogResources.WindowTitle)
        {
        }

        public override IEnumerable<Page> CreatePages()
        {
            yield return new SourcePage(Model);
        }

        /// <summary>
        /// Sealed, so subclasses adjust this flow by overriding PrepareProjectNodeAsync; the
        /// environment id it returns is awaited but not used here.
        /// </summary>
        protected sealed override async Task<string> CreateProjectAsync(CancellationToken cancellationToken)
        {
            UpdateStatusText("Preparing project properties ...");
            await PrepareProjectNodeAsync(cancellationToken);
            return await base.CreateProjectAsync(cancellationToken);
        }

        /// <summary>
        /// Prepares Web Site project with Sources from file system files.
        /// </summary>
        protected virtual async Task<PhpEnvironmentId> PrepareProjectNodeAsync(CancellationToken cancellationToken)
        {
            // CreateProjectNode reports the environment id through its out parameter, and that id
            // becomes the task's result.
            CreateProjectNode(out var environmentId);
            return environmentId;
        }
    }
}
