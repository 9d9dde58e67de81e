using System;
using PHP.VisualStudio.Language.Immutable;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// Licence checks of the debugger. They stay in force: without the licensing service or
    /// without a licence of the product, the check fails and the user is shown the product dialog.
    /// </summary>
    public static class LicensingUtils
    {
        /// <summary>
        /// True when the product (by default the PHP tools package) is licensed; otherwise the
        /// product dialog is shown for the "debug" feature and false is returned.
        /// </summary>
        public static bool DemandDebuggerLicense(string productGuid = Constants.PhpToolsPkgGuidString)
        {
            var licensing = Services.ILicensingService;
            if (licensing == null)
            {
                return false;
            }

            var guid = new Guid(productGuid);
            if (licensing.Contains(guid))
            {
                return true;
            }

            licensing.PopupProductDialog(guid, "debug");
            return false;
        }

        /// <summary>
        /// Whether the product of the given GUID is licensed; false without the licensing service.
        /// </summary>
        public static bool HasLicense(this ILicensingService licensing, string productGuid)
        {
            return licensing != null && licensing.Contains(new Guid(productGuid));
        }

        /// <summary>
        /// Shows the product dialog of the given GUID, opened at the feature.
        /// </summary>
        public static void PopupProductWindow(this ILicensingService licensing, string productGuid, string featureTag)
        {
            licensing?.PopupProductDialog(new Guid(productGuid), featureTag);
        }
    }
}
