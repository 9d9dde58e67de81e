namespace PHP.Project.ComposerUI {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class ComposerPackageInstallWindowResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ComposerPackageInstallWindowResources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PHP.Project.GUI.ComposerUI.ComposerPackageInstallWindowResources", typeof(ComposerPackageInstallWindowResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Abandoned package, perhaps {0}.
        /// </summary>
        public static string AbandonedMessage {
            get {
                return ResourceManager.GetString("AbandonedMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add to package.json.
        /// </summary>
        public static string AddToPackageJsonCheckboxLabel {
            get {
                return ResourceManager.GetString("AddToPackageJsonCheckboxLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add under:.
        /// </summary>
        public static string AddToPackageJsonLabel {
            get {
                return ResourceManager.GetString("AddToPackageJsonLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Author:.
        /// </summary>
        public static string AuthorLabel {
            get {
                return ResourceManager.GetString("AuthorLabel", resourceCulture);
            }
        }

        public static string CatalogUpdatedMessage {
            get {
                return ResourceManager.GetString("CatalogUpdatedMessage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Close.
        /// </summary>
        public static string CloseButtonContent {
            get {
                return ResourceManager.GetString("CloseButtonContent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date Published:.
        /// </summary>
        public static string DatePublishedLabel {
            get {
                return ResourceManager.GetString("DatePublishedLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to (default).
        /// </summary>
        public static string DefaultVersion {
            get {
                return ResourceManager.GetString("DefaultVersion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Installation Type.
        /// </summary>
        public static string DependencyTypeLabel {
            get {
                return ResourceManager.GetString("DependencyTypeLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Description:.
        /// </summary>
        public static string DescriptionLabel {
            get {
                return ResourceManager.GetString("DescriptionLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to For development.
        /// </summary>
        public static string DevTypeDevelopmentChoice {
            get {
                return ResourceManager.GetString("DevTypeDevelopmentChoice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Optional.
        /// </summary>
        public static string DevTypeOptionalChoice {
            get {
                return ResourceManager.GetString("DevTypeOptionalChoice", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Standard.
        /// </summary>
        public static string DevTypeStandardChoice {
            get {
                return ResourceManager.GetString("DevTypeStandardChoice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Homepage:.
        /// </summary>
        public static string HomepageLabel {
            get {
                return ResourceManager.GetString("HomepageLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Locally installed, version {0} ({1}).
        /// </summary>
        public static string InstalledLocallyMessage {
            get {
                return ResourceManager.GetString("InstalledLocallyMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Install.
        /// </summary>
        public static string InstallPackageButtonLabel {
            get {
                return ResourceManager.GetString("InstallPackageButtonLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to latest.
        /// </summary>
        public static string LatestVersion {
            get {
                return ResourceManager.GetString("LatestVersion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to License:.
        /// </summary>
        public static string LicensesLabel {
            get {
                return ResourceManager.GetString("LicensesLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Package not installed locally.
        /// </summary>
        public static string MissingLocallyMessage {
            get {
                return ResourceManager.GetString("MissingLocallyMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No package selected.
        /// </summary>
        public static string NoPackageSelectedLabel {
            get {
                return ResourceManager.GetString("NoPackageSelectedLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No packages found matching the search criteria.
        /// </summary>
        public static string NoResultsFoundMessage {
            get {
                return ResourceManager.GetString("NoResultsFoundMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Old package, version {0}, which is no longer supported. If installed, will definitely not be upgraded..
        /// </summary>
        public static string OldVersionMessage {
            get {
                return ResourceManager.GetString("OldVersionMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Options.
        /// </summary>
        public static string OptionsLabel {
            get {
                return ResourceManager.GetString("OptionsLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Other Composer arguments:.
        /// </summary>
        public static string OtherComposerArgumentsLabel {
            get {
                return ResourceManager.GetString("OtherComposerArgumentsLabel", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Refresh.
        /// </summary>
        public static string RefreshButtonContent {
            get {
                return ResourceManager.GetString("RefreshButtonContent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reset.
        /// </summary>
        public static string ResetOptionsButtonLabel {
            get {
                return ResourceManager.GetString("ResetOptionsButtonLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search for PHP packages:.
        /// </summary>
        public static string SearchForPackagesLabel {
            get {
                return ResourceManager.GetString("SearchForPackagesLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to [Search packages on Packagist.org]....
        /// </summary>
        public static string SearchPromptMessage {
            get {
                return ResourceManager.GetString("SearchPromptMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Requested version:.
        /// </summary>
        public static string SelectedVersionLabel {
            get {
                return ResourceManager.GetString("SelectedVersionLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Suggested replacement: {0}.
        /// </summary>
        public static string SuggestedReplacementMessage {
            get {
                return ResourceManager.GetString("SuggestedReplacementMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Install Package using Composer.
        /// </summary>
        public static string WindowTitle {
            get {
                return ResourceManager.GetString("WindowTitle", resourceCulture);
            }
        }
    }
}
