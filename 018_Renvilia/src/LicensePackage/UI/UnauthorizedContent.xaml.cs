/*
 * Shows the message from a refused activation response and offers one action: opening the
 * response's URL through the activation service. When no browser can be started, it replaces the
 * message with instructions naming that URL. Hyperlinks are forwarded to the same service.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Navigation;
using Renvilia.VisualStudio.Licensing;

namespace Renvilia.LicensePackage.UI
{
    /// <summary>
    /// Interaction logic for UnauthorizedContent.xaml
    /// </summary>
    internal partial class UnauthorizedContent : UserControl, IAboutDialogContent, IAboutDialogAction
    {
        static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof(string), typeof(UnauthorizedContent));

        IActivationService Service { get; }

        PackageLicense.UnauthorizedActivationException.ResponseData Data { get; }

        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        /// <summary>
        /// Data is never null after construction, so these members read the response directly.
        /// </summary>
        public string Url => Data.Url;

        public string AdminUrl => "mailto:" + AdminEmail + "?subject=PHP%20Tools%20License";

        /// <summary>
        /// Falls back to a fixed address when the response carries no email; AdminUrl wraps the
        /// result in a mailto link with a fixed, URL-encoded subject.
        /// </summary>
        public string AdminEmail => (!string.IsNullOrEmpty(Data.Email)) ? Data.Email : "info@vendor.example";

        public UnauthorizedContent(IActivationService service, PackageLicense.UnauthorizedActivationException.ResponseData data)
        {
            this.Service = service;
            this.DataContext = this;   // binding required for link controls
            this.Data = data ?? throw new ArgumentNullException(nameof(data));
            this.Message = data.Message;

            this.InitializeComponent();
        }

        public string Title => "Unavailable";

        public string ActionTitle => VisualStudio.Resources.WpfButtons.Resolve;

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Service.Hyperlink_RequestNavigate(sender, e);
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task. When opening fails, the
        /// message is replaced with one that names the URL to open by hand.
        /// </summary>
        public Task DoActionAsync()
        {
            if (!Service.TryOpenUrl(Url))
            {
                this.Message = "Error opening the browser.\n" + "Please open '" + Url + "' to continue.";
            }

            return Task.Delay(0);
        }
    }
}
