using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.VisualStudio.PhalangerLanguageService.Immutable;
using SolidDevelopment.OptionsPages;
using Package = Microsoft.VisualStudio.Shell.Package;

#nullable enable

namespace RENVILIA.LicensePackage
{
    public sealed class LicensingService : SLicensingService, ILicensingService
    {
        #region Fields
        private readonly List<VsPackageInfo> packages = new List<VsPackageInfo>(1);

        /// <summary>
        /// Called on initialization or when the user changes the license.
        /// </summary>
        public Action? OnLicenseChanged;
        #endregion

        #region Construction
        public LicensingService()
        {
        }

        internal ReadOnlyCollection<VsPackageInfo> GetPackages()
        {
            return packages.AsReadOnly();
        }

        VsPackageInfo GetPackage() // there should only be our License Visual Studio package
        {
            // First throws InvalidOperationException when no registered package can purchase a
            // license. Every property below that goes through this method inherits that behaviour.
            return packages.First(p => p.CanPurchaseLicense);
        }
        #endregion

        #region Properties
        public bool CanPurchaseLicense
        {
            get
            {
                // True only when some purchasable package still lacks a valid license. With no
                // packages registered it is false.
                return packages.Any(p => p.CanPurchaseLicense && !p.GetPersister().HasValidLicense());
            }
        }

        public string PackageTitle { get { return GetPackage().GetPackageTitle(); } }

        public bool OpenStartPageOnStartup
        {
            get { return GetPackage().OpenStartPageOnStartup; }
            set { GetPackage().OpenStartPageOnStartup = value; }
        }

        public bool FocusStartPageOnStartup
        {
            get { return GetPackage().FocusStartPageOnStartup; }
            set { GetPackage().FocusStartPageOnStartup = value; }
        }
        #endregion

        public void InvokeLicenseChanged()
        {
            // With no subscriber this call does nothing.
            if (OnLicenseChanged != null) OnLicenseChanged();
        }

        internal static LicensingService GlobalLicensingService()
        {
            // The cast assumes the global provider hands back this class for SLicensingService.
            // Any other implementation makes the cast throw.
            return (LicensingService)ServiceProvider.GlobalProvider.GetService(typeof(SLicensingService));
        }

        #region ILicensingService implementation
        public void PopupProductWindow(string productGuid, string featureTag, bool startupMode)
        {
            if (startupMode)
            {
                StartupLicensePopup(productGuid, featureTag);
            }
            else
            {
                InvokedLicensePopup(productGuid, featureTag);
            }
        }

        /// <summary>
        /// Gets value indicating whether there is valid license for given product.
        /// </summary>
        /// <param name="productGuid">Guid of the product to test. This is implementation dependant.</param>
        public bool HasLicense(string productGuid)
        {
            // productGuid must be a parsable GUID string, or new Guid throws FormatException.
            return HasValidLicense(new Guid(productGuid));
        }

        /// <summary>
        /// Associates specified package with this service.
        /// </summary>
        /// <param name="package">Specific VS package. This object able to provide its unique GUID.
        /// But it needs not to be the VS package itself. For example VS Extensibility packages have
        /// separate object to be quered for this GUID.</param>
        /// <param name="packageUrl">Packages explanation URL.</param>
        /// <param name="packagesIncludedInLicense">List of packages which are covered by
        /// license implemented by <paramref name="package"/> Package. Can be null.</param>
        public void AddLicenseInformation(object package, string packageUrl, string[] packagesIncludedInLicense)
        {
            AddLicenseInformationImpl(package, packageUrl, packagesIncludedInLicense);
        }
        #endregion

        #region Internal Implemenatation
        /// <param name="productGuid">Product guid.</param>
        /// <param name="featureTag">Feature tag. This argument can be null.</param>
        void StartupLicensePopup(string productGuid, string featureTag)
        {
            VsPackageInfo package = GetPackage();

            // No package to license; nothing to show.
            if (package == null)
            {
                return;
            }

            Persister persister = package.GetPersister();

            bool hasLicense = persister.HasValidLicense();

            // A licensed product shows only the non-commercial notice and returns. No expiry,
            // trial or start-page handling runs after it.
            if (persister.IsProductLicensed())
            {
                MessageBox.Show(
                    package.GetOwnerWindow(), PackageResources.NonCommercialUse,
                    package.GetPackageTitle(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // The expired prompt is checked before the trial prompt, and each returns. So this
            // method opens at most one of those two windows per startup.
            bool showLicensePopup = persister.IsLicenseExpired();
            // The trial prompt needs a trial license that is not valid and at least one feature
            // popup enabled.
            bool showTrialPopup = persister.LicenseType == Persister.LicenseTypes.Trial && !hasLicense
                && package.HasAnyFeaturePopupsEnabled();

            if (showLicensePopup)
            {
                ActionWindow.Popup(package, null, false);
                return;
            }

            if (showTrialPopup)
            {
                ActionWindow.Popup(package, null, true);
                return;
            }
            
            // Check license time and start page settings...
            if (hasLicense)
            {
                if (persister.ExpiryDate != null)
                {
                    // License is within 14 days for expire and user have not been warned yet, show the license warning dialog.
                    if (((DateTime)persister.ExpiryDate - DateTime.UtcNow).TotalDays < 14 && !package.HasShownLicenseMsg())
                    {
                        ActionWindow.Popup(package, PackageResources.LicenseExpiresSoon, false);

                        package.SetShownLicenseMsg(true);
                    }
                }
            }

            if (hasLicense)
            {
                if (persister.ExpiryDate != null)
                {
                    // The start page is opened and focused when the license expired before the
                    // previous run, e.g. expiry on the 1st and last run on the 5th.
                    if (persister.ExpiryDate.Value < package.GetLastRunDate())
                    {
                        // License expiry date lies before the last run, show the start page.
                        this.OpenStartPageOnStartup = true;
                        this.FocusStartPageOnStartup = true;
                    }
                }
            }
        }

        /// <param name="productGuid">Product guid.</param>
        /// <param name="featureTag">Feature tag. This argument can be null.</param>
        void InvokedLicensePopup(string productGuid, string featureTag)
        {
            Guid guid         = new Guid(productGuid);
            // The result is null when the GUID is not registered. It is passed to the popup as is.
            VsPackageInfo? package = GetPackage(guid);

            ActionWindow.Popup(
                package,
                // Display info right message...
                ((featureTag != null) ? PackageResources.FreePerFileMsg : null),
                false);
        }

        void AddLicenseInformationImpl(object? package, string packageUrl, string[]? packagesGuids)
        {
            if (package == null) throw new ArgumentNullException("package");

            // Add license to services list.
            var info = new VsPackageInfo((Package)package, packageUrl);

            // It is not possible to have client vs packages without guid...
            Guid packageGuid = info.GetPackageGuid();
            // An empty GUID is rejected because packages are looked up and de-duplicated by GUID.
            if (packageGuid == Guid.Empty)
                throw new ArgumentException("Package guid must be non-empty GUID.", "package");
            // Duplicates are refused, so each GUID appears in the list at most once and
            // GetPackage(Guid) finds a single match.
            if (packages.FindIndex(p => p.GetPackageGuid() == packageGuid) != -1)
                throw new ArgumentException("Package already registered for licensing.", "package");

            // The package is added before its related list is checked. If a later check throws, it
            // stays registered, and relatives handled before the failing index already share its
            // persister.
            packages.Add(info);

            if (packagesGuids != null)
            {
                // Mark related packages...
                byte[] masterGuid = info.GetUserGuid();

                for (int i = 0; i < packagesGuids.Length; i++)
                {
                    // Each related entry must be a parsable GUID, or FormatException is thrown.
                    Guid guid = new Guid(packagesGuids[i]);
                    // Related packages must already be registered and carry the same user GUID as
                    // this package.
                    VsPackageInfo? relatedPackage = GetPackage(guid);

                    if (relatedPackage == null)
                        throw new ArgumentException(string.Format("Package in packagesGuids on index {0} is not registered.", i), "packagesGuids");
                    if (ArrayUtil.AreEqual(masterGuid, relatedPackage.GetUserGuid()) == false)
                        throw new ArgumentException(string.Format("Package in packagesGuids on index {0} has different user guid.", i), "packagesGuids");

                    // Related packages share the license persister of the package which added them.
                    relatedPackage.SetPersister(info.GetPersister());
                }
            }
        }

        VsPackageInfo? GetPackage(Guid guid)
        {
            return packages.Find(package => package.GetPackageGuid() == guid);
        }

        bool HasValidLicense(Guid guid)
        {
            VsPackageInfo? package = GetPackage(guid);
            // An unregistered GUID yields false rather than an exception.
            return package != null && package.GetPersister().HasLicense();
        }
        #endregion

        internal sealed class DteMainWindow : IWin32Window
        {
            private readonly int handle;

            public DteMainWindow(DTE dte)
            {
                if (dte == null) throw new ArgumentNullException("dte");

                // The window handle is kept as an int and widened to IntPtr on each read.
                handle = dte.MainWindow.HWnd;
            }

            public IntPtr Handle
            {
                get { return new IntPtr(handle); }
            }
        }
    }
}
