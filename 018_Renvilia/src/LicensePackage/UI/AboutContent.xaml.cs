using Renvilia.VisualStudio.Licensing;
using Renvilia.VisualStudio.Shell;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Renvilia.LicensePackage.UI
{
    /// <summary>
    /// About information about the tool.
    /// </summary>
    internal partial class AboutContent : UserControl, IAboutDialogContent
    {
        /// <summary>
        /// Read from the service on every access, so the bindings and the copied text use whatever
        /// package info the service holds at that moment.
        /// </summary>
        private PackageInfo PackageInfo => ActivationService.PackageInfo;

        /// <summary>
        /// Reference to the main control.
        /// </summary>
        public IActivationService ActivationService { get; }

        /// <summary>
        /// Version string. To be used in the UI.
        /// </summary>
        public string Version => PackageInfo.PackageVersion;

        /// <summary>
        /// Year string. To be used in the UI.
        /// </summary>
        public string CopyrightYear => PackageInfo.PackageReleaseDate.Year.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Release date string. To be used in the UI.
        /// </summary>
        public string ReleaseDate => PackageInfo.PackageReleaseDate.ToString(LongDateFormatString, CultureInfo.CurrentCulture);

        /// <summary>
        /// Expose the title of the dialog.
        /// </summary>
        public string Title { get; private set; }

        /// <summary>
        /// Get buy url link from package license.
        /// </summary>
        public string BuyUrl => PackageInfo.PackageLicense.BuyUrl;

        /// <summary>
        /// Long date pattern of the current culture without the day of the week.
        /// </summary>
        private static string LongDateFormatString => CultureInfo.CurrentCulture.DateTimeFormat.LongDatePattern.Replace("dddd, ", "").Replace("dddd ", "").Replace(",dddd", "");

        /// <summary>
        /// Create new instanece of the <see cref="AboutContent"/> user control.
        /// </summary>
        /// <exception cref="ArgumentNullException">
        /// Throws <see cref="ArgumentNullException"/> when the <paramref name="service"/> is null.
        /// </exception>
        /// <param name="service">Reference to the main control.</param>
        public AboutContent(IActivationService service)
        {
            // A null service is rejected at once, because every property and handler below reaches
            // through it.
            ActivationService = service ?? throw new ArgumentNullException(nameof(service));

            // The control is its own binding source. It is set before InitializeComponent so the
            // XAML bindings resolve against these properties.
            this.DataContext = this;

            InitializeComponent();

            // The child control needs the service before the first UpdateLicenseProperties, which
            // reads its icon.
            LicenseState.ActivationService = service;
            // Clear License starts hidden; nothing in this file makes it visible again.
            ClearLicense.Visibility = Visibility.Collapsed;
            UpdateLicenseProperties(PackageInfo.PackageLicense);
        }

        /// <summary>
        /// Update the license information.
        /// </summary>
        private void UpdateLicenseProperties(PackageLicense license)
        {
            var icon = LicenseState.LicenseIcon;
            // The icon comes from the LicenseState control rather than from the license, so it is
            // applied before the null check and is shown even when no license exists.
            ShowIcon(icon);

            // No license: show the thank-you panel with an "Error" title and skip the state checks
            // below.
            if (license == null)
            {
                ShowPanel(thankYouPanel: true);
                Title = "Error";
                return;
            }

            // An activated key takes priority over any trial state.
            if (license.IsKeyActivated())
            {
                ShowPanel(licensePanel: true);
                Title = license.LicenseState.Name + " License";
            }
            else
            {
                switch (license.TrialLicenseState)
                {
                    case TrialState.Valid:
                        Title = "Trial License";
                        ShowPanel(licensePanel: true);
                        break;

                    case TrialState.TrialNotQueried:
                        ShowPanel(licensePanel: true);
                        Title = Renvilia.VisualStudio.Resources.Licensing.NotActivated;
                        break;

                    case TrialState.TrialExpired:
                        ShowPanel(licensePanel: true);
                        Title = license.LicenseStateText;
                        break;

                    // Any trial state not listed above falls back to the thank-you panel. The
                    // title still comes from the license state text.
                    default:
                        ShowPanel(thankYouPanel: true);
                        Title = license.LicenseStateText;
                        break;
                }
            }
        }

        /// <summary>
        /// Show one of the panel panels.
        /// </summary>
        private void ShowPanel(bool thankYouPanel = false, bool licensePanel = false)
        {
            ThankYouPanel.Visibility = thankYouPanel ? Visibility.Visible : Visibility.Collapsed;
            LicensePanel.Visibility = licensePanel ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Show one of the license icons.
        /// </summary>
        private void ShowIcon(LicenseIcon icon)
        {
            IconTrial.Visibility = icon == LicenseIcon.Trial ? Visibility.Visible : Visibility.Collapsed;
            IconUnlocked.Visibility = icon == LicenseIcon.Unlocked ? Visibility.Visible : Visibility.Collapsed;
            // Locked has no icon of its own; it shares the alert icon with Alert.
            IconAlert.Visibility = (icon == LicenseIcon.Alert || icon == LicenseIcon.Locked) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// WPF hyperlink click.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            ActivationService.Hyperlink_RequestNavigate(sender, e);
        }

        /// <summary>
        /// Copy version information to the clipboard.
        /// </summary>
        private void CopyInfo_Click(object sender, RoutedEventArgs e)
        {
            // Trim removes the blank lines that wrap the verbatim string, so the clipboard text
            // starts at "Product:". A null Visual Studio version gives an empty value instead of
            // throwing.
            System.Windows.Clipboard.SetDataObject($@"

Product: {PackageInfo.PackageName}
Version: {Version}
Release Date: {ReleaseDate}
License: {PackageInfo.PackageLicense.LicenseStateText}
Visual Studio: {ShellUtils.GetVSVersion()?.ToString()}

".Trim());
        }

        /// <summary>
        /// Any icon change in the child control recomputes the panel, title and icons from the
        /// current license.
        /// </summary>
        private void LicenseState_LicenseIconChanged(object sender, EventArgs e)
        {
            UpdateLicenseProperties(PackageInfo.PackageLicense);
        }

        /// <summary>
        /// Order matters: the stored values are cleared first, then listeners are told the license
        /// changed, and only then does the dialog switch to the welcome view.
        /// </summary>
        private void ClearLicense_Click(object sender, RoutedEventArgs e)
        {
            LicenseHelper.ClearRegistryValues();
            LicensingService.Instance.InvokeLicenseChanged();
            ActivationService.SwitchToWelcome(true);
        }
    }
}
