using System;

namespace Renvilia.PHP.LanguageServer;

/// <summary>
/// Options for code completion.
/// </summary>
[Flags]
internal enum CompletionFlags
{
    None = 0,

    /// <summary>
    /// Evaluates to 1|16|32|64|128|256 = 497.
    /// </summary>
    Default = InsertParentheses | EnableNamespaceLabel | EnableFunctionSignature | ShowDeprecated | StrikethroughDeprecated | GenerateDocBlock,

    InsertParentheses = 1,
    /// <summary>
    /// 3 includes the InsertParentheses bit, and 7 includes 3, so each snippet option implies the
    /// ones below it.
    /// </summary>
    InsertParametersSnippet = 3,
    InsertFunctionBodySnippet = 7,
    EnableNamespaceLabel = 16,
    EnableFunctionSignature = 32,
    ShowDeprecated = 64,
    StrikethroughDeprecated = 128,
    GenerateDocBlock = 256,

    /// <summary>
    /// The bits of the parentheses/snippet style (InsertParentheses .. InsertFunctionBodySnippet).
    /// </summary>
    MaskParentheses = InsertFunctionBodySnippet,
    /// <summary>
    /// Everything a completion of a call inserts after the name.
    /// </summary>
    Call = MaskParentheses,
    DocBlock = GenerateDocBlock,
    ShowNamespace = EnableNamespaceLabel,
}
