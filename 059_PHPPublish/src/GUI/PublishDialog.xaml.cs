using System;
using System.Windows;
using Microsoft.VisualStudio.PlatformUI;

namespace PHP.Publish.GUI
{
    /// <summary>
    /// Lists, creates and edits the publish profiles of a project; Publish saves the profile and
    /// closes the dialog with a positive result.
    /// </summary>
    internal partial class PublishDialog : DialogWindow
    {
        private readonly PublishDialogViewModel _viewModel;

        public PublishDialog(PublishDialogViewModel viewModel, bool createNewProfile, string selectedProfile)
        {
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            DataContext = viewModel;
            // DataContext is set before InitializeComponent, so bindings created there resolve
            // against the view model at once.
            InitializeComponent();

            // With no saved profiles there is nothing to select, so a new profile is started.
            if (createNewProfile || viewModel.ProfileNames.Count == 0)
            {
                viewModel.NewProfile();
            }
            else
            {
                // With no name given, the first profile is selected; names come sorted
                // case-insensitively.
                viewModel.SelectedProfileName = selectedProfile ?? viewModel.ProfileNames[0];
            }

            // PasswordBox.Password cannot be bound, so it is copied in here and copied back in
            // PasswordBox_PasswordChanged.
            PasswordBox.Password = viewModel.Password ?? string.Empty;
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => _viewModel.Password = PasswordBox.Password;

        private void New_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.NewProfile();
            // NewProfile clears the view model's password, but the unbound box must be cleared by
            // hand.
            PasswordBox.Password = string.Empty;
        }

        private bool TrySave()
        {
            if (!_viewModel.CanSave)
            {
                MessageBox.Show(this, "Enter a profile name (a valid file name) and a target.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            try
            {
                _viewModel.Save();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e) => TrySave();

        private void Publish_Click(object sender, RoutedEventArgs e)
        {
            if (TrySave())
            {
                // Setting DialogResult closes the dialog; a failed save leaves it open.
                DialogResult = true;
            }
        }
    }
}
