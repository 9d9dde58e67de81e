namespace PHP.Project {
    using System;


    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PHP.Project.Resources", typeof(Resources).Assembly);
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
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to About PHP Tools...
        /// </summary>
        internal static string AboutMenuText {
            get {
                return ResourceManager.GetString("AboutMenuText", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Composer.
        /// </summary>
        internal static string ComposerOutputPaneTitle {
            get {
                return ResourceManager.GetString("ComposerOutputPaneTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The package list could not be loaded.
        /// </summary>
        internal static string ComposerRepositoryLoadFailed {
            get {
                return ResourceManager.GetString("ComposerRepositoryLoadFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Loading the package list...
        /// </summary>
        internal static string ComposerRepositoryLoading {
            get {
                return ResourceManager.GetString("ComposerRepositoryLoading", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Running Composer...
        /// </summary>
        internal static string ComposerStatusExecuting {
            get {
                return ResourceManager.GetString("ComposerStatusExecuting", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Running Composer (errors reported)...
        /// </summary>
        internal static string ComposerStatusExecutingErrors {
            get {
                return ResourceManager.GetString("ComposerStatusExecutingErrors", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Running Composer ({0} commands queued)...
        /// </summary>
        internal static string ComposerStatusExecutingQueued {
            get {
                return ResourceManager.GetString("ComposerStatusExecutingQueued", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Running Composer ({0} commands queued, errors reported)...
        /// </summary>
        internal static string ComposerStatusExecutingQueuedErrors {
            get {
                return ResourceManager.GetString("ComposerStatusExecutingQueuedErrors", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Ready.
        /// </summary>
        internal static string ComposerStatusReady {
            get {
                return ResourceManager.GetString("ComposerStatusReady", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Ready (the last command reported errors).
        /// </summary>
        internal static string ComposerStatusReadyWithErrors {
            get {
                return ResourceManager.GetString("ComposerStatusReadyWithErrors", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The project could not be created: an error of type {0} occurred. See the activity log for ...
        /// </summary>
        internal static string ErrorImportWizardException {
            get {
                return ResourceManager.GetString("ErrorImportWizardException", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The project could not be created: access to the target folder was denied.
        /// </summary>
        internal static string ErrorImportWizardUnauthorizedAccess {
            get {
                return ResourceManager.GetString("ErrorImportWizardUnauthorizedAccess", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to [from metadata].
        /// </summary>
        internal static string FromMetadataCaption {
            get {
                return ResourceManager.GetString("FromMetadataCaption", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to This version of Visual Studio does not support the HTML editor for PHP files; PHP files op...
        /// </summary>
        internal static string HTMLEditorNotSupported {
            get {
                return ResourceManager.GetString("HTMLEditorNotSupported", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to &lt;html&gt;&lt;head&gt;&lt;title&gt;Import report: {0}&lt;/title&gt;&lt;/head&gt;&lt;body&gt;&lt;h1&gt;{6} Import of {0}&lt;/h1&gt;&lt;p&gt;Pro...
        /// </summary>
        internal static string ImportReport {
            get {
                return ResourceManager.GetString("ImportReport", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to &lt;tr&gt;&lt;td&gt;{0}&lt;/td&gt;&lt;td&gt;{1}&lt;/td&gt;&lt;td&gt;{2}&lt;/td&gt;&lt;/tr&gt;.
        /// </summary>
        internal static string ImportReportCell {
            get {
                return ResourceManager.GetString("ImportReportCell", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Please wait while the project is created...
        /// </summary>
        internal static string ImportWizardStartingWait {
            get {
                return ResourceManager.GetString("ImportWizardStartingWait", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to PHP was not found. Install PHP or select a PHP interpreter to run Composer.
        /// </summary>
        internal static string PhpNotFound {
            get {
                return ResourceManager.GetString("PhpNotFound", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Creating the project {0}...
        /// </summary>
        internal static string StatusCreateProjectWizardStarting {
            get {
                return ResourceManager.GetString("StatusCreateProjectWizardStarting", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The project could not be created.
        /// </summary>
        internal static string StatusImportWizardError {
            get {
                return ResourceManager.GetString("StatusImportWizardError", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Starting the import wizard...
        /// </summary>
        internal static string StatusImportWizardStarting {
            get {
                return ResourceManager.GetString("StatusImportWizardStarting", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Project creation was cancelled.
        /// </summary>
        internal static string StatusProjectCreationCancelled {
            get {
                return ResourceManager.GetString("StatusProjectCreationCancelled", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to PHP Tools.
        /// </summary>
        internal static string _110 {
            get {
                return ResourceManager.GetString("_110", resourceCulture);
            }
        }
    }
}
