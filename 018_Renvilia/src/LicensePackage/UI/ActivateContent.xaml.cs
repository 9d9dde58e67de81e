using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Renvilia.VisualStudio.Resources;

namespace Renvilia.LicensePackage.UI
{
    /// <summary>
    /// Interaction logic for ActivateContent.xaml: asks for a license key and activates it through
    /// the service.
    /// </summary>
    internal partial class ActivateContent : UserControl, IAboutDialogContent, IAboutDialogAction
    {
        static readonly DependencyProperty ErrorTextProperty =
            DependencyProperty.Register("ErrorText", typeof(string), typeof(ActivateContent));

        IActivationService Service { get; }

        /// <summary>
        /// Text shown above the key box; <c>null</c> hides it.
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// Why the last activation failed, shown below the key box.
        /// </summary>
        public string ErrorText
        {
            get { return (string)GetValue(ErrorTextProperty); }
            set { SetValue(ErrorTextProperty, value); }
        }

        public string Title => Licensing.ActivateTitle;

        public string ActionTitle => WpfButtons.Activate;

        internal ActivateContent(IActivationService service, string message, bool showState)
        {
            this.Service = service ?? throw new ArgumentNullException(nameof(service));
            this.Message = message;
            this.DataContext = this;

            this.InitializeComponent();

            MessageText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
            if (showState)
            {
                StatePresenter.Content = new LicenseState(service);
            }
        }

        /// <summary>
        /// Activates the typed key. A refused key with server data switches to the error view; any
        /// other failure is shown below the key box.
        /// </summary>
        public async Task DoActionAsync()
        {
            ErrorText = null;

            try
            {
                await Service.ActivateLicenseKey(LicenseKeyBox.Text);
                Service.SwitchToActivated();
            }
            catch (PackageLicense.UnauthorizedActivationException ex)
            {
                Service.SwitchToError(ex.Response);
            }
            catch (Exception ex)
            {
                ErrorText = ex.Message;
            }
        }

        void OfflineActivation_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            e.Handled = true;

            var key = LicenseKeyBox.Text.Trim();
            if (key.Length == 0)
            {
                ErrorText = Renvilia.LicensePackage.Resources.invalidLicenseKey;
                return;
            }

            Service.SwitchToOfflineActivation(Service.PackageInfo.PackageLicense.ActivateLicenseKeyOfflineUrl(key));
        }
    }
}
