namespace PHP.Project
{
    /// <summary>
    /// Command and menu Ids.
    /// </summary>
    internal class PkgCmdID
    {
        // Debug commands
        public const uint cmdidListenForDebug  = 0x102;

        // Information command
        public const uint cmdidAbout = 0x103;
        public const uint cmdidActivate = 0x104;

        // Wizards commands
        public const uint cmdidImportWizard = 0x10d;
        /// <summary>
        /// The wizards raise these ids, cast to int, under BaseWizard.GuidPhpProjectCmdSetString.
        /// </summary>
        public const uint cmdidComposerWizard = 0x10e;
        public const uint cmdidNewProjectWizard = 0x10f;

        // Composer command
        public const uint cmdidInstallMissingModules = 0x301;
        public const uint cmdidUpdateModules = 0x302;
        public const uint cmdidUninstallModule = 0x303;
        public const uint cmdidInstallModule = 0x304;
        /// <summary>
        /// When a project is being added, the wizards send this as the option field in place of
        /// 217.
        /// </summary>
        public const uint cmdidUpdateModule = 0x305;

        // MenuIds
        public const int menuIdComposer = 0x3000;
        public const int menuIdTools = 0x2001;
    };
}
