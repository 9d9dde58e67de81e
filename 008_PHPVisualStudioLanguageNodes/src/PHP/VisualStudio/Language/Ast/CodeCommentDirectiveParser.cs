/*
 * Recognises analyzer and editor directives written inside PHP comments, such as phpcs,
 * phpstan-ignore, formatter and region markers. TryParser strips the leading comment characters,
 * tests the rest against a fixed table of directive words in order, and stops at the first match.
 * A match becomes a CodeCommentDirective carrying the span, the flags of that entry, the matched
 * word and the trimmed text after it.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes;
using System;

namespace PHP.VisualStudio.Language.Ast
{
    /// <summary>
    /// Supported Directives.
    /// </summary>
    public static class CodeCommentDirectiveParser
    {
        struct DirectiveDef
        {
            public string Word;
            public StringComparison Comparison;
            public CodeCommentDirective.Flags Flags;
            public bool IsPrefix { get; }

            public DirectiveDef(string word, StringComparison comparison, CodeCommentDirective.Flags flags)
            {
                Word = word ?? throw new ArgumentNullException(nameof(word));
                Comparison = comparison;
                Flags = flags;
                // A word that ends in punctuation, like "phpcs:", is matched as a plain prefix.
                // Words like "region" or "@phpstan-ignore" go through StartsWithWord instead.
                IsPrefix = Char.IsPunctuation((char)word.LastCharacter());
            }
        }

        /// <summary>
        /// Order matters because the first entry that matches wins. The three formatter spellings
        /// share one flag, so only Directive tells them apart.
        /// </summary>
        static readonly DirectiveDef[] defs = new[]
        {
                new DirectiveDef("phpcs:", StringComparison.Ordinal, CodeCommentDirective.Flags.phpcs),

                new DirectiveDef("@phpstan-ignore", StringComparison.Ordinal, CodeCommentDirective.Flags.phpstan_ignore),
                new DirectiveDef("region", StringComparison.OrdinalIgnoreCase, CodeCommentDirective.Flags.Region),
                new DirectiveDef("endregion", StringComparison.OrdinalIgnoreCase, CodeCommentDirective.Flags.EndRegion),
                new DirectiveDef("@formatter:", StringComparison.Ordinal, CodeCommentDirective.Flags.formatter),
                new DirectiveDef("@php-format", StringComparison.Ordinal, CodeCommentDirective.Flags.formatter),
                new DirectiveDef("@php-formatter:", StringComparison.Ordinal, CodeCommentDirective.Flags.formatter),
            };

        public static bool TryParser(ReadOnlySpan<char> slice, Span span, out CodeCommentDirective directive)
        {
            // For "// region Helpers", the slashes and space are removed, leaving "region
            // Helpers".
            var text = slice.TrimStart("/# \t".AsSpan());
            // Every table word is at least six characters long, so shorter text is skipped without
            // scanning the table.
            if (text.Length >= 4)
            {
                foreach (var d in defs)
                {
                    if (d.IsPrefix ? text.StartsWith(d.Word.AsSpan(), d.Comparison) : text.StartsWithWord(d.Word.AsSpan(), d.Comparison))
                    {
                        // Continuing the example, the Flags are Region, Directive is "region" and
                        // Text is "Helpers".
                        directive = new CodeCommentDirective(span, d.Flags, d.Word, text.Slice(d.Word.Length).Trim());
                        return true;
                    }
                }
            }

            directive = default;
            return false;
        }
    }

    /// <summary>
    /// Represents a code comment providing instructions to a code analyzer and possibly developer.
    /// </summary>
    public struct CodeCommentDirective
    {
        public Renvilia.PHP.Text.Span Span;
        public Flags Type;
        public string Directive;
        public string Text;

        public CodeCommentDirective(Renvilia.PHP.Text.Span span, Flags typeFlags, string directive, ReadOnlySpan<char> text)
        {
            Span = span;
            Type = typeFlags;
            Directive = directive;
            Text = text.ToString();
        }

        /// <summary>
        /// Each value is a distinct bit, so values can be combined and tested with bitwise checks.
        /// </summary>
        [Flags]
        public enum Flags
        {
            Unknown = 0,
            Region = 1,
            EndRegion = 2,
            phpcs = 4,
            formatter = 8,
            phpstan_ignore = 16,
        }
    }
}
