/*
 * Declares the vocabulary of format settings: definitions that give each setting's type, name,
 * default, group and optional language features, a store that reads and writes values by name as
 * objects, and the enums used as setting values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Renvilia.PHP.Formatter.Settings.Metadata;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Formatter.Settings
{
    public enum FormatSettingGroup
    {
        General,
        Indentation,
        Spacing,
        NewLines,
        Wrapping,
        Conversions,
        BlankLines,
        None,
    }

    public interface IFormatSettingDefinition
    {
        Type Type { get; }

        string Name { get; }

        object Default { get; }

        FormatSettingGroup Group { get; }

        /// <summary>
        /// Nullable, so a definition may carry no language-feature value.
        /// </summary>
        LanguageFeatures? Features { get; }
    }

    public interface IFormatSettingDefinition<TValue> : IFormatSettingDefinition
    {
        /// <summary>
        /// Hides the untyped Default with one of the setting's own value type.
        /// </summary>
        new TValue Default { get; }
    }

    public interface IFormatCodeActions
    {
        bool IsRecommendedCodeAction(string id);

        IEnumerable<string> RecommendedCodeActions { get; }
    }

    public interface IFormatSettings : IFormatCodeActions
    {
        /// <summary>
        /// Values are read and written as object, keyed by the setting's name, separately from the
        /// definition that declares the setting's type.
        /// </summary>
        bool TryGetSettingValue(string name, out object value);
        bool RemoveSettingValue(string name);
        void SetSettingValue(string setting, object value);
    }

    public enum UseSorting
    {
        Off,

        Alphabetic,

        ByLength,

        /// <summary>
        /// Alphabetic, with PHP's own (global) classes, functions and constants first.
        /// </summary>
        AlphabeticallyPhpFirst
    }

    public enum MultilineExpression
    {
        None,
        Leave,
        Indent,
        NewIndent
    }

    public enum NewLineType
    {
        /// <summary>Guess the new line character sequence from the current source file.</summary>
        [Description("Guess the new line character sequence from the current source file.")]
        Inherit,
        /// <summary>
        /// The escaped backslashes make the description text show \r, \n and \r\n literally rather
        /// than contain line breaks.
        /// </summary>
        [Description("\\r, ASCII code 13, single byte, used on Mac before OS X.")]
        CR,
        [Description("\\n, ASCII code 10, single byte, most common line break used on Linux and Mac OS X.")]
        LF,
        [Description("\\r\\n, ASCII code 13 10, two byte sequence, used usually on Windows.")]
        CRLF
    }
}
