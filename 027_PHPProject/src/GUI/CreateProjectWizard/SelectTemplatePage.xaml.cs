/*
 * Shows the frameworks that can create a new project as a list, keeps Model.Framework in step with
 * the selection and calls the supplied next action on a double click. Links on the page open in
 * Visual Studio's previewer instead of navigating in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Renvilia.PHP.Nodes.Frameworks;
using PHP.VisualStudio.Language.Nodes.Frameworks;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;

namespace PHP.Project.GUI.CreateProjectWizard
{
    /// <summary>
    /// Interaction logic for SelectTemplatePage.xaml
    /// </summary>
    internal partial class SelectTemplatePage : Page
    {
        public NewProjectModel Model => (NewProjectModel)this.DataContext;

        /// <summary>
        /// Bounded action to invoke on Next operation.
        /// </summary>
        private Action NextAction { get; }

        public SelectTemplatePage(NewProjectModel model, Action next)
        {
            this.DataContext = model ?? throw new ArgumentNullException(nameof(model));
            this.NextAction = next;

            //
            this.InitializeComponent();
            // GetTemplates is lazy, so the providers' frameworks are enumerated only when the list
            // reads its ItemsSource.
            this.TemplatesList.ItemsSource = this.GetTemplates(Services.ComponentModel.GetExtensions<IPhpFrameworkProvider>());

            // select first available template
            this.TemplatesList.SelectedIndex = 0;
            this.TemplatesList.Focus();
        }

        private IEnumerable<IPhpFramework> GetTemplates(IEnumerable<IPhpFrameworkProvider> providers)
        {
            // Null entries and frameworks whose CanCreateNewProject is false are filtered out.
            return providers
                .SelectMany(p => p.GetFrameworks())
                .Where(p => p != null && p.CanCreateNewProject);
        }

        private void TemplatesList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // In NewProjectWizard this moves the page sequence to the next page; a null action
            // makes the double click do nothing.
            NextAction?.Invoke();
        }

        private void TemplatesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An empty selection, or a selected item that is not a framework, sets Model.Framework
            // to null.
            this.Model.Framework = TemplatesList.SelectedItem as IPhpFramework;
        }

        #region Toolbar

        void VisitLink(string url)
        {
            // When the shell service is unavailable, the link is silently ignored.
            if (Services.GetService<IVsUIShellOpenDocument>() is IVsUIShellOpenDocument uiopendoc)
            {
                uiopendoc.OpenStandardPreviewer(
                    0u, url, VSPREVIEWRESOLUTION.PR_Default, 0);
            }
        }

        void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Marking the event handled stops WPF from navigating the page itself.
            e.Handled = true;

            //
            VisitLink(e.Uri.ToString());
        }
        #endregion
    }
}
