/*
 * Numeric command, menu and combo IDs for the package's commands, kept in one class so command
 * handlers can refer to them by name. They are grouped by kind. Menu IDs are int, while command
 * and combo IDs are uint.
 */
namespace PHP.Project
{
    internal class PkgCmdID
    {
        #region VSCT

        #region IDs

        public const uint cmdidListenForDebug = 0x0102;
        public const uint cmdidAbout = 0x0103;
        public const uint cmdidActivate = 0x0104;
        public const uint cmdidOpenProfiler = 0x0105;
        public const uint cmdidComposerWizard = 0x010e;
        /// <summary>
        /// This block of module commands covers the whole set (install missing, update all) and
        /// single selected packages (uninstall, install, update).
        /// </summary>
        public const uint cmdidInstallMissingModules = 0x0301;
        public const uint cmdidUpdateModules = 0x0302;
        public const uint cmdidUninstallModule = 0x0303;        // uninstall a specific selected package
        public const uint cmdidInstallModule = 0x0304;          // install a specific selected package
        public const uint cmdidUpdateModule = 0x0305;           // update a specific selected package

        public const int menuIdComposer = 0x3000;
        public const int menuIdTools = 0x2001;

        /// <summary>
        /// The current-environment combo comes as a pair: one ID for the combo itself and one for
        /// the list that fills it.
        /// </summary>
        public const uint comboIdCurrentEnvironment = 0x5004;
        public const uint comboIdCurrentEnvironmentList = 0x5005;

        #endregion IDs

        #endregion VSCT
    }
}
