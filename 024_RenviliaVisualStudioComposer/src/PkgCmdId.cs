/*
 * Holds fixed numeric identifiers for commands and menus, grouped by numeric range, so other code
 * can refer to them by name.
 */
namespace Renvilia.VisualStudio.Composer
{
    internal class PkgCmdID
    {
        public const uint cmdidListenForDebug = 0x0102;
        public const uint cmdidAbout = 0x103;
        public const uint cmdidActivate = 0x0104;

        public const uint cmdidImportWizard = 0x10d;
        public const uint cmdidComposerWizard = 0x10e;
        public const uint cmdidNewProjectWizard = 0x10f;

        /// <summary>
        /// The module commands sit together in the 0x0301 to 0x0305 range.
        /// </summary>
        public const uint cmdidInstallMissingModules = 0x0301;
        public const uint cmdidUpdateModules = 0x0302;
        public const uint cmdidUninstallModule = 0x0303;
        public const uint cmdidInstallModule = 0x0304;
        public const uint cmdidUpdateModule = 0x0305;

        /// <summary>
        /// Menu identifiers are typed int, unlike the uint command identifiers above.
        /// </summary>
        public const int menuIdComposer = 0x3000;
        public const int menuIdTools = 0x2001;
    }
}
