/*
 * Exposes a language package's option pages (general editor settings, inlay hints and an
 * IntelliPHP page) through one wrapper object that is built from a service provider. Each page is
 * fetched from the package on first access and then cached in a small per-instance struct, so a
 * new AdvancedOptions starts with an empty cache. Most page properties are plain stored values.
 * The backed ones raise OnOptionChanged with the property's name, but only when the value really
 * changes. Two enum converters give the document encoding and line-ending settings readable text
 * in the options grid, and a helper maps line endings to newline strings or NewLineType.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.VisualStudio;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell;
using PHP.VisualStudio.Language.Editor;
using PHP.VisualStudio.Language.OptionPages;

namespace PHP.VisualStudio.Language
{
    [Obfuscation(Exclude = true, Feature = "renaming", ApplyToMembers = true)]
    public sealed class AdvancedOptions
    {
        #region Construction

        /// <summary>
        /// The package that every page lookup goes through; set once in the constructor and never
        /// null afterwards.
        /// </summary>
        readonly PhalangerPackage/*!*/_package;

        /// <summary>
        /// Each call builds a fresh wrapper, so the page caches are not shared between callers,
        /// although the package may hand back the same page objects.
        /// </summary>
        public static AdvancedOptions/*!*/GetAdvancedOptions(System.IServiceProvider/*!*/site)
        {
            ExceptionUtils.ThrowIfNull(site);
            // The provider must itself be the package, not merely able to supply it; any other
            // provider object fails this cast with InvalidCastException.
            return new AdvancedOptions((PhalangerPackage)site);
        }

        AdvancedOptions(PhalangerPackage languagePackage)
        {
            // Assigns and tests in one step, so the field is never left holding null.
            if (null == (_package = languagePackage))
                throw new ArgumentNullException(nameof(languagePackage));
        }

        #endregion

        #region Pages

        /// <summary>
        /// Page name for advanced options page.
        /// </summary>
        public const string AdvancedPageName = "Advanced";
        public const string InlayHintsPageName = "InlayHints";
        public const string IntelliPHPPageName = "IntelliPHP";

        /// <summary>
        /// Gets the general advanced options page.
        /// </summary>
        public GeneralPage General => _general.GetInstance(_package);

        /// <summary>
        /// Gets the inlay hints options page.
        /// </summary>
        public InlayHintsPage InlayHints => _inlayhints.GetInstance(_package);

        /// <summary>
        /// Gets the IntelliPHP options page.
        /// </summary>
        public IntelliPHPPage IntelliPHP => _intelliphp.GetInstance(_package);

        #region DocumentEncodingSetting Enum converter

        /// <summary>
        /// <see cref="TypeConverter"/> responible for <see cref="DocumentEncodingSetting"/> conversions.
        /// </summary>
        private sealed class DocumentEncodingSettingEnumConverter : EnumConverter
        {
            /// <summary>
            /// Display texts indexed by the enum's numeric value: index 0 is converted to and from
            /// (DocumentEncodingSetting)0, and so on. Reordering this array changes which setting
            /// each label selects.
            /// </summary>
            private readonly string[] EnumValues;

            public DocumentEncodingSettingEnumConverter()
                : base(typeof(DocumentEncodingSetting))
            {
                this.EnumValues = new string[]
                {
                    "Remove BOM from UTF-8 file",
                    "Do not change encoding, keep default",
                    "Force UTF-8 without BOM",
                };
            }

            /// <summary>
            /// Accepting string lets the property grid turn a picked or typed display text back
            /// into an enum value.
            /// </summary>
            public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, Type sourceType)
            {
                if (sourceType == typeof(string)) return true;
                return base.CanConvertFrom(context, sourceType);
            }

            public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, CultureInfo culture, object value)
            {
                var strvalue = value as string;
                if (strvalue != null)
                {
                    // Array.IndexOf matches the whole text exactly and case-sensitively. For
                    // example, "Force UTF-8 without BOM" is found at index 2 and becomes
                    // (DocumentEncodingSetting)2. Text that is not found falls through to the base
                    // EnumConverter, which parses enum member names instead.
                    var index = Array.IndexOf(this.EnumValues, strvalue);
                    if (index >= 0) return (DocumentEncodingSetting)index;
                }
                //
                return base.ConvertFrom(context, culture, value);
            }

            public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
            {
                if (destinationType == typeof(string))
                {
                    // The boxed enum is unboxed to its underlying int so it can index the label
                    // array.
                    var index = (int)value;
                    // Values outside 0..Length-1 have no label, so the base converter renders them
                    // by member name.
                    if (index >= 0 && index < this.EnumValues.Length)
                        return this.EnumValues[index];
                }
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }

        #endregion

        #region DocumentLineEndingSetting Enum converter

        /// <summary>
        /// <see cref="TypeConverter"/> responible for <see cref="DocumentLineEndingSetting"/> conversions.
        /// </summary>
        private sealed class DocumentLineEndingSettingEnumConverter : EnumConverter
        {
            private readonly string[] EnumValues;

            public DocumentLineEndingSettingEnumConverter()
                : base(typeof(DocumentLineEndingSetting))
            {
                this.EnumValues = new string[]{
                    "Keep current setting",
                    "Windows (CR LF)",
                    "Macintosh (CR)",
                    "Unix (LF)",
                };
            }

            public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, Type sourceType)
            {
                if (sourceType == typeof(string)) return true;
                return base.CanConvertFrom(context, sourceType);
            }

            public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, CultureInfo culture, object value)
            {
                var strvalue = value as string;
                if (strvalue != null)
                {
                    var index = Array.IndexOf(this.EnumValues, strvalue);
                    // Same scheme as the encoding converter. "Unix (LF)" is at index 3, so it
                    // becomes (DocumentLineEndingSetting)3, and ConvertTo maps 3 back to that
                    // label.
                    if (index >= 0) return (DocumentLineEndingSetting)index;
                }
                //
                return base.ConvertFrom(context, culture, value);
            }

            public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
            {
                if (destinationType == typeof(string))
                {
                    var index = (int)value;
                    // Out-of-range values skip the label table and go to the base converter.
                    if (index >= 0 && index < this.EnumValues.Length)
                        return this.EnumValues[index];
                }
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }

        /// <summary>
        /// Turns a line-ending setting into something the editor can apply, either the literal
        /// newline text or the formatter's NewLineType.
        /// </summary>
        internal static class DocumentLineEndingSettingHelper
        {
            /// <summary>
            /// Converts to <see cref="string"/>.
            /// </summary>
            public static string ToString(DocumentLineEndingSetting endings)
            {
                // Only the three concrete endings have a text. Any other value, including the one
                // labelled "Keep current setting", yields null, which callers must treat as
                // leaving line endings as they are.
                switch (endings)
                {
                    case DocumentLineEndingSetting.CRLF: return "\r\n";
                    case DocumentLineEndingSetting.CR: return "\r";
                    case DocumentLineEndingSetting.LF: return "\n";
                    default: return null;
                }
            }

            /// <summary>
            /// Converts to <see cref="NewLineType"/>.
            /// </summary>
            public static bool TryGetNewLineOption(DocumentLineEndingSetting endings, out NewLineType newline)
            {
                // The same three endings map one-to-one onto NewLineType. Any other setting
                // returns false, so callers can tell "no change requested" from a real choice.
                switch (endings)
                {
                    case DocumentLineEndingSetting.CR: newline = NewLineType.CR; return true;
                    case DocumentLineEndingSetting.LF: newline = NewLineType.LF; return true;
                    case DocumentLineEndingSetting.CRLF: newline = NewLineType.CRLF; return true;
                    // newline is still assigned on the false path, as the out parameter requires.
                    // NewLineType.Inherit has no meaning when false is returned.
                    default: newline = NewLineType.Inherit; return false;
                }
            }
        }

        #endregion

        /// <summary>
        /// These fields are deliberately not readonly. GetInstance stores the page inside the
        /// struct, and calling it on a readonly struct field would run on a copy and lose the
        /// cached page on every access.
        /// </summary>
        private PageSingletonWrapper<GeneralPage> _general;
        private PageSingletonWrapper<InlayHintsPage> _inlayhints;
        private PageSingletonWrapper<IntelliPHPPage> _intelliphp;

        /// <summary>
        /// Lazily obtains and caches a dialog page instance from the package.
        /// </summary>
        private struct PageSingletonWrapper<T> where T : DialogPage
        {
            /// <summary>
            /// Null until the first GetInstance call; after that it holds the page returned by the
            /// package.
            /// </summary>
            private T _page;

            public T GetInstance(PhalangerPackage package)
            {
                // The null-coalescing assignment asks the package for the page only while _page is
                // null. For example, the first General access calls
                // GetDialogPage(typeof(GeneralPage)) and stores the result, and later accesses
                // return the stored object. The cast throws if the package returns a page of
                // another type.
                return _page ?? (_page = (T)package.GetDialogPage(typeof(T)));
            }
        }

        [Guid("6224EA1A-CDEA-41ED-9FB7-38A11BF0F62E")]
        [ComVisible(true)]
        [Obfuscation(Exclude = true)]
        public sealed class GeneralPage : DialogPage, IAdvancedOptions
        {
            /// <summary>
            /// Backing fields for the general options that announce changes; the other general
            /// options are auto-properties that raise no event.
            /// </summary>
            bool _HighlightRefs;
            bool _HighlightToDo;
            bool _ShowDebugInlines;

            /// <summary>
            /// Occurs when an option value has changed.
            /// See <see cref="AdvancedOptions.GeneralPage"/> for option names.
            /// </summary>
            public event EventHandler<OptionChangedEventArgs> OnOptionChanged;

            /// <summary>
            /// Shared by the event-raising setters: it compares through IEquatable&lt;T&gt;, so
            /// bool values are compared without boxing. Setting an equal value changes nothing and
            /// raises nothing.
            /// </summary>
            private void SetOptionValue<T>(string option, ref T field, T newvalue) where T : IEquatable<T>
            {
                if (!field.Equals(newvalue))
                {
                    field = newvalue;
                    // The field is written before the event is raised, so handlers that read the
                    // property already see the new value.
                    GuardedOperations.RaiseEvent(this, OnOptionChanged, new OptionChangedEventArgs(option));
                }
            }

            #region Formatting

            /// <summary>
            /// An auto-property initializer rather than a constructor assignment, with the same
            /// effect: the page starts with true, and changing it raises no OnOptionChanged.
            /// </summary>
            [OptionName("OutlineCommentsInitially_Option"), OptionDesc("OutlineCommentsInitially_Desc")]
            [OptionCategory("Outlining")]
            public bool OutlineCommentsInitially { get; set; } = true;

            #endregion

            #region PhpDoc

            [OptionName("GeneratePHPDoc_Option", FeatureTag = "PhpDoc"), OptionDesc("GeneratePHPDoc_Desc")]
            [OptionCategory("PhpDoc_Category")]
            public bool GeneratePHPDoc { get; set; } = true;

            #endregion

            #region Generation



            #region GeneratedMethodWithDocCommment

            [OptionName("GeneratedMethodWithDocCommment_Option"), OptionDesc("GeneratedMethodWithDocCommment_Desc")]
            [OptionCategory("GenerateMethod_Category")]
            public bool GeneratedMethodWithDocCommment { get; set; } = true;

            #endregion

            #region GeneratedMethodWithToDoCommment

            [OptionName("GeneratedMethodWithToDoCommment_Option"), OptionDesc("GeneratedMethodWithToDoCommment_Desc")]
            [OptionCategory("GenerateMethod_Category")]
            public bool GeneratedMethodWithToDoCommment { get; set; } = true;

            #endregion


            #endregion

            #region outlining

            /// <summary>
            /// Gives the options their defaults. Any option not set here, such as
            /// OutlineCodeBlocks, PhpFileEncoding, LineEndings and ShortOpenTags, starts at its
            /// type's default (false or the enum's zero value).
            /// </summary>
            public GeneralPage()
            {
                // outlining default value
                OutliningEnabled = true;
                OutlineRegions = true;
                OutlinePhpDoc = true;
                OutlinePhpScriptTags = false;   // undocumented
                OutlineComments = true;

                // declaration guidelines default value
                DeclarationsGuidesEnabled = true;
                CodeGuidesEnabled = true;

                // These assignments go through SetOptionValue and raise OnOptionChanged, because
                // each backing field starts false. No handler can be attached while the
                // constructor is still running.
                HighlightRefs = true;
                HighlightToDo = true;
                ShowDebugInlines = true;
            }

            /// <summary>
            /// A plain auto-property: its value is whatever the constructor or later code stores,
            /// with no change notification.
            /// </summary>
            [OptionName("OutliningEnabled_Option"), OptionDesc("OutliningEnabled_Desc")]
            [OptionCategory("Outlining")]
            public bool OutliningEnabled { get; set; }

            [OptionName("OutlineRegions_Option"), OptionDesc("OutlineRegions_Desc")]
            [OptionCategory("Outlining")]
            public bool OutlineRegions { get; set; }

            [OptionName("OutlinePhpDoc_Option"), OptionDesc("OutlinePhpDoc_Desc")]
            [OptionCategory("Outlining")]
            public bool OutlinePhpDoc { get; set; }

            [OptionName("OutlineComments_Option"), OptionDesc("OutlineComments_Desc")]
            [OptionCategory("Outlining")]
            public bool OutlineComments { get; set; }

            [OptionName("OutlinePhpScriptTags_Option"), OptionDesc("OutlinePhpScriptTags_Desc")]
            [OptionCategory("Outlining")]
            [Browsable(false)]
            public bool OutlinePhpScriptTags
            {
                get { return false; }
                set  { }
            }

            /// <summary>
            /// Not assigned in the constructor, so it starts false, unlike the other outlining
            /// switches.
            /// </summary>
            [OptionName("OutlineCodeBlocks_Option"), OptionDesc("OutlineCodeBlocks_Desc")]
            [OptionCategory("Outlining")]
            public bool OutlineCodeBlocks { get; set; }

            #endregion

            #region structure guides

            [OptionName("DeclarationsGuidesEnabled_Option"), OptionDesc("DeclarationsGuidesEnabled_Desc")]
            [OptionCategory("StructureGuides_Category")]
            public bool DeclarationsGuidesEnabled { get; set; }

            [OptionName("CodeGuidesEnabled_Option"), OptionDesc("CodeGuidesEnabled_Desc")]
            [OptionCategory("StructureGuides_Category")]
            public bool CodeGuidesEnabled { get; set; }

            #endregion

            #region highlight

            /// <summary>
            /// Backed property: setting it to a different value raises OnOptionChanged with the
            /// option name "HighlightRefs".
            /// </summary>
            [OptionName("HighlightRefs_Option"), OptionDesc("HighlightRefs_Desc")]
            [OptionCategory("EditorHelp_Category")]
            public bool HighlightRefs
            {
                get { return _HighlightRefs; }
                set { SetOptionValue("HighlightRefs", ref _HighlightRefs, value); }
            }

            [OptionName("HighlightToDo_Option", FeatureTag = "HighlightToDo"), OptionDesc("HighlightToDo_Desc")]
            [OptionCategory("EditorHelp_Category")]
            public bool HighlightToDo
            {
                get { return _HighlightToDo; }
                set { SetOptionValue("HighlightToDo", ref _HighlightToDo, value); }
            }

            [OptionName("ShowDebugInlines_Option", FeatureTag = "DebugInlines"), OptionDesc("ShowDebugInlines_Desc")]
            [OptionCategory("EditorHelp_Category")]
            public bool ShowDebugInlines
            {
                get { return _ShowDebugInlines; }
                set { SetOptionValue("ShowDebugInlines", ref _ShowDebugInlines, value); }
            }

            #endregion

            #region Document

            /// <summary>
            /// The converter attribute makes the grid show and accept the display texts instead of
            /// raw enum member names.
            /// </summary>
            [OptionName("PhpFileEncoding_Option"), OptionDesc("PhpFileEncoding_Desc")]
            [OptionCategory("Document_Category")]
            [TypeConverter(typeof(AdvancedOptions.DocumentEncodingSettingEnumConverter))]
            public DocumentEncodingSetting PhpFileEncoding { get; set; }

            /// <summary>
            /// Uses the line-ending converter, so the grid offers labels such as "Windows (CR LF)"
            /// for this enum.
            /// </summary>
            [OptionName("LineEndings_Option"), OptionDesc("LineEndings_Desc")]
            [OptionCategory("Document_Category")]
            [TypeConverter(typeof(AdvancedOptions.DocumentLineEndingSettingEnumConverter))]
            public DocumentLineEndingSetting LineEndings { get; set; }

            /// <summary>
            /// No custom converter, so the grid shows this enum through the default converter's
            /// member names.
            /// </summary>
            [OptionName("ShortOpenTags_Option"), OptionDesc("ShortOpenTags_Desc")]
            [OptionCategory("Document_Category")]
            public DocumentShortOpenTagSetting ShortOpenTags { get; set; }

            #endregion

        }

        #endregion

        #region Inlay Hints

        [Guid("6224EA1A-CDEB-41ED-9FB7-49A11BF0F62E")]
        [ComVisible(true)]
        [Obfuscation(Exclude = true)]
        public sealed class InlayHintsPage : DialogPage, IInlayHintsOptions
        {
            /// <summary>
            /// Every inlay-hint switch declared here starts false, so those hints are off until
            /// set. The suppress-literals switch declared further down starts true.
            /// </summary>
            bool _InlayParameterNameHints;
            bool _InlayReturnTypeHints;
            bool _InlayAnonymousFnReturnTypeHints;
            bool _InlayParameterByRefHints;
            bool _InlayVariableType;
            bool _InlayInferredLambdaParameterType;
            bool _InlayInferredPropertyType;
            bool _InlaySuppressParameterNameMatchingArgument;

            /// <summary>
            /// Occurs when an option value has changed.
            /// See <see cref="AdvancedOptions.InlayHintsPage"/> for option names.
            /// </summary>
            public event EventHandler<OptionChangedEventArgs> OnOptionChanged;

            /// <summary>
            /// Same rule as the general page: the value is stored first, then OnOptionChanged is
            /// raised, and only when the value differs.
            /// </summary>
            private void SetOptionValue<T>(string option, ref T field, T newvalue) where T : IEquatable<T>
            {
                if (!field.Equals(newvalue))
                {
                    field = newvalue;
                    GuardedOperations.RaiseEvent(this, OnOptionChanged, new OptionChangedEventArgs(option));
                }
            }

            #region Visible hints

            /// <summary>
            /// Each setter passes the property's own name as the option string, and that string is
            /// what listeners receive in OptionChangedEventArgs.
            /// </summary>
            [OptionName("InlayParameterNameHints_Option", FeatureTag = "InlayHints"), OptionDesc("InlayParameterNameHints_Desc")]
            public bool InlayParameterNameHints
            {
                get { return _InlayParameterNameHints; }
                set { SetOptionValue("InlayParameterNameHints", ref _InlayParameterNameHints, value); }
            }

            [OptionName("InlayReturnTypeHints_Option", FeatureTag = "InlayHints"), OptionDesc("InlayReturnTypeHints_Desc")]
            public bool InlayReturnTypeHints
            {
                get { return _InlayReturnTypeHints; }
                set { SetOptionValue("InlayReturnTypeHints", ref _InlayReturnTypeHints, value); }
            }

            [OptionName("InlayAnonymousFnReturnTypeHints_Option", FeatureTag = "InlayHints"), OptionDesc("InlayAnonymousFnReturnTypeHints_Desc")]
            public bool InlayAnonymousFnReturnTypeHints
            {
                get { return _InlayAnonymousFnReturnTypeHints; }
                set { SetOptionValue("InlayAnonymousFnReturnTypeHints", ref _InlayAnonymousFnReturnTypeHints, value); }
            }

            [OptionName("InlayParameterByRefHints_Option", FeatureTag = "InlayHints"), OptionDesc("InlayParameterByRefHints_Desc")]
            public bool InlayParameterByRefHints
            {
                get { return _InlayParameterByRefHints; }
                set { SetOptionValue("InlayParameterByRefHints", ref _InlayParameterByRefHints, value); }
            }

            [OptionName("InlayVariableType_Option", FeatureTag = "InlayHints"), OptionDesc("InlayVariableType_Desc")]
            public bool InlayVariableType
            {
                get { return _InlayVariableType; }
                set { SetOptionValue("InlayVariableType", ref _InlayVariableType, value); }
            }

            [OptionName("InlayInferredLambdaParameterType_Option", FeatureTag = "InlayHints"), OptionDesc("InlayInferredLambdaParameterType_Desc")]
            public bool InlayInferredLambdaParameterType
            {
                get { return _InlayInferredLambdaParameterType; }
                set { SetOptionValue("InlayInferredLambdaParameterType", ref _InlayInferredLambdaParameterType, value); }
            }

            [OptionName("InlayInferredPropertyType_Option", FeatureTag = "InlayHints"), OptionDesc("InlayInferredPropertyType_Desc")]
            public bool InlayInferredPropertyType
            {
                get { return _InlayInferredPropertyType; }
                set { SetOptionValue("InlayInferredPropertyType", ref _InlayInferredPropertyType, value); }
            }

            #endregion

            #region Suppress

            /// <summary>
            /// The category attribute groups the suppress options apart from the visible-hint
            /// switches, which declare no category.
            /// </summary>
            [OptionName("InlaySuppressParameterNameMatchingArgument_Option", FeatureTag = "InlayHints"), OptionDesc("InlaySuppressParameterNameMatchingArgument_Desc")]
            [OptionCategory("Suppress_Category")]
            public bool InlaySuppressParameterNameMatchingArgument
            {
                get { return _InlaySuppressParameterNameMatchingArgument; }
                set { SetOptionValue("InlaySuppressParameterNameMatchingArgument", ref _InlaySuppressParameterNameMatchingArgument, value); }
            }

            /// <summary>
            /// The only inlay option whose backing field starts true, so literal-derived variable
            /// types are suppressed unless this is turned off.
            /// </summary>
            bool _SuppressVariableTypesFromLiterals = true;
            [OptionName("InlaySuppressVariableTypesFromLiterals_Option", FeatureTag = "InlayHints"), OptionDesc("InlaySuppressVariableTypesFromLiterals_Desc")]
            [OptionCategory("Suppress_Category")]
            public bool InlaySuppressVariableTypesFromLiterals
            {
                get { return _SuppressVariableTypesFromLiterals; }
                set { this.SetOptionValue("InlaySuppressVariableTypesFromLiterals", ref _SuppressVariableTypesFromLiterals, value); }
            }

            #endregion
        }

        #endregion

        #region IntelliPHP

        [Guid("6234EA1A-CDEB-51ED-1FB7-A9A11BF0F62E")]
        [ComVisible(true)]
        [Obfuscation(Exclude = true)]
        public sealed class IntelliPHPPage : DialogPage, IIntelliPHPOptions
        {
            /// <summary>
            /// Both IntelliPHP switches start enabled.
            /// </summary>
            bool _EnableComposeLens = true;
            bool _EnableAICompose = true;

            /// <summary>
            /// Raised by both IntelliPHP setters, with the names "EnableComposeLens" and
            /// "EnableAICompose".
            /// </summary>
            public event EventHandler<OptionChangedEventArgs> OnOptionChanged;
            private void SetOptionValue<T>(string option, ref T field, T newvalue) where T : IEquatable<T>
            {
                if (!field.Equals(newvalue))
                {
                    field = newvalue;
                    GuardedOperations.RaiseEvent(this, OnOptionChanged, new OptionChangedEventArgs(option));
                }
            }

            #region ComposeLens

            [OptionName("EnableComposeLens_Option", FeatureTag = "ComposeLens"), OptionDesc("EnableComposeLens_Desc")]
            public bool EnableComposeLens
            {
                get { return _EnableComposeLens; }
                set { SetOptionValue("EnableComposeLens", ref _EnableComposeLens, value); }
            }

            /// <summary>
            /// Shares the ComposeLens feature tag with EnableComposeLens but sits in the
            /// Experimental category.
            /// </summary>
            [OptionName("EnableAICompose_Option", FeatureTag = "ComposeLens"), OptionDesc("EnableAICompose_Desc")]
            [OptionCategory("Experimental_Category")]
            public bool EnableAICompose
            {
                get { return _EnableAICompose; }
                set { SetOptionValue("EnableAICompose", ref _EnableAICompose, value); }
            }

            #endregion
        }

        #endregion
    }
}
