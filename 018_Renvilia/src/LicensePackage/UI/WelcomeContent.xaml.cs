/*
 * Shows the welcome or trial-expired panel of the licensing dialog, with an icon that reflects
 * license state. A nested LicenseState control, given the activation service at construction,
 * reports icon changes. The handler mirrors the new icon and, when it becomes Locked, asks
 * AboutDialogController to show activation for the package. The email text is validated on each
 * change, and a bottom border marks an invalid address.
 */
using System;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using Renvilia.LicensePackage.Utils;
using Renvilia.VisualStudio.Licensing;

namespace Renvilia.LicensePackage.UI
{
    /// <summary>
    /// Interaction logic for WelcomeContent.xaml
    /// </summary>
    internal partial class WelcomeContent : UserControl, IAboutDialogContent
    {
        static readonly DependencyProperty EmailProperty = DependencyProperty.Register("Email", typeof(string), typeof(WelcomeContent));

        /// <summary>
        /// Gets or sets the value of the email property.
        /// </summary>
        public string Email
        {
            get { return (string)GetValue(EmailProperty); }
            set { SetValue(EmailProperty, value); }
        }

        public IActivationService ActivationService { get; }

        private PackageLicense PackageLicence => ActivationService.PackageInfo.PackageLicense;

        /// <summary>
        /// The trial-expired title appears only when no key is activated and the trial state is
        /// TrialExpired; every other combination gives the welcome title.
        /// </summary>
        public string Title
        {
            get
            {
                if (PackageLicence.IsKeyActivated() || PackageLicence.TrialLicenseState != TrialState.TrialExpired)
                {
                    return VisualStudio.Resources.Licensing.WelcomeTitle;
                }

                return VisualStudio.Resources.Licensing.TrialExpiredTitle;
            }
        }

        internal WelcomeContent(IActivationService service, bool isRegistration)
        {
            this.ActivationService = service ?? throw new System.ArgumentNullException(nameof(service));
            this.DataContext = this;

            this.InitializeComponent();
            // LicenseIcon.None has no case in GetIconControl, so the locked icon is visible until
            // LicenseState reports another icon.
            this.ShowIcon(LicenseIcon.None);
            // Assigned after InitializeComponent because LicenseState is a named element created
            // there.
            this.LicenseState.ActivationService = service;
            this.RegistrationPanel.Visibility = Visibility.Collapsed;
        }

        private void LicenseState_LicenseIconChanged(object sender, EventArgs e)
        {
            ShowIcon(LicenseState.LicenseIcon);

            if (LicenseState.LicenseIcon == LicenseIcon.Locked)
            {
                AboutDialogController.Instance.ShowActivation(ActivationService.PackageInfo, null, false);
            }
        }

        /// <summary>
        /// Collapses all four icons, then makes the single control chosen by GetIconControl
        /// visible, so exactly one icon is visible afterwards.
        /// </summary>
        void ShowIcon(LicenseIcon icon)
        {
            IconAlert.Visibility = IconTrial.Visibility = IconLocked.Visibility = IconUnlocked.Visibility = Visibility.Collapsed;
            GetIconControl(icon).Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Any value without its own case, None included, reaches the shared default label and
        /// returns the locked icon.
        /// </summary>
        Control GetIconControl(LicenseIcon icon)
        {
            switch (icon)
            {
                case LicenseIcon.Alert: return IconAlert;
                case LicenseIcon.Trial: return IconTrial;
                case LicenseIcon.Unlocked: return IconUnlocked;
                default:
                case LicenseIcon.Locked: return IconLocked;
            }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            ActivationService.Hyperlink_RequestNavigate(sender, e);
        }

        private void EmailText_TextChanged(object sender, TextChangedEventArgs e)
        {
            string email = ((TextBox)sender).Text;
            this.ValidateEmailText(email);
        }

        private void ValidateEmailText(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                // validate email
                try
                {
                    var tmp = new MailAddress(text.Trim());
                }
                catch (FormatException)
                {
                    this.EmailBorder.BorderThickness = new Thickness(0, 0, 0, 2);
                    return;
                }
            }

            this.EmailBorder.BorderThickness = new Thickness(0);
        }
    }
}
