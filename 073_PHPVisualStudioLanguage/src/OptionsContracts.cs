using System;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.VisualStudio.Language.Editor;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// What happens to the encoding of a PHP document when it is opened.
    /// The order follows the display strings of <c>AdvancedOptions.DocumentEncodingSettingEnumConverter</c>.
    /// </summary>
    public enum DocumentEncodingSetting
    {
        RemoveUtf8Signature = 0,
        Unchanged = 1,
        ForceUtf8WithoutSignature = 2,
    }

    /// <summary>
    /// The line endings a PHP document gets when it is opened.
    /// The order follows the display strings of <c>AdvancedOptions.DocumentLineEndingSettingEnumConverter</c>.
    /// </summary>
    public enum DocumentLineEndingSetting
    {
        DoNotChange = 0,
        CRLF = 1,
        CR = 2,
        LF = 3,
    }

    /// <summary>
    /// Whether <c>&lt;?</c> opens PHP code in the editor.
    /// </summary>
    public enum DocumentShortOpenTagSetting
    {
        /// <summary>As the project's PHP configuration says.</summary>
        Default = 0,
        Enabled = 1,
        Disabled = 2,
    }

    /// <summary>Tools/Options/PHP/Advanced: the general page.</summary>
    public interface IAdvancedOptions
    {
        event EventHandler<OptionChangedEventArgs> OnOptionChanged;
        bool CodeGuidesEnabled { get; }
        bool OutliningEnabled { get; }
        bool HighlightRefs { get; }
        bool HighlightToDo { get; }
        bool DeclarationsGuidesEnabled { get; }
        bool GeneratedMethodWithDocCommment { get; }
        bool GeneratePHPDoc { get; }
        DocumentLineEndingSetting LineEndings { get; }
        DocumentEncodingSetting PhpFileEncoding { get; }
        bool OutlineCodeBlocks { get; }
        bool OutlineComments { get; }
        bool OutlineCommentsInitially { get; }
        bool OutlinePhpDoc { get; }
        bool OutlinePhpScriptTags { get; }
        bool OutlineRegions { get; }
        bool ShowDebugInlines { get; }
    }

    /// <summary>Tools/Options/PHP/Advanced: inlay hints.</summary>
    public interface IInlayHintsOptions
    {
        event EventHandler<OptionChangedEventArgs> OnOptionChanged;
        bool InlayAnonymousFnReturnTypeHints { get; }
        bool InlayInferredLambdaParameterType { get; }
        bool InlayInferredPropertyType { get; }
        bool InlayParameterByRefHints { get; }
        bool InlayParameterNameHints { get; }
        bool InlayReturnTypeHints { get; }
        bool InlaySuppressParameterNameMatchingArgument { get; }
        bool InlaySuppressVariableTypesFromLiterals { get; }
        bool InlayVariableType { get; }
    }

    /// <summary>Tools/Options/PHP/Advanced: IntelliPHP (AI completion).</summary>
    public interface IIntelliPHPOptions
    {
        bool EnableAICompose { get; }
        bool EnableComposeLens { get; }
    }

    /// <summary>Tools/Options/PHP/IntelliSense.</summary>
    public interface IIntelliSenseOptions
    {
        NamespaceCompletionAction AutoImportCompletionAction { get; }
        string CommitCharacters { get; }
        bool PreselectRecentMember { get; }
        bool PreselectVariables { get; }
        bool SpacebarCommits { get; }
    }

    /// <summary>Tools/Options/PHP/Formatting.</summary>
    public interface IFormatterOptions
    {
        bool AutomaticFormatMovedLine { get; }
        bool AutomaticFormatOnColon { get; }
        bool AutomaticFormatOnPaste { get; }
        bool AutomaticFormatOnRightBrace { get; }
        bool AutomaticFormatOnSemicolon { get; }
    }

    /// <summary>
    /// The PHP language options: the language preferences of the editor and the option pages.
    /// </summary>
    public interface IOptionsService
    {
        IAdvancedOptions AdvancedOptions { get; }
        IInlayHintsOptions InlayHintsOptions { get; }
        IIntelliPHPOptions IntelliPHPOptions { get; }
        IIntelliSenseOptions IntelliSenseOptions { get; }
        IFormatterOptions FormatterOptions { get; }
        /// <summary>The indent style of the PHP language preferences.</summary>
        vsIndentStyle IndentStyle { get; }
        /// <summary>Whether the navigation bar shows above PHP documents.</summary>
        bool ShowNavigationBar { get; }
    }
}
