using System;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// The PHP language version and options the code is read with. The version bits are consecutive,
    /// starting at <see cref="Basic"/>, so <c>(PhpXX &lt;&lt; 1) - Basic</c> gives all versions up to XX.
    /// </summary>
    [Flags]
    public enum LanguageFeatures
    {
        None = 0,

        /// <summary>PHP 5.4 and older.</summary>
        Basic = 1,
        Php55 = 2,
        Php56 = 4,
        Php70 = 8,
        Php71 = 16,
        Php72 = 32,
        Php73 = 64,
        Php74 = 128,
        Php80 = 256,
        Php81 = 512,
        Php82 = 1024,
        Php83 = 2048,
        Php84 = 4096,
        Php85 = 8192,

        Php55Set = (Php55 << 1) - Basic,
        Php56Set = (Php56 << 1) - Basic,
        Php70Set = (Php70 << 1) - Basic,
        Php71Set = (Php71 << 1) - Basic,
        Php72Set = (Php72 << 1) - Basic,
        Php73Set = (Php73 << 1) - Basic,
        Php74Set = (Php74 << 1) - Basic,
        Php80Set = (Php80 << 1) - Basic,
        Php81Set = (Php81 << 1) - Basic,
        Php82Set = (Php82 << 1) - Basic,
        Php83Set = (Php83 << 1) - Basic,
        Php84Set = (Php84 << 1) - Basic,
        Php85Set = (Php85 << 1) - Basic,

        /// <summary>Every PHP 7 version.</summary>
        Php7All = Php74Set,

        /// <summary>The newest PHP 7.</summary>
        PHP7x_Latest = Php74Set,

        /// <summary>PHP 8.0 and older.</summary>
        Php8Runtime = Php80Set,

        /// <summary>The newest PHP version known.</summary>
        Latest = Php85Set,

        /// <summary><c>&lt;?</c> opens PHP code, as <c>short_open_tag</c> allows.</summary>
        ShortOpenTags = 1 << 16,

        /// <summary>Every version and option.</summary>
        All = Latest | ShortOpenTags,

        /// <summary>All the syntax the lexer reads.</summary>
        FullPHPSyntaxWithASP = All,

        /// <summary>What code is read with when nothing is set.</summary>
        Default = Latest,

        /// <summary>Features a single document may set on top of its project's (the size-dependent ones); the parser has none.</summary>
        BitLengthFlags = None,
    }

    public static class LanguageFeaturesExtensions
    {
        /// <summary>
        /// Whether every bit of <paramref name="feature"/> is set.
        /// </summary>
        public static bool HasFeature(this LanguageFeatures features, LanguageFeatures feature) => (features & feature) == feature;
    }
}
