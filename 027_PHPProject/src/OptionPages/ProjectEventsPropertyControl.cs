/*
 * Hosts the WPF ProjectEventsControl inside a Windows Forms property page and forwards page events
 * to it. Each ProjectChanged passes the current Project to UpdateProject, and Apply calls the
 * control's Apply before the base page's.
 */
using Renvilia.PHP.ProjectEvents;
using Renvilia.VisualStudio.Shell;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudioTools.Project;

namespace PHP.Project.OptionPages
{
    partial class ProjectEventsPropertyControl : PHP.Project.OptionPages.BasePropertyControl
    {
        public ProjectEventsPropertyControl(CommonPropertyPage page)
            : base(page)
        {
            this.ProjectChanged += (s, e) => this.UpdateContent();

            this.InitializeComponent();
        }

        protected override void UpdateContent()
        {
            // The type check skips the update when the host holds no ProjectEventsControl.
            if (this.wpfhost.Child is ProjectEventsControl control)
            {
                control.UpdateProject(this.Project);
            }
        }

        public override void Apply()
        {
            if (this.wpfhost.Child is ProjectEventsControl control)
            {
                control.Apply();
            }

            base.Apply();
        }
    }
}
