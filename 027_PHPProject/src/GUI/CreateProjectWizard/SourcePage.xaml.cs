/*
 * Wizard page where the user enters the project name and location. The model becomes the data
 * context, and the title and help text fall back to resource strings. Error markers for the name
 * and directory are shown or hidden from the model's validity checks, once at construction and
 * again on each model property change.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PHP.Project.GUI.CreateProjectWizard
{
    /// <summary>
    /// First page in New Project wizard. Allow user to input Name and Location of a project.
    /// </summary>
    internal partial class SourcePage : Page
    {
        public SourcePage(NewProjectModel model, string title = null, string locationHelpText = null)
        {
            DataContext = model ?? throw new ArgumentNullException(nameof(model));
            InitializeComponent();

            Title = title ?? PHP.Project.GUI.Resources.WizardDialogResources.SourcePageTitle;
            LocationHelpText.Text = locationHelpText ?? PHP.Project.GUI.Resources.WizardDialogResources.SelectPHPCodeHelpText;

            // A first pass with null sets both markers to match the default values before any
            // edit.
            UpdateErrors(model, null);
            model.PropertyChanged += Model_PropertyChanged;
        }

        /// <summary>
        /// A null property name refreshes both markers. Otherwise only the marker for the named
        /// property is updated, and changes to any other property leave both unchanged.
        /// </summary>
        private void UpdateErrors(NewProjectModel model, string property)
        {
            if (property == null || property == nameof(NewProjectModel.ProjectName))
            {
                this.ProjectNameError.Visibility = model.IsProjectNameValid ? Visibility.Hidden : Visibility.Visible;
            }

            if (property == null || property == nameof(NewProjectModel.ProjectDir))
            {
                this.ProjectDirError.Visibility = model.IsProjectDirValid ? Visibility.Hidden : Visibility.Visible;
            }
        }

        private void Model_PropertyChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The sender is cast to NewProjectModel because this handler is attached only to the
            // model's PropertyChanged event.
            UpdateErrors((NewProjectModel)sender, e.Property.Name);
        }
    }
}
