/*
 * Looks up localized text and objects for the PHP project in the "PHP.Project.Resources" resource
 * set, and makes that lookup usable by property-grid attributes. PHPSR keeps one shared
 * ResourceManager that is created on first use under a lock, and GetString, GetObject and
 * Resources all reach it through GetLoader. The string constants are resource keys whose values
 * equal their own names. They are passed to GetString directly, or through the two attributes,
 * which resolve the key when the display name or category is read.
 */
namespace PHP.Project {
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.Resources;
    using System.Threading;

    #pragma warning disable 1591

    internal sealed class PHPSR {
        
        /// <summary>
        /// Shared instance that stays null until the first GetLoader call, which assigns it once
        /// while holding the lock.
        /// </summary>
        private static PHPSR loader;
        
        private global::System.Resources.ResourceManager resources;

        internal PHPSR()
        {
            // The manager finds resources under this base name in this assembly and in its
            // satellite assemblies for the requested culture.
            resources = new global::System.Resources.ResourceManager("PHP.Project.Resources", typeof(PHPSR).Assembly);
        }

        /// <summary>
        /// Double-checked creation: the outer test skips the lock once the loader exists. The inner
        /// test stops two threads that both saw null from each building a separate loader.
        /// </summary>
        private static PHPSR GetLoader()
        {
            if (loader == null)
            {
                lock (InternalSyncObject)
                {
                    if (loader == null)
                    {
                        loader = new PHPSR();
                    }
                }
            }

            return loader;
        }

        /// <summary>
        /// Read on every lookup, so a later change to the thread's UI culture changes which
        /// language is returned.
        /// </summary>
        private static global::System.Globalization.CultureInfo Culture {
            get {
                return global::System.Globalization.CultureInfo.CurrentUICulture;
            }
        }

        public static global::System.Resources.ResourceManager Resources {
            get {
                return GetLoader().resources;
            }
        }

        /// <summary>
        /// The lookup uses the UI culture, while the formatting of the arguments uses
        /// CurrentCulture for numbers and dates. For example, a resource "{0} packages" with args
        /// {3} gives "3 packages". With no arguments the text is returned as stored, so any braces
        /// in it are not read as placeholders.
        /// </summary>
        public static string GetString(string name, params object[] args) {
            PHPSR resources = GetLoader();
            if (resources == null) return null;
            string res = resources.resources.GetString(name, PHPSR.Culture);

            if (args != null && args.Length > 0) {
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, res, args);
            } else {
                return res;
            }
        }

        /// <summary>
        /// The overload without arguments never formats, so the returned text keeps its braces.
        /// </summary>
        public static string GetString(string name) {
            PHPSR resources = GetLoader();
            if (resources == null) return null;
            return resources.resources.GetString(name, PHPSR.Culture);
        }
        
        /// <summary>
        /// Used for resources that are not strings; ResourceManager returns null when the name is
        /// not present.
        /// </summary>
        public static object GetObject(string name) {
            PHPSR resources = GetLoader();
            if (resources == null) return null;
            return resources.resources.GetObject(name, PHPSR.Culture);
        }

        #region Resource Strings

        /// <summary>
        /// Each key is built with nameof, so its value is its identifier, and renaming a constant
        /// also changes the key that must exist in the resource set.
        /// </summary>
        internal const string CategoryStatus = nameof(CategoryStatus);

        internal const string CategoryVersion = nameof(CategoryVersion);

        internal const string ComposerOutputPaneTitle = nameof(ComposerOutputPaneTitle);

        internal const string ComposerPackageAuthors = nameof(ComposerPackageAuthors);

        internal const string ComposerPackageAuthorsDescription = nameof(ComposerPackageAuthorsDescription);

        internal const string ComposerPackageDescription = nameof(ComposerPackageDescription);

        internal const string ComposerPackageDescriptionDescription = nameof(ComposerPackageDescriptionDescription);

        internal const string ComposerPackageInstallHelpMessage = nameof(ComposerPackageInstallHelpMessage);

        internal const string ComposerPackageIsDevDependency = nameof(ComposerPackageIsDevDependency);

        internal const string ComposerPackageIsDevDependencyDescription = nameof(ComposerPackageIsDevDependencyDescription);

        internal const string ComposerPackageIsListedInParentPackageJson = nameof(ComposerPackageIsListedInParentPackageJson);

        internal const string ComposerPackageIsListedInParentPackageJsonDescription = nameof(ComposerPackageIsListedInParentPackageJsonDescription);

        internal const string ComposerPackageIsMissing = nameof(ComposerPackageIsMissing);

        internal const string ComposerPackageIsMissingDescription = nameof(ComposerPackageIsMissingDescription);

        internal const string ComposerPackageIsSuggestedDependency = nameof(ComposerPackageIsSuggestedDependency);

        internal const string ComposerPackageIsSuggestedDependencyDescription = nameof(ComposerPackageIsSuggestedDependencyDescription);

        internal const string ComposerPackageIsReplaced = nameof(ComposerPackageIsReplaced);

        internal const string ComposerPackageIsReplacedDescription = nameof(ComposerPackageIsReplacedDescription);

        internal const string ComposerPackageKeywords = nameof(ComposerPackageKeywords);

        internal const string ComposerPackageKeywordsDescription = nameof(ComposerPackageKeywordsDescription);

        internal const string ComposerPackageName = nameof(ComposerPackageName);

        internal const string ComposerPackageNameDescription = nameof(ComposerPackageNameDescription);

        internal const string ComposerPackageNewVersionAvailable = nameof(ComposerPackageNewVersionAvailable);

        internal const string ComposerPackageNewVersionAvailableDescription = nameof(ComposerPackageNewVersionAvailableDescription);

        internal const string ComposerPackagePath = nameof(ComposerPackagePath);

        internal const string ComposerPackagePathDescription = nameof(ComposerPackagePathDescription);

        internal const string ComposerPackageRequestedVersionRange = nameof(ComposerPackageRequestedVersionRange);

        internal const string ComposerPackageRequestedVersionRangeDescription = nameof(ComposerPackageRequestedVersionRangeDescription);

        internal const string ComposerPackageVersion = nameof(ComposerPackageVersion);

        internal const string ComposerPackageVersionDescription = nameof(ComposerPackageVersionDescription);

        internal const string PropertiesClassComposer = nameof(PropertiesClassComposer);

        internal const string PropertiesClassGlobal = nameof(PropertiesClassGlobal);

        internal const string PropertiesClassGlobalPackage = nameof(PropertiesClassGlobalPackage);

        internal const string PropertiesClassGlobalSubPackage = nameof(PropertiesClassGlobalSubPackage);

        internal const string PropertiesClassLocalPackage = nameof(PropertiesClassLocalPackage);

        internal const string PropertiesClassLocalSubPackage = nameof(PropertiesClassLocalSubPackage);

        /// <summary>
        /// Lock target for GetLoader, created lazily by InternalSyncObject.
        /// </summary>
        private static object s_InternalSyncObject;

        private static object InternalSyncObject
        {
            get
            {
                if (s_InternalSyncObject == null)
                {
                    object obj = new object();
                    // CompareExchange stores obj only while the field is still null. When threads
                    // race, each builds an object, but only the first one is kept and all of them
                    // return that stored object, so every caller locks on the same instance.
                    Interlocked.CompareExchange(ref s_InternalSyncObject, obj, null);
                }
                return s_InternalSyncObject;
            }
        }

        /// <summary>プロダクト名</summary>
        internal static string ProductName => PHP.Project.Resources._110;

        #endregion
    }

    #region Attributes

    /// <summary>
    /// Stores a resource key rather than text, and resolves it each time DisplayName is read, using
    /// the UI culture that is current at that moment.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    sealed class PHPSRDisplayNameAttribute : DisplayNameAttribute {
        string _name;

        public PHPSRDisplayNameAttribute(string name) {
            _name = name;
        }

        /// <summary>
        /// Overriding this means the base class never supplies the name; a key missing from the
        /// resources yields null here.
        /// </summary>
        public override string DisplayName {
            get {
                return PHPSR.GetString(_name);
            }
        }
    }

    [AttributeUsage(global::System.AttributeTargets.All)]
    internal sealed class PHPSRCategoryAttribute : CategoryAttribute {

        public PHPSRCategoryAttribute(string category)
            : base(category) {
        }

        /// <summary>
        /// CategoryAttribute calls this with the key passed to the constructor when the category is
        /// first read. If this returns null, the key itself is shown as the category.
        /// </summary>
        protected override string GetLocalizedString(string value) {
            return PHPSR.GetString(value);
        }
    }

    #endregion
}
