/*
 * Wraps one Visual Studio package registered for licensing. It reads product data from the package
 * type's InstalledProductRegistrationAttribute and from the package's resource manager, and it
 * holds the package's license object. The PackageLicense getter creates that license lazily, and
 * LicensingService may replace it with another package's license so that several packages share
 * one; HasOwnLicensing tells the two cases apart. Per-product values go to the license storage
 * keyed by the package GUID. Details and icon are cached once loaded.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Renvilia.VisualStudio.Licensing;
using Renvilia.VisualStudio.Shell;
using Microsoft.Win32;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;

#nullable enable

namespace Renvilia.LicensePackage
{
    [DebuggerDisplay("{ToString()}")]
    internal class PackageInfo
    {
        /// <summary>
        /// Value names used inside the package's license storage.
        /// </summary>
        internal static class RegistryKeys
        {
            public const string _SerialCode = "SerialCode";
            public const string LicenseKey = "LicenseKey";
            public const string FallbackDate = "FallbackDate";
            public const string SubscriptionValidTo = "SubscriptionTo";
            public const string KeyCode = "Key";
            public const string TrialStart = "TrialStart";
            public const string TrialSignature = "TrialSignature";
            public const string _FeedbackProgram = "FeedBackProgram";
            public const string _ShowDialog = "ShowDialog";
            public const string _FocusDialog = "FocusDialog";
            public const string SubscriptionExpirationNotification = "SubscriptionExpNotification";
            public const string DisableStartupTrialWindow = "DisableStartupTrialWindow";
        }

        public readonly Microsoft.VisualStudio.Shell.Package Package;
        readonly Microsoft.VisualStudio.Shell.InstalledProductRegistrationAttribute ProductRegistration;

        /// <summary>
        /// Null when the package does not implement IPackageBlacklistProvider.
        /// </summary>
        internal IPackageBlacklistProvider? BlacklistProvider => Package as IPackageBlacklistProvider;

        public readonly string? PackageUrl;

        /// <summary>
        /// Gets GUID of the package.
        /// </summary>
        public Guid PackageGuid => Package.GetType().GUID;

        /// <summary>
        /// Gets the product name.
        /// </summary>
        public string PackageName => LicenseHelper.PhpProjectPkgName;

        string? _packageDetails; // backing field for PackageDetails

        /// <summary>
        /// Gets the package details from the package attribute.
        /// </summary>
        public string PackageDetails
        {
            get
            {
                // Resolved once and cached; a resource reference such as "#110" is looked up only
                // on the first read.
                if (_packageDetails == null)
                {
                    _packageDetails = ProcessAttributeString(ProductRegistration.ProductDetails);
                }
                return _packageDetails;
            }
        }

        Icon? _packageIcon; // backing field for PackageIcon

        /// <summary>
        /// Gets the main icon of the package (32x32).
        /// </summary>
        public Icon? PackageIcon
        {
            get
            {
                // While no icon can be loaded the field stays null and the load is retried on each
                // get; once loaded, the icon is reused.
                if (_packageIcon == null)
                {
                    var iconResourceID = ProductRegistration.IconResourceID;

                    // A non-positive IconResourceID means the package declares no icon, and null
                    // is returned.
                    if (iconResourceID > 0)
                    {
                        var ip = IntPtr.Zero;
                        var resourceQuery = PackageResource;
                        var packageGuid = PackageGuid;

                        // The load counts as successful only with both S_OK and a non-zero handle.
                        if (resourceQuery.LoadResourceIcon(
                            ref packageGuid, 
                            -1, 
                            iconResourceID.ToString(), 
                            32, 32, 
                            out ip) == VSConstants.S_OK &&
                            ip != IntPtr.Zero)
                        {
                            _packageIcon = Icon.FromHandle(ip);
                        }
                    }
                }
                return _packageIcon;
            }
        }

        /// <summary>
        /// Gets the product version.
        /// </summary>
        public string PackageVersion => ProductRegistration.ProductId;

        /// <summary>
        /// Gets the product major version (the first number after zero).
        /// </summary>
        public string PackageMajorVersion
        {
            get
            {
                var ver = PackageVersion;

                if (string.IsNullOrEmpty(ver)) return string.Empty;

                // For example, "17.4.2" gives "17", and a version with no dot is returned whole.
                int i = ver.IndexOf('.');
                if (i == -1) return ver;

                return ver.Remove(i);
            }
        }

        public DateTime PackageReleaseDate => ProductChangelog.PackageReleaseDate;

        #region Licensing

        /// <summary>
        /// Lazy initialized field.
        /// May be shared with other packages included in the same license.
        /// </summary>
        internal PackageLicense? _packageLicense;

        public PackageLicense PackageLicense
        {
            // Created for this package on first access, unless LicensingService has already
            // assigned a shared license, which then takes precedence.
            get => _packageLicense ?? (_packageLicense = new PackageLicense(this));
            internal set
            {
                // A shared license can replace this one but cannot be cleared back to lazy
                // creation.
                if (value == null)
                {
                    throw new ArgumentNullException();
                }

                _packageLicense = value;
            }
        }

        /// <summary>
        /// True before any license exists and when the license's Package is this instance; false
        /// once another package's license has been assigned.
        /// </summary>
        public bool HasOwnLicensing => _packageLicense == null || _packageLicense.Package == this;

        /// <summary>
        /// Token of the assembly that defines the package type, which LicensingService compares
        /// when sharing a license.
        /// </summary>
        public byte[] PublicTokenKey => Package.GetType().Assembly.GetName().GetPublicKeyToken();

        /// <summary>
        /// Subscription expiration notification key in format "{package_version}//{days_before / 3}"
        /// </summary>
		private string SubscriptionExpirationNotifiedKey
        {
            get
            {
                // With version P and 10 days left, the key is "P//3", so it changes every three
                // days. The cast truncates toward zero, so less than a day past expiry still gives
                // "P//0". After that, it is "P//downgrade_required" if expiry predates the release
                // date, otherwise "P//".
                string val = this.PackageVersion + "//";
                var subscrExp = PackageLicense.SubscriptionValidTo;
                if (subscrExp != null)
                {
                    int days = (int)(subscrExp.Value - DateTime.UtcNow).TotalDays;
                    if (days >= 0)
                    {
                        val += (days / 3).ToString();
                    }
                    else if (subscrExp.Value < PackageReleaseDate)
                    {
                        val += "downgrade_required";
                    }
                }

                return val;
            }
        }

        /// <summary>
        /// Indicates the expiration subscription notification was shown for this product edition and version.
        /// </summary>
        public bool SubscriptionExpirationNotified
        {
            get
            {
                using (var key = ProductRegistryRoot)
                {
                    // True only while the stored key equals the current one, so a new version or a
                    // new three-day step reads as not notified.
                    return key.GetValue(RegistryKeys.SubscriptionExpirationNotification, null as string) == SubscriptionExpirationNotifiedKey;
                }
            }
            set
            {
                using (var key = ProductRegistryRoot)
                {
                    if (value)
                    {
                        key.SetValue(RegistryKeys.SubscriptionExpirationNotification, SubscriptionExpirationNotifiedKey);
                    }
                    else
                    {
                        key.DeleteValue(RegistryKeys.SubscriptionExpirationNotification);
                    }
                }
            }
        }

        /// <summary>
        /// Each access creates a new storage object, which callers dispose through using.
        /// </summary>
        internal LicenseStorage ProductRegistryRoot => LicenseHelper.CreateLicenseStorage(PackageGuid);

        #endregion

        public string PlatformName => LicenseHelper.PlatformName;

        /// <summary>
        /// Resource manager of the package.
        /// </summary>
        internal IVsResourceManager PackageResource => GetService<IVsResourceManager, SVsResourceManager>();

        #region Services

        internal T? GetService<T, S>()
            where T : class  // performance optimization for "as"
            where S : class
        {
            // Looks the service up through the wrapped package.
            return Services.GetService<T, S>(Package);
        }

        #endregion

        public PackageInfo(Microsoft.VisualStudio.Shell.Package package, string? packageUrl)
        {
            Package = package ?? throw new ArgumentNullException(nameof(package));
            // First throws InvalidOperationException when the package type lacks
            // InstalledProductRegistrationAttribute; inherited attributes are not searched.
            ProductRegistration = (Microsoft.VisualStudio.Shell.InstalledProductRegistrationAttribute)package.GetType()
                .GetCustomAttributes(typeof(Microsoft.VisualStudio.Shell.InstalledProductRegistrationAttribute), false).First();
            PackageUrl = packageUrl;
        }

        /// <summary>
        /// Replaces resource string "#37" by its value using the package resource manager.
        /// </summary>
        /// <param name="str">String to process. Cannot be <c>null</c>.</param>
        /// <returns>String with the resource identifier replaced by its value.</returns>
        string ProcessAttributeString(string str)
        {
            // If it is a resource ID reference, replace it by the resource
            if (str.StartsWith("#"))
            {
                var resourceQuery = this.PackageResource;
                var packageGuid = this.PackageGuid;
                // The loaded text replaces str through the out argument.
                resourceQuery.LoadResourceString(ref packageGuid, -1, str, out str);
            }

            return str;
        }

        /// <summary>
        /// Initializes the package license.
        /// </summary>
        public void Initialize()
        {
            // Reading MachineId forces the lazy license to be created for this package, so
            // LicensingService can give that same object to packages that share it.
            var id = this.PackageLicense.MachineId;
        }
    }
}
