/*
 * Holds the PHP formatter option pages and moves formatting settings between them and the editor's
 * own per-language preferences. A single, lazily built instance reaches each page through the
 * package and caches one page object per type. SetCodeStyle pushes one style's settings into the
 * six settings-based pages and then into the editor's tab preferences. The static helpers read or
 * write those preferences through IVsTextManager3 for the PHPProjection language GUID. The nested
 * classes are the dialog pages named in the package's registration attributes, and each tree or
 * list page is bound to one FormatSettingGroup.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Renvilia.VisualStudio.Shell;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter;
using PHP.VisualStudio.Language.OptionPages;
using PHP.VisualStudio.Language.Editor;
using Microsoft;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Threading;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// Only one instance exists, created through GetReformatterOptions; the private constructor
    /// refuses a null package.
    /// </summary>
    [Obfuscation(Exclude = true, Feature = "renaming", ApplyToMembers = true)]
    internal sealed class ReformatterOptions
    {
        /// <summary>
        /// Category name passed to the package's option page registrations, which groups the
        /// formatting pages under one node.
        /// </summary>
        public const string FormattingPageName = "Formatting";

        /// <summary>
        /// Calls With on a null IFormatSettings, so the settings are built from the style with no
        /// existing settings as a base, then hands that one settings object to each formatting
        /// page. Reading each page property fetches and caches its DialogPage on first use, so the
        /// package must already exist. GeneralPage is not updated here.
        /// </summary>
        public void SetCodeStyle(CodeStyle style)
        {
            var settings = ((IFormatSettings)null).With(style);
            Wrapping.SetSettings(settings);
            Spacing.SetSettings(settings);
            BlankLines.SetSettings(settings);
            NewLines.SetSettings(settings);
            Indentation.SetSettings(settings);
            Conversions.SetSettings(settings);
            // Runs after the pages, so the editor preferences follow the same settings the pages
            // received.
            SetVSSettings(settings);
        }

        /// <summary>
        /// Reads the PHP language tab preferences from the global text manager. When the service is
        /// missing or is not IVsTextManager3, the outputs fall back to spaces, tab size 4 and
        /// indent size 4, and the method returns false. For example, fInsertTabs 1 with uTabSize 2
        /// gives insertSpaces false and tabSize 2.
        /// </summary>
        public static bool TryGetGlobalVSSettings(out bool insertSpaces, out int indentSize, out int tabSize)
        {
            if (Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SVsTextManager)) is IVsTextManager3 textMgr)
            {
                GetUserPreferences(textMgr, out var viewpref, out var fontpref, out var framepref, out var langpref);

                // fInsertTabs is set when tabs are used, so zero means spaces are inserted.
                insertSpaces = langpref[0].fInsertTabs == 0;
                tabSize = (int)langpref[0].uTabSize;
                indentSize = (int)langpref[0].uIndentSize;

                return true;
            }

            insertSpaces = true;
            tabSize = 4;
            indentSize = 4;
            return false;
        }

        /// <summary>
        /// Writes the settings' indentation values into the editor's PHP language preferences;
        /// without an IVsTextManager3 it does nothing. The view, frame and font preferences read
        /// first are written back unchanged alongside the edited language entry.
        /// </summary>
        public static void SetVSSettings(IFormatSettings settings)
        {
            if (Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SVsTextManager)) is IVsTextManager3 textMgr)
            {
                GetUserPreferences(textMgr, out var viewpref, out var fontpref, out var framepref, out var langpref);

                // Inverts InsertSpaces into the tabs flag: InsertSpaces true stores 0, and false
                // stores 1.
                langpref[0].fInsertTabs = (uint)(!settings.GetSettingValue(KnownSettings.InsertSpaces) ? 1 : 0);
                langpref[0].uTabSize = (uint)settings.GetSettingValue(KnownSettings.TabSize);
                langpref[0].uIndentSize = (uint)settings.GetSettingValue(KnownSettings.TabSize);

                textMgr.SetUserPreferences3(viewpref, framepref, langpref, fontpref);
            }
        }

        /// <summary>
        /// Allocates the single-element arrays that GetUserPreferences3 fills. It sets the language
        /// GUID on the language entry so the call returns the PHPProjection preferences; that GUID
        /// comes from the Guid attribute on PHPProjectionLanguageInfo. Returns whether the shell
        /// call succeeded.
        /// </summary>
        private static bool GetUserPreferences(IVsTextManager3 textMgr, out VIEWPREFERENCES3[] viewPreferences3Array, out FONTCOLORPREFERENCES2[] fontColorPreferences2Array, out FRAMEPREFERENCES2[] framePreferences2Array, out LANGPREFERENCES2[] langPreferences2Array)
        {
            viewPreferences3Array = new VIEWPREFERENCES3[1];
            fontColorPreferences2Array = new FONTCOLORPREFERENCES2[1];
            framePreferences2Array = new FRAMEPREFERENCES2[1];
            langPreferences2Array = new LANGPREFERENCES2[1];

            langPreferences2Array[0].guidLang = typeof(PHPProjectionLanguageInfo).GUID;

            return ErrorHandler.Succeeded(textMgr.GetUserPreferences3(viewPreferences3Array, framePreferences2Array, langPreferences2Array, fontColorPreferences2Array));
        }

        /// <summary>
        /// The factory reads PhalangerPackage.Instance the first time Value is read, not when the
        /// type loads. If the package has not been constructed by then, the constructor throws
        /// ArgumentNullException, and Lazy caches that exception and rethrows it on later reads.
        /// </summary>
        static readonly Lazy<ReformatterOptions> _lazyReformatterOptionsInstance = new Lazy<ReformatterOptions>(() => new ReformatterOptions(PhalangerPackage.Instance));

        public static ReformatterOptions GetReformatterOptions()
            => _lazyReformatterOptionsInstance.Value;

        private ReformatterOptions(PhalangerPackage languagePackage)
        {
            if (languagePackage == null)
                throw new ArgumentNullException(nameof(languagePackage));

            _package = languagePackage;
        }

        /// <summary>
        /// Used only to look up the dialog pages.
        /// </summary>
        readonly PhalangerPackage _package;

        /// <summary>
        /// These are mutable struct wrappers. Because the fields are not readonly, calls on them
        /// store the cached page in place; a readonly field would make each call work on a copy and
        /// never keep the page.
        /// </summary>
        PageSingletonWrapper<GeneralPage> _general;
        PageSingletonWrapper<IndentationPage> _indentation;
        PageSingletonWrapper<NewLinesPage> _newlines;
        PageSingletonWrapper<SpacingPage> _spacing;
        PageSingletonWrapper<BlankLinesPage> _blanklines;
        PageSingletonWrapper<WrappingPage> _wrapping;
        PageSingletonWrapper<ConversionsPage> _conversions;

        public GeneralPage General => _general.GetInstance(_package);
        public IndentationPage Indentation => _indentation.GetInstance(_package);
        public NewLinesPage NewLines => _newlines.GetInstance(_package);
        public SpacingPage Spacing => _spacing.GetInstance(_package);
        public BlankLinesPage BlankLines => _blanklines.GetInstance(_package);
        public WrappingPage Wrapping => _wrapping.GetInstance(_package);
        public ConversionsPage Conversions => _conversions.GetInstance(_package);

        /// <summary>
        /// Lazily caches one dialog page of type T; the cast throws if the package returns a page
        /// of another type.
        /// </summary>
        struct PageSingletonWrapper<T> where T : DialogPage
        {
            T _page;

            /// <summary>
            /// Returns the cached page, or asks the package and stores the result. A null from the
            /// package is not kept, so the lookup is repeated on the next call.
            /// </summary>
            public T GetInstance(PhalangerPackage package)
                => _page ?? (_page = (T)(package.GetDialogPage(typeof(T))));
        }

        /// <summary>
        /// Holds the on/off switches for the automatic formatting triggers. DialogPage persists
        /// public properties, and the constructor supplies the values used before anything has been
        /// saved.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        [System.Runtime.InteropServices.Guid("6224EA1A-CDEA-41ED-9FB7-45C5D502F62E")]
        [Obfuscation(Exclude = true)]
        public sealed class GeneralPage : DialogPage, IFormatterOptions
        {
            /// <summary>
            /// All five triggers default to on.
            /// </summary>
            public GeneralPage()
            {
                AutomaticFormatOnPaste = true;
                AutomaticFormatOnRightBrace = true;
                AutomaticFormatOnSemicolon = true;
                AutomaticFormatOnColon = true;
                AutomaticFormatMovedLine = true;
            }

            [DisplayName("Automatically format completed statement on ;")]
            [Description("Automatically formats line when user presses semicolon.")]
            [CodePreview(CodeEnabledResourceId = "formatOnSemiEnabled", CodeDisabledResourceId = "formatOnSemiDisabled")]
            public bool AutomaticFormatOnSemicolon { get; set; }

            [DisplayName("Automatically format completed statement on :")]
            [Description("Automatically formats line when colon is typed. This applies to reformatting `case`, `default` and other statements closed with `:`.")]
            [CodePreview(CodeEnabledResourceId = "formatOnColonEnabled", CodeDisabledResourceId = "formatOnColonDisabled")]
            public bool AutomaticFormatOnColon { get; set; }

            [DisplayName("Automatically format completed block on }")]
            [Description("Automatically formats code block when user closes it by pressing }.")]
            [CodePreview(CodeEnabledResourceId = "formatOnRightBraceEnabled", CodeDisabledResourceId = "formatOnRightBraceDisabled")]
            public bool AutomaticFormatOnRightBrace { get; set; }

            [DisplayName("Automatically format on paste")]
            [Description("Automatically formats pasted code, including code snippets.")]
            [CodePreview(CodeEnabledResourceId = "formatOnPasteEnabled", CodeDisabledResourceId = "formatOnPasteDisabled")]
            public bool AutomaticFormatOnPaste { get; set; }

            [DisplayName("Automatically format moved lines")]
            [Description("Automatically formats lines after being moved with Alt+Up or Alt+Down commands.")]
            [CodePreview(CodeEnabledResourceId = "formatMovedLineEnabled", CodeDisabledResourceId = "formatMovedLineDisabled")]
            public bool AutomaticFormatMovedLine { get; set; }

            /// <summary>
            /// Replaces the default property grid with a custom control bound to this page; a new
            /// control is created each time the property is read.
            /// </summary>
            protected override IWin32Window Window
            {
                get
                {
                    return new GeneralFormattingOptionsPage(this);
                }
            }
        }

        /// <summary>
        /// Each tree-view or list page differs only in the FormatSettingGroup passed to its base
        /// class, which selects the group of formatter settings the page handles.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        [System.Runtime.InteropServices.Guid("6334EA1B-CDEA-52ED-9FB7-56C5D432F62E")]
        [Obfuscation(Exclude = true)]
        public sealed class IndentationPage : ReformatterOptionsPageWithTreeView<IndentationPage>
        {
            public IndentationPage()
                : base(FormatSettingGroup.Indentation)
            {
            }
        }

        [System.Runtime.InteropServices.ComVisible(true)]
        [System.Runtime.InteropServices.Guid("8E61186A-1C2A-4977-9561-5FBBC8ACAEDD")]
        [Obfuscation(Exclude = true)]
        public sealed class ConversionsPage : ReformatterOptionsPageWithTreeView<ConversionsPage>
        {
            public ConversionsPage()
                : base(FormatSettingGroup.Conversions)
            {
            }
        }

        [System.Runtime.InteropServices.ComVisible(true)]
        [System.Runtime.InteropServices.Guid("A24F5D76-96C9-4225-A937-4033471A11DA")]
        [Obfuscation(Exclude = true)]
        public sealed class NewLinesPage : ReformatterOptionsPageWithTreeView<NewLinesPage>
        {
            public NewLinesPage()
                : base(FormatSettingGroup.NewLines)
            {
            }
        }

        [System.Runtime.InteropServices.ComVisible(true)]
        [System.Runtime.InteropServices.Guid("F7CBFB48-B588-4DEB-89FF-78C34E4E1A54")]
        [Obfuscation(Exclude = true)]
        public sealed class SpacingPage : ReformatterOptionsPageWithTreeView<SpacingPage>
        {
            public SpacingPage()
                : base(FormatSettingGroup.Spacing)
            {
            }
        }

        /// <summary>
        /// Derives from the list-based page base rather than the tree-view base used by the other
        /// settings pages.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        [System.Runtime.InteropServices.Guid("F7CBFB48-B588-4DEB-89FF-88C35E4E1A51")]
        [Obfuscation(Exclude = true)]
        public sealed class BlankLinesPage : ReformatterOptionsPageWithList<BlankLinesPage>
        {
            public BlankLinesPage()
                : base(FormatSettingGroup.BlankLines)
            {

            }
        }

        [System.Runtime.InteropServices.ComVisible(true)]
        [System.Runtime.InteropServices.Guid("1FCB0400-BC12-440C-951C-C989CE4E59F4")]
        [Obfuscation(Exclude = true)]
        public sealed class WrappingPage : ReformatterOptionsPageWithTreeView<WrappingPage>
        {
            public WrappingPage()
                : base(FormatSettingGroup.Wrapping)
            {

            }
        }
    }
}
