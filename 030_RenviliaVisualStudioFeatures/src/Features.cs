using System;
using System.Collections.Generic;
using Renvilia.VisualStudio.Resources;

namespace Renvilia.VisualStudio.Features
{
    /// <summary>
    /// Determines the minimum license required to use a feature.
    /// </summary>
    [Flags]
    public enum LicenseFeatureLevel : uint
    {
        /// <summary>
        /// Visual Studio Community: best for open-source projects, classroom learning, and individual learning.
        /// </summary>
        Community = 1,

        /// <summary>
        /// Visual Studio IDE: available to students, open-source contributors, individual users, and academic research.
        /// </summary>
        Personal = 2,

        /// <summary>
        /// Professional, Enterprise or Test Professional editions.
        /// </summary>
        Commercial = 4,

        /// <summary>
        /// Available for 30 days.
        /// </summary>
        /// <see cref="https://visualstudio.microsoft.com/vs/trial/"/>
        Trial = 8,

        /// <summary>
        /// VSCode version.
        /// </summary>
        VSCode = 16,

        /// <summary>
        /// Activated by verified license data in the language server.
        /// </summary>
        Commercial0002 = 32,

        /// <summary>
        /// The language server running outside VS Code.
        /// </summary>
        StandaloneLSP = 64,

        /// <summary>
        /// Language server features that need verified license data.
        /// </summary>
        AiFeatures = Commercial0002,

        /// <summary>
        /// Language server features of the paid plan.
        /// </summary>
        ProgramPlus = Commercial0002,

        /// <summary>
        /// Level of the features of the PHP language server that require a license.
        /// </summary>
        ProgramZend = Commercial0002,

        /// <summary>
        /// No level.
        /// </summary>
        None = 0,

        /// <summary>
        /// The levels that make a feature free (a free edition has it).
        /// </summary>
        FreeMask = Community | VSCode,

        /// <summary>
        /// This feature is available for all users.
        /// </summary>
        Free = Community | Personal | Commercial | Trial | VSCode,

        /// <summary>
        /// This feature is available for Personal, Commercial and Trial license.
        /// </summary>
        Paid = Commercial | Personal | Trial,
    }

    /// <summary>
    /// Helpers for querying the flag set of a feature's availability.
    /// </summary>
    public static class LicenseFeatureLevelExtensions
    {
        /// <summary>
        /// True when the Community bit is among the flags, so Free features report true and Paid
        /// ones, which leave that bit out, report false.
        /// </summary>
        public static bool IsCommunity(this LicenseFeatureLevel availability) => (availability & LicenseFeatureLevel.Community) != 0;
    }

    /// <summary>
    /// Identifies a feature.
    /// </summary>
    /// <remarks>
    /// Provides metadata:
    /// - Supported license editions;
    /// - Friendly name.
    /// </remarks>
    [System.Diagnostics.DebuggerDisplay("{Tag,nq} ({DisplayLicenseCategory})")]
    public struct PhpFeature : IEquatable<PhpFeature>
    {
        /// <summary>
        /// Tag used to identify the feature.
        /// </summary>
        public string Tag { get; }

        /// <summary>
        /// User friendly name of the feature, localized.
        /// </summary>
        public string DisplayName => Localize(Tag);

        /// <summary>
        /// Gets description indicating whether the feature is available for free (Community Edition developers) or paid (Professional Edition developers).
        /// </summary>
        public string DisplayLicenseCategory => LicenseFeatureLevelExtensions.IsCommunity(this.Availability) ? Licensing.FreeFeature : Licensing.PaidFeature;

        /// <summary>
        /// License required to use the feature.
        /// </summary>
        public LicenseFeatureLevel Availability { get; }

        /// <summary>
        /// The URI of the web page associated with this feature.
        /// </summary>
        public string Uri { get; }

        /// <summary>
        /// Gets value indicating whether the feature has been initialized.
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(Tag);

        /// <summary>
        /// Features built this way get a search link in place of a dedicated page. The delegated
        /// constructor first stores a null Uri, which this body then overwrites.
        /// </summary>
        internal PhpFeature(string tag, LicenseFeatureLevel availability)
            : this(tag, null, availability)
        {
            // UrlEncode escapes the spaces and the colon of the query, so the tag and the site
            // filter become one query parameter.
            Uri = "https://www.google.com/search?q=" + System.Net.WebUtility.UrlEncode(tag + " site:docs.tools.example");
        }

        /// <summary>
        /// A null tag is rejected here, but the default struct value still has a null Tag. IsValid
        /// exists to tell that case apart.
        /// </summary>
        public PhpFeature(string tag, string uri, LicenseFeatureLevel availability)
        {
            Tag = tag ?? throw new ArgumentNullException(nameof(tag));
            Uri = uri;
            Availability = availability;
        }

        /// <summary>
        /// A feature with a short description of what it does.
        /// </summary>
        public PhpFeature(string tag, string uri, LicenseFeatureLevel availability = LicenseFeatureLevel.Free, string description = null)
            : this(tag, uri, availability)
        {
            Description = description;
        }

        /// <summary>
        /// Short description of the feature, if any.
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// Tries to get the resource with feature title.
        /// </summary>
        static string Localize(string tag)
        {
            // Callers reach this only through DisplayName, so a default or empty feature throws
            // here instead of returning text.
            if (string.IsNullOrEmpty(tag)) throw new ArgumentException("empty", nameof(tag));

            // A resource entry, when present, wins over the generated name, which lets a localized
            // title override the split form.
            var s = Resources.Features.ResourceManager.GetString(tag);
            if (s != null)
            {
                return s;
            }

            // translate probably missing InvariantName to a display name
            // "VisualStudioWindow" -> "Visual Studio Window"

            var sb = new System.Text.StringBuilder(tag.Length + 1);

            // A space goes before an uppercase letter only when the previous character is
            // lowercase or a digit. Runs of capitals stay together: "PHPUnitExplorer" gives
            // "PHPUnit Explorer" and "F1Help" gives "F1 Help".
            for (int i = 0; i < tag.Length; i++)
            {
                var c = tag[i];
                if (char.IsUpper(c))
                {
                    if (i > 0)
                    {
                        var p = tag[i - 1];
                        if (char.IsLower(p) || char.IsNumber(p))
                        {
                            sb.Append(' ');
                        }
                    }

                    sb.Append(c);
                }
                else
                {
                    sb.Append(c);
                }
            }

            // Restores the acronym after splitting, e.g. "PhpProjectSystem" -> "Php Project
            // System" -> "PHP Project System". A tag ending in "Php" has no trailing space and is
            // left as it is.
            sb.Replace("Php ", "PHP ");

            return sb.ToString();
        }

        // IEquatable<PhpFeature>

        public bool Equals(PhpFeature other) => Tag == other.Tag;

        /// <summary>
        /// The hash ignores case, but Equals uses ordinal ==, so tags differing only in case hash
        /// alike and still compare unequal. A null Tag hashes as empty so the default value does
        /// not throw.
        /// </summary>
        public override int GetHashCode() => StringComparer.InvariantCultureIgnoreCase.GetHashCode(Tag ?? string.Empty);

        /// <summary>
        /// Boxed non-PhpFeature values and null are never equal.
        /// </summary>
        public override bool Equals(object obj) => (obj is PhpFeature) ? Equals((PhpFeature)obj) : false;
    }

    /// <summary>
    /// List of features we want to track.
    /// </summary>
    public static class KnownPhpFeatures
    {
        #region Free Community

        /// <summary>
        /// Every public static PhpFeature field in this class is picked up by reflection in
        /// CreateMapping, so adding a field here is enough to make it known. The grouping under the
        /// region names does not decide availability; the LicenseFeatureLevel argument does, and
        /// several entries under "Paid" pass Free.
        /// </summary>
        public static PhpFeature
        // Intellisense
            CodeCompletion = new PhpFeature("CodeCompletion", "https://docs.tools.example/vs/editor/code-completion", LicenseFeatureLevel.Free),
            SignatureHelp = new PhpFeature("SignatureHelp", "https://blog.tools.example/2021/php-tooltips-visual-studio", LicenseFeatureLevel.Free),
            ToolTip = new PhpFeature("ToolTip", "https://blog.tools.example/2021/php-tooltips-visual-studio", LicenseFeatureLevel.Free),
            // Project
            Debugging = new PhpFeature("Debugging", "https://docs.tools.example/vs/debugging", LicenseFeatureLevel.Personal | LicenseFeatureLevel.Commercial | LicenseFeatureLevel.Trial | LicenseFeatureLevel.VSCode),
            ProjectWizard = new PhpFeature("ProjectWizard", "https://docs.tools.example/vs/project/new-project", LicenseFeatureLevel.Free),
            PhpProjectSystem = new PhpFeature("PhpProjectSystem", "https://docs.tools.example/vs/navigation/solution-explorer", LicenseFeatureLevel.Free),
            ProjectEvents = new PhpFeature("ProjectEvents", "https://docs.tools.example/vs/project/project-events", LicenseFeatureLevel.Free),
            PhpValidation = new PhpFeature("PhpValidation", "https://docs.tools.example/vs/project/setup", LicenseFeatureLevel.Free),
            // Navigation
            NavigationBar = new PhpFeature("NavigationBar", "https://docs.tools.example/vs/navigation/navigation-bar", LicenseFeatureLevel.Free),
            GoToDefinition = new PhpFeature("GoToDefinition", "https://docs.tools.example/vs/navigation/f12-gotodef", LicenseFeatureLevel.Free),
            // Other
            PhpDoc = new PhpFeature("PhpDoc", "https://docs.tools.example/vs/editor/phpdoc", LicenseFeatureLevel.Free),
            CustomFileExtensions = new PhpFeature("CustomFileExtensions", "https://docs.tools.example/vs", LicenseFeatureLevel.Free),
            PeekWindow = new PhpFeature("PeekWindow", LicenseFeatureLevel.Free),
            ErrorsDetection = new PhpFeature("ErrorsDetection", "https://docs.tools.example/vs/code%20validation/configuration", LicenseFeatureLevel.Free),
            CodeSnippets = new PhpFeature("CodeSnippets", "https://docs.tools.example/vs/editor/snippets", LicenseFeatureLevel.Free),
            CodeFormatting = new PhpFeature("CodeFormatting", "https://docs.tools.example/vs/editor/formatting", LicenseFeatureLevel.Free),
            CustomizableFormatting = new PhpFeature("CustomizableFormatting", "https://docs.tools.example/vs/editor/formatting", LicenseFeatureLevel.Paid),
            SmartIndent = new PhpFeature("SmartIndent", "https://docs.tools.example/vs/editor/smart-indent", LicenseFeatureLevel.Free),
            F1Help = new PhpFeature("F1Help", "https://docs.tools.example/vs/navigation/f1-help", LicenseFeatureLevel.Free),
            ClassView = new PhpFeature("ClassView", "https://docs.tools.example/vs/navigation/class-view", LicenseFeatureLevel.Free);

        #endregion

        #region Paid

        /// <summary>
        /// These fields are declared after the ones above. The static initializers run in textual
        /// order, so s_features, declared further down, is built only after all of them are set.
        /// </summary>
        public static PhpFeature
            // Intellisense
            Refactoring = new PhpFeature("Refactoring", "https://www.tools.example/features#refactoring", LicenseFeatureLevel.Paid),

            CodeActions = new PhpFeature("CodeActions", "https://docs.tools.example/vs/editor/suggestions", LicenseFeatureLevel.Paid),

            AutoImport = new PhpFeature("AutoImport", "https://docs.tools.example/vs/editor/auto-import", LicenseFeatureLevel.Paid),

            CodeLens = new PhpFeature("CodeLens", "https://blog.tools.example/2022/php-tools-visual-studio-june-2022", LicenseFeatureLevel.Paid),

            DebugInlines = new PhpFeature("DebugInlines", "https://blog.tools.example/2022/php-visual-studio-debug-inlines", LicenseFeatureLevel.Paid),

            InlayHints = new PhpFeature("InlayHints", LicenseFeatureLevel.Free),
            // Other
            RegExEditor = new PhpFeature("RegExEditor", "https://docs.tools.example/vs/editor/regex", LicenseFeatureLevel.Free),

            ComposerUI = new PhpFeature("ComposerUI", "https://docs.tools.example/vs/project/composer", LicenseFeatureLevel.Free),
            ComposeLens = new PhpFeature("ComposeLens", "https://docs.tools.example/vs/editor/code-completion", LicenseFeatureLevel.Free),
            HighlightToDo = new PhpFeature("HighlightToDo", "https://docs.tools.example/vs/editor/syntax-highlighting#todo-highlighting", LicenseFeatureLevel.Free),
            IntelliPHP = new PhpFeature("IntelliPHP", "https://docs.tools.example/vs/editor/", LicenseFeatureLevel.Paid),
            RemoteExplorer = new PhpFeature("RemoteExplorer", "https://docs.tools.example/vs/project/remote-explorer", LicenseFeatureLevel.Free),
            Publish = new PhpFeature("Publish", "https://docs.tools.example/vs/project/remote-explorer", LicenseFeatureLevel.Paid),
            Profiler = new PhpFeature("Profiler", LicenseFeatureLevel.Free),
            PHPUnitExplorer = new PhpFeature("PHPUnitExplorer", "https://docs.tools.example/vs/testing/test-explorer", LicenseFeatureLevel.Paid);

        #endregion

        /// <summary>
        /// Mapping of feature tag names to feature definitions.
        /// Tag is case insensitive.
        /// </summary>
        static readonly Dictionary<string, PhpFeature> s_features = CreateMapping();

        /// <summary>
        /// Resolves the feature from its tag name.
        /// </summary>
        /// <returns>Whether the feature has been found.</returns>
        public static bool TryGetFeatureByTagName(string tag, out PhpFeature feature) => s_features.TryGetValue(tag ?? string.Empty, out feature);

        /// <summary>
        /// Enumerates all known features.
        /// </summary>
        public static IEnumerable<PhpFeature> EnumerateFeatures() => s_features.Values;

        /// <summary>
        /// Must run after all feature fields are initialized. s_features is declared after them, so
        /// the ordering holds as long as it stays below the last feature field.
        /// </summary>
        static Dictionary<string, PhpFeature> CreateMapping()
        {
            // Only public static fields are considered, so a private or instance PhpFeature is
            // never registered.
            var fields = typeof(KnownPhpFeatures).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            // Keys ignore case, so "codecompletion" resolves to CodeCompletion. The field count is
            // only a capacity hint.
            var mapping = new Dictionary<string, PhpFeature>(fields.Length, StringComparer.InvariantCultureIgnoreCase);

            foreach (var field in fields)
            {
                if (field.FieldType == typeof(PhpFeature))
                {
                    var value = field.GetValue(null);
                    if (value is PhpFeature feature)
                    {
                        // The indexer overwrites instead of throwing, so two fields sharing a tag
                        // (case-insensitively) leave just the one reflected last.
                        mapping[feature.Tag] = feature;
                    }
                }
            }

            return mapping;
        }
    }
}
