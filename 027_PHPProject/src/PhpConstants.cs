namespace PHP.Project
{
    /// <summary>
    /// Constant strings used when working with Visual Studio objects. 
    /// </summary>
    internal static class PhpConstants
    {
        /// <summary>
        /// PLK: Minimum edition (lite, professional, experimental, ...)
        /// </summary>
        public const string PLKMinEdition = "standard";

        /// <summary>
        /// PLK: Product attributes
        /// </summary>
        public const string PLKCompanyName = "CONTOSO";
        public const string PLKProductName = "PHP Tools";
        public const string PLKProductVersion = "1.0";

        /// <summary>
        /// Resource ID containing embedded PLK license file.
        /// </summary>
        public const int PLKResourceID = 101;

        /// <summary>
        /// PhpEditorFactory maps a physical view with this exact, case-sensitive name to the
        /// default view.
        /// </summary>
        public const string LanguageName = "PHP";
        public const string FileExtension = ".php";
        public const string ProjFileExtension = ".phpproj";
        /// <summary>
        /// Entries are display name and pattern pairs separated by '\n'. The trailing '\n' ends the
        /// list, so keep it when adding entries.
        /// </summary>
        public const string ProjectFileFilter = "PHP Project File (*.phpproj)\n*.phpproj\nAll Files (*.*)\n*.*\n";
        internal const string AppDesignerFolder = "Properties";
        internal const int AppDesignerFolderSortOrderNode = 110;

        internal const int IconIfForSplashScreen = 300;
        internal const int IconIdForAboutBox = 400;

        internal const string ShellFileAssociationsPhpProgId = "VisualStudio.php.17.0";
        internal const string ShellFileAssociationsPhpprojProgId = "VisualStudio.phpproj.17.0";
        public const string InterpreterArguments = "InterpreterArguments";
        public const string SubPath = "SubPath";

        /// <summary>
        /// Name of an environment variable. Keep it in sync with whatever reads it.
        /// </summary>
        public const string PhpToolsProcessIdEnvironmentVariable = "PHPVS_PID";

        /// <summary>
        /// Issue Tracker URL
        /// </summary>
        public static string IssueTrackerUrl = @"http://support.contoso.example/viewforum.php?f=21&sid=f6c96b141acad6c14b1a4846fe26f875";
    }
}
