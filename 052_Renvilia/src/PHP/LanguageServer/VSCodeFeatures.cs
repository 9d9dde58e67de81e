/*
 * Publishes a fixed catalog of editor features, each with a display name, a documentation link, an
 * optional license level and a description, and answers feature-list requests from that catalog. A
 * static constructor uses reflection to gather the public static PhpFeature fields into a
 * case-insensitive lookup keyed by Tag. ProcessRequest filters that lookup and projects it into
 * response items that carry an activation flag and a paid flag. Two helpers support gated
 * features: one builds the not-active message, and one rewrites a code action into a stub that
 * runs a substitute command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.LanguageServer.Protocol.Renvilia;
using Renvilia.PHP.Syntax;
using Renvilia.VisualStudio.Features;

namespace Renvilia.PHP.LanguageServer
{
    /// <summary>
    /// <see cref="RenviliaFeaturesRequest"/> handler responding with the collection of <see cref="PhpFeature"/>.
    /// </summary>
    internal static class VsCodeFeatures
    {
        /// <summary>
        /// An entry shows up in requests only because the static constructor finds it by
        /// reflection, so adding a public static PhpFeature field here is enough to list it. A
        /// field of another type, or a non-public one, is skipped.
        /// </summary>
        public static readonly PhpFeature
            IntelliPHP = new PhpFeature("IntelliPHP - AI Auto Complete", uri: "https://docs.vendor.example/vscode/ai/intelliphp/?from=vscode", LicenseFeatureLevel.AiFeatures, description: "Local-only AI full-line suggestions."),
            DeepRerank = new PhpFeature("Starred Suggestions", uri: "https://docs.vendor.example/vscode/ai/starred-suggestions/?from=vscode", LicenseFeatureLevel.AiFeatures, description: "Improve completion with top 5 suggestions."),
            MCP= new PhpFeature("MCP", uri: "https://docs.vendor.example/en/vscode/ai/mcp?from=vscode", LicenseFeatureLevel.Community, description: "Help your AI agent to understand your PHP workspace."),
            IntelliSense = new PhpFeature("IntelliSense", uri:"https://docs.vendor.example/en/vscode/editor/completion"),
            Debugging = new PhpFeature("Debugging", "https://docs.vendor.example/vscode/debug"),
            Profiling = new PhpFeature("Profiling", "https://docs.vendor.example/vscode/profiling", LicenseFeatureLevel.AiFeatures, description: "Analyze performance of your PHP code."),
            Navigation = new PhpFeature("Navigation", "https://docs.vendor.example/vscode/editor/navigation", LicenseFeatureLevel.ProgramPlus),
            GoToDefinition = new PhpFeature("GoToDefinition", "https://docs.vendor.example/vscode/editor/navigation/"),
            CodeFolding = new PhpFeature("CodeFolding", "https://docs.vendor.example/vscode/", LicenseFeatureLevel.ProgramPlus),
            PhpDoc = new PhpFeature("PHPDoc, Generics, Generator, ...", "https://docs.vendor.example/vscode/editor/phpdoc"),
            CodeValidation = new PhpFeature("CodeValidation", "https://docs.vendor.example/vscode/problems"),
            BackgroundCodeValidation = new PhpFeature("All Workspace Problems", "https://docs.vendor.example/vscode/problems/workspace-diagnostics/?from=vscode", LicenseFeatureLevel.AiFeatures, description: "Continuously validate problems across entire workspace."),
            CodeFormatting = new PhpFeature("CodeFormatting", "https://docs.vendor.example/vscode/editor/formatting"),
            CustomFormatting = new PhpFeature("CustomFormatting", "https://docs.vendor.example/vscode/editor/customize-formatting", LicenseFeatureLevel.AiFeatures),
            HelpNavigation = new PhpFeature("HelpNavigation", "https://docs.vendor.example/vscode/editor/navigation"),
            RenameRefactoring = new PhpFeature("RenameRefactoring", "https://docs.vendor.example/vscode/editor/refactoring"),
            CodeActions = new PhpFeature("CodeActions", "https://docs.vendor.example/vscode/editor/code-actions", LicenseFeatureLevel.AiFeatures),
            AutoImport = new PhpFeature("AutoImport", "https://docs.vendor.example/vscode/editor/auto-import"),
            ImportCodeAction = new PhpFeature("Namespace Import Code Action", "https://docs.vendor.example/vscode/editor/auto-import#import-from-code-action", LicenseFeatureLevel.AiFeatures),
            OrganizeUses = new PhpFeature("Organize Uses on Save", "https://docs.vendor.example/en/vscode/editor/code-actions#remove-and-sort-uses-on-save", LicenseFeatureLevel.AiFeatures),
            CodeLens = new PhpFeature("CodeLens", "https://docs.vendor.example/vscode/editor/code-lens"),
            InlayHints = new PhpFeature("InlayHints", "https://docs.vendor.example/vscode/editor/inlay-hints", LicenseFeatureLevel.ProgramZend),
            TypeHierarchy = new PhpFeature("TypeHierarchy", "https://docs.vendor.example/vscode/tools/type-hierarchy/", LicenseFeatureLevel.AiFeatures),
            CallHierarchy = new PhpFeature("CallHierarchy", "https://docs.vendor.example/vscode/tools/call-hierarchy/", LicenseFeatureLevel.AiFeatures),
            DebugInlines = new PhpFeature("DebugInlines", "https://docs.vendor.example/vscode/debug#debug-adornments", LicenseFeatureLevel.AiFeatures),
            Composer = new PhpFeature("Composer", "https://docs.vendor.example/vscode/composer"),
            HighlightToDo = new PhpFeature("HighlightToDo", "https://docs.vendor.example/vscode/editor/phpdoc"),
            BuiltInServer = new PhpFeature("BuiltInServer", "https://docs.vendor.example/vscode/debug/launch-json"),
            TestExplorer = new PhpFeature("TestExplorer", "https://docs.vendor.example/vscode/test-explorer"),
            LaravelIDE = new PhpFeature("Laravel Magic", "https://docs.vendor.example/vscode/frameworks/laravel/"),
            CodeIgniter = new PhpFeature("CodeIgniter Magic", "https://docs.vendor.example/vscode/frameworks/codeigniter3/"),
            PestPHP= new PhpFeature("Pest PHP Magic", "https://blog.vendor.example/2026/vscode-updates-2026-01/#tests-pest-php-phpunit-1013"),
            PHPStan = new PhpFeature("PHPStan Annotations", "https://docs.vendor.example/vscode/frameworks/phpstan/");

        /// <summary>
        /// Maps Tag to feature; it is filled once by the static constructor and only read
        /// afterwards.
        /// </summary>
        static readonly Dictionary<string, PhpFeature> s_features;

        /// <summary>
        /// Static field initializers run before this body, so when reflection reads the fields they
        /// already hold their instances.
        /// </summary>
        static VsCodeFeatures()
        {
            // BindingFlags.Public limits the scan to public fields, so s_features, which is
            // private, is never visited.
            var fields = typeof(VsCodeFeatures).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

            // Capacity is the count of all public static fields, an upper bound on the entries.
            // Keys compare by invariant culture ignoring case, so tags that differ only in letter
            // case collapse into one entry.
            s_features = new Dictionary<string, PhpFeature>(fields.Length, StringComparer.InvariantCultureIgnoreCase);

            foreach (var field in fields)
            {
                // This is an exact type match: a field declared as a subtype, or as object holding
                // a PhpFeature, is not picked up.
                if (field.FieldType == typeof(PhpFeature))
                {
                    // The pattern also skips a field that holds null.
                    if (field.GetValue(null) is PhpFeature feature)
                    {
                        // Indexer assignment, unlike Add, does not throw on a duplicate Tag; the
                        // feature read later wins. Reflection does not promise field order, so
                        // which duplicate wins is not fixed.
                        s_features[feature.Tag] = feature;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the dictionary's live value collection, whose order is not guaranteed to follow
        /// the declaration order of the fields.
        /// </summary>
        public static IEnumerable<PhpFeature> EnumerateFeatures() => s_features.Values;

        /// <summary>
        /// A null or empty filter returns every feature; otherwise only features whose Tag equals
        /// the filter, ordinal and ignoring case, are returned. ToArray runs the Product.IsActive
        /// check once per returned feature at request time.
        /// </summary>
        public static RenviliaFeaturesResponse ProcessRequest(RenviliaFeaturesRequest request) => new RenviliaFeaturesResponse()
        {
            features = EnumerateFeatures()
                .Where(f => string.IsNullOrEmpty(request.filter) || f.Tag.EqualsOrdinalIgnoreCase(request.filter))
                .Select(f => new RenviliaFeature()
                {
                    title = f.DisplayName,
                    subtitle = f.Description,
                    uri = f.Uri,
                    enabled = Renvilia.LanguageServer.Product.IsActive(f),
                    IsPaid = (f.Availability & LicenseFeatureLevel.FreeMask) == LicenseFeatureLevel.None, // if not FreeMask, the feature requires a Premium license, it's paid by definition
                })
                .ToArray(),
        };

        /// <summary>
        /// Extension method that passes DisplayName as the only argument to the FeatureNotActive
        /// format resource, so that resource must not use placeholders past index 0.
        /// </summary>
        public static string InactiveMessage(this PhpFeature feature) => string.Format(Resources.Resources.FeatureNotActive, feature.DisplayName);

        /// <summary>
        /// Converts the <paramref name="action"/> to unlicensed stub, to be used when <see cref="Product.IsActive(PhpFeature)"/> license feature is not present.
        /// Command is replaced with a <paramref name="commandToRunInstead"/> showing the message to the user.
        /// </summary>
        public static void UnlicensedCodeAction(CodeAction action, Command commandToRunInstead)
        {
            // With the edit cleared, choosing the stub changes no text; only the substitute
            // command runs.
            action.edit = null;
            action.command = commandToRunInstead;
            // The title is changed in place, so converting the same action twice gives, for
            // example, "Add import (PREMIUM) (PREMIUM)".
            action.title = $"{action.title} (PREMIUM)";
            // Clearing disabled keeps the stub selectable, so the user can still trigger the
            // command that shows the message.
            action.disabled = null;
        }
    }
}
