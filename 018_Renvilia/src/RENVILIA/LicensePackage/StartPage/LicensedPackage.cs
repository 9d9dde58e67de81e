namespace RENVILIA.LicensePackage.StartPage {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Net;
    using System.Windows.Forms;
    using System.Xml;
    using Microsoft.VisualStudio.Shell;
    using Renvilia.LicensePackage;

    /// <summary>
    /// A package of the licensing service as the start page shows it: its product and its license.
    /// </summary>
    internal sealed class LicensedPackage {
        private readonly PackageInfo _package;

        public LicensedPackage(PackageInfo package) {
            _package = package;
            License = new LicenseInfo(package.PackageLicense);
        }

        public Package Host => _package.Package;

        /// <summary>
        /// The package that owns the license the others share.
        /// </summary>
        public bool IsCurrentLicense => _package.HasOwnLicensing;

        public LicenseInfo License { get; }

        public Icon ProductIcon => _package.PackageIcon;

        public string ProductName => _package.PackageName;

        public string ProductVersion => _package.PackageVersion;

        public IPackageChangelogProvider ChangelogProvider => Host as IPackageChangelogProvider;

        /// <summary>
        /// Kept with the product's license settings; shown by default.
        /// </summary>
        public bool ShowStartPageOnStartup {
            get { using (var key = _package.ProductRegistryRoot) return key.GetValue(PackageInfo.RegistryKeys._ShowDialog, 1) != 0; }
            set { using (var key = _package.ProductRegistryRoot) key.SetValue(PackageInfo.RegistryKeys._ShowDialog, value ? 1 : 0); }
        }
    }

    /// <summary>
    /// The state of a package license, read from its <see cref="PackageLicense"/>.
    /// </summary>
    internal sealed class LicenseInfo {
        public enum State { Valid, Invalid, NotFound }

        private readonly PackageLicense _license;

        public LicenseInfo(PackageLicense license) {
            _license = license;
        }

        public bool IsValid => _license.LicenseEnabled();

        public bool IsTrial => !_license.IsKeyActivatedHelper;

        public State Status => IsValid ? State.Valid : string.IsNullOrEmpty(_license.LicenseKey) ? State.NotFound : State.Invalid;

        public string StatusArgument => _license.LicenseStateText;

        /// <summary>
        /// The license until which the product may be used: the end of the subscription.
        /// </summary>
        public DateTime? AllowedToOveruse => _license.SubscriptionValidTo;

        public string ManagementUrl => _license.BuyUrl;

        public string LastErrorMessage { get; private set; }

        /// <summary>
        /// The state text, with the subscription's end when it comes within <paramref name="days"/> days.
        /// </summary>
        public string GetInfoText(int days) {
            var end = _license.SubscriptionValidTo;
            return end.HasValue && (end.Value - DateTime.UtcNow).TotalDays < days
                ? _license.LicenseStateText + Environment.NewLine + string.Format(Resources.subscriptionEndsInfo, end.Value.ToString("d"), _license.Package.PackageName)
                : _license.LicenseStateText;
        }

        /// <summary>
        /// Asks the license server for this machine's license again.
        /// </summary>
        public bool TryDownloadLicense() {
            try {
                return _license.QueryTrial();
            }
            catch (WebException ex) {
                LastErrorMessage = ex.Message;
                throw;
            }
        }
    }

    /// <summary>
    /// Opens the activation of a package, with a heading naming the product when one is given.
    /// </summary>
    internal static class ActivateLicenseComplete {
        public static bool Show(LicensedPackage package, string headingFormat, bool startup) {
            return LicensingService.Instance.RequestActivation(package.Host.GetType().GUID, headingFormat != null ? string.Format(headingFormat, package.ProductName) : null);
        }
    }

    /// <summary>
    /// Tells that the license server could not be reached.
    /// </summary>
    internal static class RetryMessage {
        public static void ShowRetryMessage(IWin32Window owner, string message) {
            MessageBox.Show(owner, string.Format(Resources.StartPage_ServerUnavailableFmt, message), Resources.activationFailed, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Reading the product changelog: &lt;update version="1.2.3" date="2024-05-01"&gt; elements with
    /// one child per change.
    /// </summary>
    internal static class ChangelogExtensions {
        public static IEnumerable<XmlNode> GetUpdateNodes(this XmlDocument changelog) =>
            changelog.DocumentElement?.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "update") ?? Enumerable.Empty<XmlNode>();

        public static Version GetVersion(this XmlNode update) =>
            Version.TryParse(update.Attributes?["version"]?.Value, out var version) ? version : null;

        public static DateTime? GetReleaseDate(this XmlNode update) =>
            DateTime.TryParse(update.Attributes?["date"]?.Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date) ? date : (DateTime?)null;
    }
}
