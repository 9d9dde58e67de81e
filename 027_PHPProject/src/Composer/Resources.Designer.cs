namespace PHP.Project.Composer {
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
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PHP.Project.Composer.Resources", typeof(Resources).Assembly);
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
        ///   Looks up a localized string similar to Status.
        /// </summary>
        internal static string CategoryStatus {
            get {
                return ResourceManager.GetString("CategoryStatus", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Version.
        /// </summary>
        internal static string CategoryVersion {
            get {
                return ResourceManager.GetString("CategoryVersion", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Authors.
        /// </summary>
        internal static string ComposerPackageAuthors {
            get {
                return ResourceManager.GetString("ComposerPackageAuthors", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The authors of the package.
        /// </summary>
        internal static string ComposerPackageAuthorsDescription {
            get {
                return ResourceManager.GetString("ComposerPackageAuthorsDescription", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Description.
        /// </summary>
        internal static string ComposerPackageDescription {
            get {
                return ResourceManager.GetString("ComposerPackageDescription", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The description of the package.
        /// </summary>
        internal static string ComposerPackageDescriptionDescription {
            get {
                return ResourceManager.GetString("ComposerPackageDescriptionDescription", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Development Dependency.
        /// </summary>
        internal static string ComposerPackageIsDevDependency {
            get {
                return ResourceManager.GetString("ComposerPackageIsDevDependency", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Whether the package is a development dependency (require-dev).
        /// </summary>
        internal static string ComposerPackageIsDevDependencyDescription {
            get {
                return ResourceManager.GetString("ComposerPackageIsDevDependencyDescription", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Listed in composer.json.
        /// </summary>
        internal static string ComposerPackageIsListedInParentPackageJson {
            get {
                return ResourceManager.GetString("ComposerPackageIsListedInParentPackageJson", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Whether the package is listed in the parent composer.json.
        /// </summary>
        internal static string ComposerPackageIsListedInParentPackageJsonDescription {
            get {
                return ResourceManager.GetString("ComposerPackageIsListedInParentPackageJsonDescription", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Missing.
        /// </summary>
        internal static string ComposerPackageIsMissing {
            get {
                return ResourceManager.GetString("ComposerPackageIsMissing", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Whether the package is listed but not installed.
        /// </summary>
        internal static string ComposerPackageIsMissingDescription {
            get {
                return ResourceManager.GetString("ComposerPackageIsMissingDescription", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Replaced.
        /// </summary>
        internal static string ComposerPackageIsReplaced {
            get {
                return ResourceManager.GetString("ComposerPackageIsReplaced", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Whether another package replaces this one.
        /// </summary>
        internal static string ComposerPackageIsReplacedDescription {
            get {
                return ResourceManager.GetString("ComposerPackageIsReplacedDescription", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Suggested Dependency.
        /// </summary>
        internal static string ComposerPackageIsSuggestedDependency {
            get {
                return ResourceManager.GetString("ComposerPackageIsSuggestedDependency", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Whether the package is only suggested.
        /// </summary>
        internal static string ComposerPackageIsSuggestedDependencyDescription {
            get {
                return ResourceManager.GetString("ComposerPackageIsSuggestedDependencyDescription", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Keywords.
        /// </summary>
        internal static string ComposerPackageKeywords {
            get {
                return ResourceManager.GetString("ComposerPackageKeywords", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The keywords of the package.
        /// </summary>
        internal static string ComposerPackageKeywordsDescription {
            get {
                return ResourceManager.GetString("ComposerPackageKeywordsDescription", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Name.
        /// </summary>
        internal static string ComposerPackageName {
            get {
                return ResourceManager.GetString("ComposerPackageName", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The name of the package.
        /// </summary>
        internal static string ComposerPackageNameDescription {
            get {
                return ResourceManager.GetString("ComposerPackageNameDescription", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Path.
        /// </summary>
        internal static string ComposerPackagePath {
            get {
                return ResourceManager.GetString("ComposerPackagePath", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The folder the package is installed in.
        /// </summary>
        internal static string ComposerPackagePathDescription {
            get {
                return ResourceManager.GetString("ComposerPackagePathDescription", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Requested Version.
        /// </summary>
        internal static string ComposerPackageRequestedVersionRange {
            get {
                return ResourceManager.GetString("ComposerPackageRequestedVersionRange", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The version constraint that the parent composer.json requests.
        /// </summary>
        internal static string ComposerPackageRequestedVersionRangeDescription {
            get {
                return ResourceManager.GetString("ComposerPackageRequestedVersionRangeDescription", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Version.
        /// </summary>
        internal static string ComposerPackageVersion {
            get {
                return ResourceManager.GetString("ComposerPackageVersion", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The version of the package.
        /// </summary>
        internal static string ComposerPackageVersionDescription {
            get {
                return ResourceManager.GetString("ComposerPackageVersionDescription", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Composer Package Properties.
        /// </summary>
        internal static string PropertiesClassLocalPackage {
            get {
                return ResourceManager.GetString("PropertiesClassLocalPackage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Composer Sub-package Properties.
        /// </summary>
        internal static string PropertiesClassLocalSubPackage {
            get {
                return ResourceManager.GetString("PropertiesClassLocalSubPackage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to (none).
        /// </summary>
        internal static string RequestedVersionRangeNone {
            get {
                return ResourceManager.GetString("RequestedVersionRangeNone", resourceCulture);
            }
        }
    }
}
