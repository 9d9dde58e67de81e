/*
 * Contract that activation UI pages call to reach package information, open links, run key, trial
 * and registration activation asynchronously, and switch between the about, features-used,
 * welcome, error, offline-activation and activated views.
 */
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Renvilia.LicensePackage.UI
{
    internal interface IActivationService
    {
        PackageInfo PackageInfo { get; }

        /// <summary>
        /// Both link-opening members declare a Code Access Security demand that callers hold full
        /// trust.
        /// </summary>
        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        bool TryOpenUrl(string url);
        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e);

        Task ActivateLicenseKey(string licenseKey);
        Task<bool> ActivateTrial();
        /// <summary>
        /// Resolves to a success flag built from the consent choice, newsletter choice and email
        /// address.
        /// </summary>
        Task<bool> ProcessRegistration(bool agree, bool subscribe, string email);


        void SwitchToAbout();
        void SwitchToFeaturesUsed();
        void SwitchToWelcome(bool isRegistration);
        void SwitchToError(PackageLicense.UnauthorizedActivationException.ResponseData data);
        void SwitchToOfflineActivation(string url);
        void SwitchToActivated();
    }
}
