/*
 * Hosts the create-project view model in a dialog. The constructor builds the view model on this
 * window's dispatcher, assigns the controller (which starts the repository load), and installs a
 * CloseAction that closes with DialogResult true. Routed command handlers forward to the view
 * model, and key handlers move focus between the filter box and the package list. The output
 * window is created on first use and hidden rather than closed, until Dispose unhooks it, closes
 * it and detaches the controller.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Renvilia.PHP.Composer;
using Renvilia.PHP.Composer.Commands;
using Renvilia.PHP.Composer.Repositories;
using static Renvilia.VisualStudio.Shell.Services;
using Microsoft.VisualStudioTools;

namespace PHP.Project.ComposerUI
{
    /// <summary>
    /// Interaction logic for ComposerCreateProjectWindow.xaml
    /// </summary>
    internal sealed partial class ComposerCreateProjectWindow : DialogWindowVersioningWorkaround, IDisposable
    {
        private readonly ComposerCreateProjectViewModel _vm;

        /// <summary>
        /// Created on the first ShowOutputWindow_Click and reused after that.
        /// </summary>
        private ComposerOutputWindow _outputWindow;

        /// <summary>
        /// The controller is assigned before InitializeComponent, so the load starts before the
        /// XAML bindings exist; the bindings read the current values when they attach.
        /// </summary>
        internal ComposerCreateProjectWindow(IComposerController controller, ComposerOutputViewModel executeVm, string targetPath)
        {
            DataContext = _vm = new ComposerCreateProjectViewModel(executeVm, targetPath, Dispatcher);
            _vm.ComposerController = controller;

            InitializeComponent();

            // This default CloseAction sets DialogResult and closes; Install calls it before
            // queuing the command.
            if (_vm.CloseAction == null)
                _vm.CloseAction = () => {DialogResult = true; Close();};
        }

        /// <summary>
        /// The Closing handler is removed first, because otherwise the Close call below would be
        /// cancelled and the window only hidden. Setting ComposerController to null unhooks the
        /// view model's refresh handler.
        /// </summary>
        public void Dispose()
        {
            if (_outputWindow != null)
            {
                _outputWindow.Closing -= _outputWindow_Closing;
                _outputWindow.Close();
            }
            _vm.ComposerController = null;
            GC.Collect();
        }

        /// <summary>
        /// Cancelling the close and hiding the window keeps the same instance, and its bound
        /// output, available for the next show.
        /// </summary>
        private void _outputWindow_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            _outputWindow.Hide();
        }

        private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }

        private void Close_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        private void InstallCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            _vm.Install(e.Parameter as PackageViewModel);
        }

        private void InstallCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = _vm.CanInstall(e.Parameter as PackageViewModel);
            e.Handled = true;
        }

        private void RefreshCatalogCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            _vm.RefreshRepository();
        }

        private void RefreshCatalogCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = _vm.CanRefreshRepository;
            e.Handled = true;
        }

        private void OpenHomepageCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var package = e.Parameter as PackageViewModel;
            if (package != null)
            {
                _vm.OpenHomepage(package.Homepage);
            }
        }

        private void OpenHomepageCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        /// <summary>
        /// NewValue is a boxed bool, so the box gains focus each time it becomes visible.
        /// </summary>
        private void FilterTextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((e.NewValue as bool?) == true)
            {
                ((Control)sender).Focus();
            }
        }

        /// <summary>
        /// Down selects the first item when nothing is selected, then moves focus into the list.
        /// Handled stops the text box from also processing the key.
        /// </summary>
        private void FilterTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Down:
                    {
                        if (_packageList.SelectedIndex == -1 && _packageList.Items.Count > 0)
                        {
                            _packageList.SelectedIndex = 0;
                        }
                        FocusOnSelectedItemInPackageList();
                        e.Handled = true;
                        break;
                    }
            }
        }

        /// <summary>
        /// ContainerFromItem returns null when the item's container has not been generated, and
        /// focus then stays where it was.
        /// </summary>
        private void FocusOnSelectedItemInPackageList()
        {
            var selectedItem = _packageList.ItemContainerGenerator.ContainerFromItem(_packageList.SelectedItem) as ListViewItem;
            if (selectedItem != null)
                selectedItem.Focus();
        }

        /// <summary>
        /// Scrolls the new selection into view and loads its full metadata; the continuation only
        /// logs failures.
        /// </summary>
        private void _packageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _packageList.ScrollIntoView(_packageList.SelectedItem);

            SelectFullPackageAsync()
                .ContinueWith(t =>
                {
                    var ex = t.Exception;
                    if (ex != null)
                        IFeedbackService.LogEntry(true, "SelectFullPackageAsync", ex.ToString() + ex.StackTrace);
                });
        }

        /// <summary>
        /// A null selection, such as after the list is replaced, loads nothing.
        /// </summary>
        private async Task SelectFullPackageAsync()
        {
            var pkg = _vm.SelectedPackage;
            if (pkg != null)
            {
                string pkgName = pkg.Name;
                await _vm.SelectFullPackageAsync(pkgName);
            }
        }

        /// <summary>
        /// Up on the first item returns focus to the filter box, mirroring the Down handling there.
        /// </summary>
        private void _packageList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up && _packageList.SelectedIndex == 0)
            {
                FilterTextBox.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The output window is placed 30 px to the left of this window and clamped at 0. Example:
        /// with Left 100 and Width 400, Max(0, -330) gives 0.
        /// </summary>
        private void ShowOutputWindow_Click(object sender, RoutedEventArgs e)
        {
            if (_outputWindow == null)
            {
                _outputWindow = new ComposerOutputWindow();

                _outputWindow.Owner = this;
                _outputWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                _outputWindow.Left = Math.Max(0, this.Left - _outputWindow.Width - 30);
                _outputWindow.Top = Math.Max(0, this.Top);

                _outputWindow.Closing += _outputWindow_Closing;

                _outputWindow.DataContext = _vm.ExecuteViewModel;
            }


            _outputWindow.Show();
            // Show does not restore a minimized window, so the window state is reset explicitly.
            if (_outputWindow.WindowState == WindowState.Minimized)
                _outputWindow.WindowState = WindowState.Normal;
        }

        /// <summary>
        /// UpdateSource pushes the empty text to Arguments immediately, whatever trigger the
        /// binding uses.
        /// </summary>
        private void ResetOptionsButton_Click(object sender, RoutedEventArgs e)
        {
            ArgumentsTextBox.Text = string.Empty;
            ArgumentsTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        /// <summary>
        /// When the selection is lost, for example because the version list was replaced, it falls
        /// back to the first entry.
        /// </summary>
        private void SelectedVersionComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SelectedVersionComboBox.SelectedIndex == -1)
            {
                SelectedVersionComboBox.SelectedIndex = 0;
            }
        }
    }
}
