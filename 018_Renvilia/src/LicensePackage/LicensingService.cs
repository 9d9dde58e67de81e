/*
 * Keeps the list of installed packages that take part in licensing and routes licensing requests
 * from the shell to the right package's license and to the about, welcome, activation and
 * notification dialogs. Packages register through AddLicenseInformation. It appends each package
 * to a fresh array under the write lock and can point already registered packages at the new
 * package's license object, so they share it. Lookups read that array under the read lock, either
 * by GUID through FindPackage or by taking the first package that owns its licensing. The startup
 * dialog throttling keeps its state in license storage, not in fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows;
using System.Xml.Serialization;
using Renvilia.LicensePackage.UI;
using Renvilia.VisualStudio.Licensing;
using Renvilia.VisualStudio.Resources;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.VisualStudio.Language.Immutable;
using Microsoft.VisualStudio.Shell;

namespace Renvilia.LicensePackage
{
    /// <summary>
    /// IPHPLicensing 2.0
    /// </summary>
    public sealed class LicensingService : ILicensingService
    {
        /// <summary>
        /// Guards <see cref="_packages"/>.
        /// </summary>
        readonly ReaderWriterLockSlim _rwlock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// List of installed packages.
        /// Never <c>null</c>.
        /// Guarded and can be enumerated by <see cref="_rwlock"/>.
        /// </summary>
        IReadOnlyList<PackageInfo> _packages = Array.Empty<PackageInfo>();

        /// <summary>
        /// Invokes package which is owning the licensing information.
        /// Cannot be <c>null</c> because the package exists.
        /// </summary>
        PackageInfo PackageWithLicensing
        {
            get
            {
                // First throws InvalidOperationException when no registered package owns its
                // licensing, including before any package is registered, so this getter throws
                // rather than returning null.
                _rwlock.EnterReadLock();
                try
                {
                    return _packages.First(p => p.HasOwnLicensing);   // The package exists
                }
                finally
                {
                    _rwlock.ExitReadLock();
                }
            }
        }

        public bool CanPurchaseLicense
        {
            get
            {
                _rwlock.EnterReadLock();
                try
                {
                    // Because && binds tighter than ||, this is true when some package owns its
                    // licensing and its key is not activated, or when any package, owner or not,
                    // has a license that is not enabled; an empty list gives false.
                    return _packages.Any(p => p.HasOwnLicensing && !p.PackageLicense.IsKeyActivated() || !p.PackageLicense.LicenseEnabled());
                }
                finally
                {
                    _rwlock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Goes through PackageWithLicensing, so it throws when no licensing owner is registered.
        /// </summary>
        public string PackageTitle => PackageWithLicensing.PackageName;

        /// <summary>
        /// Raised when license information changes.
        /// </summary>
        public event EventHandler? OnChanged;

        /// <summary>
        /// Raises <see cref="OnChanged"/>.
        /// </summary>
        internal void InvokeLicenseChanged()
        {
            GuardedOperations.RaiseEvent(this, OnChanged);
        }

        /// <summary>
        /// Gets the current instance of the service.
        /// </summary>
        internal static LicensingService Instance => (LicensingService)Renvilia.VisualStudio.Shell.Services.ILicensingService;

        #region Public Interface

        /// <summary>
        /// Built once in the constructor; it answers true only for a registered GUID whose license
        /// is enabled, and false for unknown GUIDs.
        /// </summary>
        readonly Func<Guid, bool> _hasLicense;

        public LicensingService()
        {
            this._hasLicense = (packageGuid) =>
            {
                var p = FindPackage(packageGuid);
                return p != null && p.PackageLicense.LicenseEnabled();
            };
        }

        public void StartupProductPopup()
        {
            _popupProductWindowOnStartup();
        }

        public void ShowAboutBox()
        {
            // One of the packages always owns the license:
            AboutDialogController.Instance.ShowAbout(this.PackageWithLicensing);
        }

        public void PopupProductDialog(Guid productGuid, string featureTag)
        {
            _popupProductWindow(productGuid, featureTag);
        }

        public void PopupNotificationForLockedFeature(string featureName)
        {
            // One of the packages always owns the license:
            AboutDialogController.Instance.ShowNotifyWindow(
                this.PackageWithLicensing,
                Resources.activationRequiredTitle,
                Licensing.PleaseActivateFormatString,
                Product.PhpTools, featureName);
        }

        public bool Contains(Guid productGuid)
        {
            return _hasLicense(productGuid);
        }

        public void AddLicenseInformation(object package, string[]? packagesIncludedInLicense, string packageUrl)
        {
            // The write lock is held across the whole registration. FindPackage takes the read
            // lock again inside it, which works only because the lock was created with
            // LockRecursionPolicy.SupportsRecursion.
            this._rwlock.EnterWriteLock();
            try
            {
                _addLicenseInformation(package, packageUrl, packagesIncludedInLicense);
            }
            finally
            {
                this._rwlock.ExitWriteLock();
            }
        }

        /// <summary>
        /// The installed packages, as the start page shows them.
        /// </summary>
        internal IEnumerable<RENVILIA.LicensePackage.StartPage.LicensedPackage> GetLocalPackages()
        {
            _rwlock.EnterReadLock();
            try
            {
                // ToArray runs inside the lock, so the caller gets a finished snapshot; a lazy
                // Select would enumerate after the lock had been released.
                return _packages.Select(p => new RENVILIA.LicensePackage.StartPage.LicensedPackage(p)).ToArray();
            }
            finally
            {
                _rwlock.ExitReadLock();
            }
        }

        public bool RequestActivation(Guid productGuid, string? messageText = null)
        {
            return _requestActivation(productGuid, messageText);
        }

        public string GetPurchaseUrl(Guid productGuid)
        {
            return _getPurchaseUrl(productGuid);
        }

        public void AddFeedbackTags(IDictionary<string, string> tags)
        {
            _addFeedbackTags(tags);
        }

        #endregion

        #region Private Implementation

        /// <summary>
        /// The trial expiration warning was displayed.
        /// 
        /// Configures the storage value using <see cref="TrialAboutToExpireNotifiedValue"/>.
        /// </summary>
        private bool TrialAboutToExpireNotified
        {
            get
            {
                using (var key = LicenseHelper.CreateLicenseStorage())
                {
                    // The value is stored as an integer with default 0; only a value equal to
                    // TrialAboutToExpireNotifiedValue counts as notified, so any other stored
                    // number reads as false.
                    return key.GetValue("TrialAboutToExpireNotified", 0) == TrialAboutToExpireNotifiedValue;
                }
            }

            set
            {
                using (var key = LicenseHelper.CreateLicenseStorage())
                {
                    if (value)
                    {
                        key.SetValue("TrialAboutToExpireNotified", TrialAboutToExpireNotifiedValue);
                    }
                    else
                    {
                        // Clearing the flag removes the value, which the getter then reads as the
                        // default 0.
                        key.DeleteValue("TrialAboutToExpireNotified");
                    }
                }
            }
        }

        /// <summary>
        /// The hash of this fixed string is the marker written for the flag; it is only compared,
        /// never interpreted.
        /// </summary>
        private int TrialAboutToExpireNotifiedValue => "1.88.18463".GetHashCode();

        /// <summary>
        /// Gets and sets global value distributed across all version of the product.
        /// Prevents opening the notification window repeatedly, it is opened at most once per year.
        /// If value containing year * 100 + 66 , means that the welcome window was shown because the trial was not queried yet.
        /// </summary>
        private int LastUnregisteredNotification
        {
            get
            {
                using (var key = LicenseHelper.CreateLicenseStorage())
                {
                    // Returns 0 when nothing has been stored, which equals neither 100*Y nor
                    // 100*Y+66 for a positive year Y, so the first check in a fresh storage shows
                    // a window.
                    return key.GetValue("LastUnregisteredNotification", 0);
                }
            }
            set
            {
                using (var key = LicenseHelper.CreateLicenseStorage())
                {
                    key.SetValue("LastUnregisteredNotification", value);
                }
            }
        }

        /// <summary>
        /// Picks at most one licensing window for the licensing owner at startup. The checks run in
        /// a fixed order, and the first one that applies decides.
        /// </summary>
        void _popupProductWindowOnStartup()
        {
            var package = this.PackageWithLicensing;
            if (package == null) return; // no package with licensing

            var packageLicense = package.PackageLicense;

            var keyActivated = packageLicense.IsKeyActivated();

            // Blacklisted keys are handled before the IsOpened check, so this activation window
            // appears even when another dialog is already open.
            if (packageLicense.KeyIsBlacklisted)
            {
                AboutDialogController.Instance.ShowActivation(package, Resources.keyBlacklistedMessage, showState: false);
                return;
            }

            // While a dialog is already open, every later branch is skipped, so startup does not
            // stack a second window.
            if (AboutDialogController.Instance.IsOpened) return;

            if (packageLicense.Reactivate)
            {
                AboutDialogController.Instance.ShowActivation(package, Resources.reactivationNeeded, showState: false);
                return;
            }

            if (!keyActivated)
            {
                switch (packageLicense.TrialLicenseState)
                {
                    case TrialState.Valid:

                        var daysRemains = packageLicense.TrialDaysRemain;
                        // With three or fewer trial days left, the warning is shown once. The flag
                        // is persisted before the window opens, and this method never clears it,
                        // so later startups fall through to break.
                        if (daysRemains <= 3 && TrialAboutToExpireNotified == false)
                        {
                            TrialAboutToExpireNotified = true;

                            AboutDialogController.Instance.ShowNotifyWindow(
                                package,
                                string.Format(Resources.trialWillExpireSoon, daysRemains),
                                Resources.trialStatePendingInfo,
                                daysRemains.ToString(CultureInfo.InvariantCulture)
                                );
                            return;
                        }
                        break;

                    case TrialState.TrialNotQueried:
                        {
                            // A year Y gives 100*Y+66. The welcome window shows only when the
                            // stored value differs, so it appears at most once per UTC year while
                            // the trial is unqueried.
                            var lastUnregisteredNotification = DateTime.UtcNow.Year * 100 + 66;
                            if (LastUnregisteredNotification != lastUnregisteredNotification)
                            {
                                LastUnregisteredNotification = lastUnregisteredNotification;
                                AboutDialogController.Instance.ShowWelcome(package, isRegistration: true);
                            }
                        }
                        break;

                    default:
                        {
                            // The plain code 100*Y differs from the 100*Y+66 above. A user who saw
                            // the welcome window in a year can therefore still get one of these
                            // windows that same year once the trial state changes.
                            var lastUnregisteredNotification = DateTime.UtcNow.Year * 100;
                            if (LastUnregisteredNotification != lastUnregisteredNotification)
                            {
                                LastUnregisteredNotification = lastUnregisteredNotification;

                                // The UTC day of the month picks the window: even days show the
                                // notification, and odd days show the activation dialog with the
                                // state.
                                if ((DateTime.UtcNow.Day & 1) == 0)
                                {
                                    AboutDialogController.Instance.ShowNotifyWindow(
                                        package,
                                        Licensing.NotActivated,
                                        Licensing.PleaseActivateFormatString,
                                        Product.PhpTools, Licensing.PremiumFeatures
                                        );
                                }
                                else
                                {
                                    AboutDialogController.Instance.ShowActivation(package, null, showState: true);
                                }
                            }
                        }
                        break;
                }
            }
            else if (keyActivated && !packageLicense.LicenseEnabled())
            {
                // An activated key whose license is not enabled gets the activation dialog with
                // its state shown.
                AboutDialogController.Instance.ShowActivation(package, null, showState: true);
            }
        }

        void _popupProductWindow(Guid productGuid, string featureTag)
        {
            // Unknown GUIDs open nothing.
            var package = FindPackage(productGuid);
            if (package != null)
            {
                // One of the packages always owns the license:
                AboutDialogController.Instance.ShowWelcome(package, false);
            }
        }

        /// <summary>
        /// Runs under the write lock taken by AddLicenseInformation. The new package is appended
        /// before the child list is checked, so an ArgumentException at child index i leaves the
        /// new package registered and children before i already sharing its license.
        /// </summary>
        void _addLicenseInformation(object package, string? packageUrl, string[]? packagesIncludedInLicense)
        {
            if (package == null)
            {
                throw new ArgumentNullException(nameof(package));
            }

            // The cast throws InvalidCastException for an object that is not a Shell Package, and
            // the PackageInfo constructor also requires InstalledProductRegistrationAttribute on
            // the package type.
            var packageInfo = new PackageInfo((Microsoft.VisualStudio.Shell.Package)package, packageUrl);
            var packageGuid = packageInfo.PackageGuid;

            if (packageGuid == Guid.Empty)
            {
                throw new ArgumentException("Package must have a Guid!", nameof(package));
            }

            // Duplicate GUIDs are rejected, so FindPackage matches at most one entry.
            if (FindPackage(packageGuid) != null)
            {
                throw new ArgumentException("Package with the same GUID is already registered!", nameof(package));
            }

            // A new array replaces the old one instead of being changed in place, so an array a
            // reader already holds never changes under it.
            _packages = _packages.Concat(new[] { packageInfo }).ToArray();
            // Creates this package's license object before any child is pointed at it.
            packageInfo.Initialize();

            if (packagesIncludedInLicense != null)
            {
                byte[] ourPublicKeyToken = packageInfo.PublicTokenKey;

                for (int i = 0; i < packagesIncludedInLicense.Length; ++i)
                {
                    // new Guid throws FormatException for malformed strings. Children must already
                    // be registered, so the package that owns the license has to be added after
                    // them.
                    var childPackageGuid = new Guid(packagesIncludedInLicense[i]);
                    var childPackageInfo = FindPackage(childPackageGuid);

                    if (childPackageInfo == null)
                    {
                        throw new ArgumentException("Package on index " + i + " cannot be found!", nameof(packagesIncludedInLicense));
                    }
                    // The child's assembly must have the same public key token as this package's,
                    // compared byte by byte.
                    if (!ourPublicKeyToken.SequenceEqual(childPackageInfo.PublicTokenKey))
                    {
                        throw new ArgumentException("Package on index " + i + " has invalid PublicKeyToken!", nameof(packagesIncludedInLicense));
                    }

                    // From here the child's HasOwnLicensing is false, since the shared license's
                    // Package is the owner.
                    childPackageInfo.PackageLicense = packageInfo.PackageLicense;
                }
            }
        }

        private PackageInfo? FindPackage(Guid packageGuid)
        {
            _rwlock.EnterReadLock();
            try
            {
                // Returns null when no package has this GUID.
                return _packages.FirstOrDefault(x => x.PackageGuid == packageGuid);
            }
            finally
            {
                _rwlock.ExitReadLock();
            }
        }

        bool _requestActivation(Guid packageGuid, string? messageText)
        {
            var package = FindPackage(packageGuid);
            if (package != null)
            {
                AboutDialogController.Instance.ShowActivation(package, messageText, showState: false);
            }

            // Unknown GUIDs show nothing and return false; otherwise the result is the license
            // state read after ShowActivation returns.
            return package != null && package.PackageLicense.LicenseEnabled();
        }

        string _getPurchaseUrl(Guid packageGuid)
        {
            var package = FindPackage(packageGuid);
            // Precondition: packageGuid must be registered, since the lookup result is
            // dereferenced directly.
            return package.PackageLicense.BuyUrl;
        }

        void _addFeedbackTags(IDictionary<string, string> tags)
        {
            var package = PackageWithLicensing;
            if (package != null)
            {
                var packageLicensing = package.PackageLicense;

                // The indexer overwrites existing tags with these keys; license-blacklisted is
                // added only for a blacklisted key and is never removed here.
                tags["license-state"] = packageLicensing.LicenseStateText;

                if (packageLicensing.KeyIsBlacklisted) tags["license-blacklisted"] = "true";
                tags["license-trialid"] = packageLicensing.MachineId;
                tags["license-key"] = packageLicensing.LicenseKey;
                tags["license-type"] = packageLicensing.LicenseState.Name;
            }
        }

        #endregion
    }
}
