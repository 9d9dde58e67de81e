/*
 * Shows a URL for offline activation and lets the user follow it, copy it, or open it in a
 * browser, with navigation and opening handed to the activation service.
 */
namespace Renvilia.LicensePackage.UI
{
    using Renvilia.VisualStudio.Resources;
    using Renvilia.VisualStudio.Shell;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Navigation;

    partial class OfflineActivateContent : UserControl, IAboutDialogContent
    {
        IActivationService Service { get; }

        public string UrlText { get; }

        public string Title => Licensing.OfflineActivationTitle;

        /// <summary>
        /// UrlText is set before InitializeComponent so the first binding reads it; it raises no
        /// change notification afterwards.
        /// </summary>
        internal OfflineActivateContent(IActivationService service, string url)
        {
            Service = service;
            this.DataContext = this;
            UrlText = url;
            InitializeComponent();
        }

        void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Service.Hyperlink_RequestNavigate(sender, e);
        }

        void Copy_Click(object sender, RoutedEventArgs e) => GuardedOperations.Call(this, () =>
        {
            Clipboard.SetDataObject(UrlText);
        });

        void OpenBrowser_Click(object sender, RoutedEventArgs e)
        {
            Service.TryOpenUrl(UrlText);
        }
    }
}
