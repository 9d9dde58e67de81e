namespace PHP.Project.GUI.Resources {
    using System;


    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class WizardDialogResources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal WizardDialogResources() {
        }

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PHP.Project.GUI.Resources.WizardDialogResources", typeof(WizardDialogResources).Assembly);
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
        ///   Looks up a localized string similar to New PHP Project from Remote Server.
        /// </summary>
        internal static string FromRemoteTitle {
            get {
                return ResourceManager.GetString("FromRemoteTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to New PHP Project.
        /// </summary>
        internal static string NewProjectWizardTitle {
            get {
                return ResourceManager.GetString("NewProjectWizardTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Local Folder.
        /// </summary>
        internal static string RemoteLocalPageTitle {
            get {
                return ResourceManager.GetString("RemoteLocalPageTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Select the local folder that the files of the remote server are downloaded to.
        /// </summary>
        internal static string RemoteLocationHelpText {
            get {
                return ResourceManager.GetString("RemoteLocationHelpText", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to &lt;New Profile...&gt;.
        /// </summary>
        internal static string RemoteProfileNewLabel {
            get {
                return ResourceManager.GetString("RemoteProfileNewLabel", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Select the folder that contains the PHP code.
        /// </summary>
        internal static string SelectPHPCodeHelpText {
            get {
                return ResourceManager.GetString("SelectPHPCodeHelpText", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Source.
        /// </summary>
        internal static string SourcePageTitle {
            get {
                return ResourceManager.GetString("SourcePageTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to New PHP Project from Existing Code.
        /// </summary>
        internal static string WindowTitle {
            get {
                return ResourceManager.GetString("WindowTitle", resourceCulture);
            }
        }
    }
}
