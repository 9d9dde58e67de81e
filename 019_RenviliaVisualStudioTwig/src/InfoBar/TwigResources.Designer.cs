namespace Renvilia.VisualStudio.Twig.InfoBar
{
    /// <summary>
    ///   Provides access to a localizable resource.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class TwigResources
    {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal TwigResources()
        {
        }

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Renvilia.VisualStudio.Twig.InfoBar.TwigResources", typeof(TwigResources).Assembly);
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
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Don&apos;t show this message again.
        /// </summary>
        internal static string MarginDontShowAgain
        {
            get
            {
                return ResourceManager.GetString("MarginDontShowAgain", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Install PHP Tools for Twig....
        /// </summary>
        internal static string MarginInstall
        {
            get
            {
                return ResourceManager.GetString("MarginInstall", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to To unlock rich editing support for Twig syntax, please install PHP Tools for Twig..
        /// </summary>
        internal static string MarginMessage
        {
            get
            {
                return ResourceManager.GetString("MarginMessage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Shows the corresponding Twig file..
        /// </summary>
        internal static string TwigDesignerTooltip
        {
            get
            {
                return ResourceManager.GetString("TwigDesignerTooltip", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to No help topic is available.
        /// </summary>
        internal static string TwigHelpNotAvailable
        {
            get
            {
                return ResourceManager.GetString("TwigHelpNotAvailable", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Shows the generated PHP code for this Twig template..
        /// </summary>
        internal static string TwigPhpCodeTooltip
        {
            get
            {
                return ResourceManager.GetString("TwigPhpCodeTooltip", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The URL could not be opened..
        /// </summary>
        internal static string UrlCouldNotBeOpened
        {
            get
            {
                return ResourceManager.GetString("UrlCouldNotBeOpened", resourceCulture);
            }
        }
    }
}
