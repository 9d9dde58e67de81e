/*
 * Shows one function's details: the function itself, plus its callers and callees sorted by
 * Seconds, largest first. Assigning Model, from code or by binding, goes through
 * OnPropertyChanged, which sets SelfFn and rebinds both lists. Clicking a caller or callee asks
 * Host for that function's model and assigns it, so the view walks the call graph. A double-click
 * on the title or the open link asks Host to navigate to the function. Host must be set before any
 * link or click is handled.
 */
using Microsoft.VisualStudio.Shell.Interop;
using System.Linq;
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Renvilia.VisualStudio.Profiler.ViewWindow.DetailsControl
{
    /// <summary>
    /// Interaction logic for DetailsView.xaml
    /// </summary>
    public partial class DetailsView : UserControl
    {
        /// <summary>
        /// The dependency property is public while its CLR wrapper is internal.
        /// </summary>
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register("Model", typeof(DetailsModel), typeof(DetailsView));

        internal DetailsModel Model
        {
            get { return (DetailsModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        public static readonly DependencyProperty SelfFnProperty = DependencyProperty.Register("SelfFn", typeof(FnModel), typeof(DetailsView));

        internal FnModel SelfFn
        {
            get { return (FnModel)GetValue(SelfFnProperty); }
            set { SetValue(SelfFnProperty, value); }
        }

        internal IFnDetailsHost Host { get; set; }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == ModelProperty)
            {
                var m = e.NewValue as DetailsModel;
                // A null model leaves the previous SelfFn and lists in place.
                if (m != null)
                {
                    SelfFn = m.Self;

                    // OrderByDescending is deferred and is enumerated by the ItemsControl.
                    // Example: callers taking 0.2, 1.5 and 0.7 seconds are shown as 1.5, 0.7, 0.2.
                    this.Callers.ItemsSource = m.Callers.OrderByDescending(f => f.Seconds);
                    this.Callees.ItemsSource = m.Callees.OrderByDescending(f => f.Seconds);
                }
            }

            // The base call keeps normal dependency-property change handling.
            base.OnPropertyChanged(e);
        }

        public DetailsView()
        {
            // SelfFn is given the Empty model before InitializeComponent, so bound elements have a
            // value before any Model is assigned.
            SelfFn = FnModel.Empty;
            InitializeComponent();
        }

        void FnModel_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            var m = ((Hyperlink)sender).DataContext as FnModel;
            if (m != null)
            {
                // This assignment re-enters OnPropertyChanged, which refreshes SelfFn and both
                // lists.
                this.Model = Host.GetModel(m.Node);
            }
        }

        private void CurrentFnTitle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a double-click navigates; single clicks are ignored.
            if (e.ClickCount == 2)
            {
                var m = ((FrameworkElement)sender).DataContext as FnModel;
                if (m != null)
                {
                    Host.NavigateTo(m);
                }
            }
        }

        private void LinkOpen_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            var m = ((Hyperlink)sender).DataContext as FnModel;
            if (m != null)
            {
                Host.NavigateTo(m);
            }
        }
    }
}
