/*
 * Code-behind for the window that shows Composer output: when its data context becomes the output
 * view model, it displays that model's document and scrolls to the end on every write.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PHP.Project.ComposerUI
{
    /// <summary>
    /// Interaction logic for ComposerOutputWindow.xaml
    /// </summary>
    public partial class ComposerOutputWindow : Window
    {
        public bool CancelOnClose { get; set; }

        public ComposerOutputWindow()
        {
            InitializeComponent();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            string name = e.Property.Name;

            if (name == "DataContext") {
                var vm = DataContext as ComposerOutputViewModel;
                if (vm != null) {
                    _textBox.Document = vm.Output;
                    // Subscribed on each such DataContext change; Dispose on the view model drops
                    // the subscription.
                    vm.OutputWritten += vm_OutputWritten;
                }
            }

            base.OnPropertyChanged(e);
        }

        void vm_OutputWritten(object sender, EventArgs e)
        {
            _textBox.ScrollToEnd();
        }

        void OnClickCancel(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as ComposerOutputViewModel;
            if (vm != null)
            {
                vm.Cancel();
            }
        }

        void Window_Closed(object sender, EventArgs e)
        {
            // Closing cancels queued and running commands only when CancelOnClose is set;
            // otherwise they keep running on the worker thread.
            if (CancelOnClose) {
                var vm = DataContext as ComposerOutputViewModel;
                if (vm != null) {
                    vm.Cancel();
                }
            }
        }
    }
}
