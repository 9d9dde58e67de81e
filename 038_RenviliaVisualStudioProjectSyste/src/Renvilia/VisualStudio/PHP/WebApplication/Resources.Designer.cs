namespace Renvilia.VisualStudio.PHP.WebApplication
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Renvilia.VisualStudio.PHP.WebApplication.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string AskConfigureIisExpressBinding {
            get {
                return ResourceManager.GetString("AskConfigureIisExpressBinding", resourceCulture);
            }
        }

        internal static string CurrentPageOutOfProjectDir {
            get {
                return ResourceManager.GetString("CurrentPageOutOfProjectDir", resourceCulture);
            }
        }
        internal static string iisexpressInvalidProjectUrl {
            get {
                return ResourceManager.GetString("iisexpressInvalidProjectUrl", resourceCulture);
            }
        }

        internal static string iisexpressNoPhpException {
            get {
                return ResourceManager.GetString("iisexpressNoPhpException", resourceCulture);
            }
        }

        internal static string iisexpressNotFoundException {
            get {
                return ResourceManager.GetString("iisexpressNotFoundException", resourceCulture);
            }
        }

        internal static string iisexpressNotFoundForSiteException {
            get {
                return ResourceManager.GetString("iisexpressNotFoundForSiteException", resourceCulture);
            }
        }

        internal static string iisexpressNotInstalledException {
            get {
                return ResourceManager.GetString("iisexpressNotInstalledException", resourceCulture);
            }
        }

        internal static string iisexpressPHPInstallFail {
            get {
                return ResourceManager.GetString("iisexpressPHPInstallFail", resourceCulture);
            }
        }

        internal static string iisexpressVirtualDirNotCreatedException {
            get {
                return ResourceManager.GetString("iisexpressVirtualDirNotCreatedException", resourceCulture);
            }
        }

        internal static string InvalidAddressUrl {
            get {
                return ResourceManager.GetString("InvalidAddressUrl", resourceCulture);
            }
        }
        internal static string NewPublishProfile_ComboItem {
            get {
                return ResourceManager.GetString("NewPublishProfile_ComboItem", resourceCulture);
            }
        }

        internal static string NoPublishProfileDefinedError {
            get {
                return ResourceManager.GetString("NoPublishProfileDefinedError", resourceCulture);
            }
        }

        internal static string OnlyHTTPSchemeAllowed {
            get {
                return ResourceManager.GetString("OnlyHTTPSchemeAllowed", resourceCulture);
            }
        }

        internal static string PHPDevServerConfigChanged {
            get {
                return ResourceManager.GetString("PHPDevServerConfigChanged", resourceCulture);
            }
        }

        internal static string Project_BrowserNotLaunched {
            get {
                return ResourceManager.GetString("Project_BrowserNotLaunched", resourceCulture);
            }
        }

        internal static string Project_Cancel {
            get {
                return ResourceManager.GetString("Project_Cancel", resourceCulture);
            }
        }

        internal static string Project_CantFindlexplore {
            get {
                return ResourceManager.GetString("Project_CantFindlexplore", resourceCulture);
            }
        }

        internal static string Project_MultipleBrowsersMenuText {
            get {
                return ResourceManager.GetString("Project_MultipleBrowsersMenuText", resourceCulture);
            }
        }

        internal static string Project_MultipleBrowsersMenuText2 {
            get {
                return ResourceManager.GetString("Project_MultipleBrowsersMenuText2", resourceCulture);
            }
        }
        internal static string ProjectUrlNotSet {
            get {
                return ResourceManager.GetString("ProjectUrlNotSet", resourceCulture);
            }
        }

        internal static string StartupOptions {
            get {
                return ResourceManager.GetString("StartupOptions", resourceCulture);
            }
        }

        internal static string StartWebHasToBeInWebRoot {
            get {
                return ResourceManager.GetString("StartWebHasToBeInWebRoot", resourceCulture);
            }
        }

        internal static string UnableToStartDebugging {
            get {
                return ResourceManager.GetString("UnableToStartDebugging", resourceCulture);
            }
        }

        internal static string WaitForPageWithoutDebugError {
            get {
                return ResourceManager.GetString("WaitForPageWithoutDebugError", resourceCulture);
            }
        }
    }
}
