/*
 * Maps modifier keywords to tokens and tokens to modifier groups, and checks whether a span of
 * text is a PHP identifier or namespaced name. TryGetModifierKind turns a word into a token, then
 * asks GetModifierKind for its group, so both methods use the same grouping. IsValidIdentifier
 * scans the text once, tracking whether each character begins a new part.
 */
using System;

namespace Renvilia.PHP.Syntax
{
    public static partial class SyntaxFacts
    {
        /// <summary>
        /// Groups of member modifiers, in the order the coding style (PSR-12) writes them:
        /// <c>abstract</c>/<c>final</c>, the visibility, <c>static</c>, <c>readonly</c>.
        /// </summary>
        public enum ModifierKind
        {
            /// <summary>Not a modifier.</summary>
            None = 0,
            /// <summary>
            /// The values rise from 1 to 4 in the order the summary gives for writing the groups.
            /// </summary>
            Inheritance = 1,
            Visibility = 2,
            Static = 3,
            ReadOnly = 4,
        }

        /// <summary>
        /// The group of a modifier token, <see cref="ModifierKind.None"/> for other tokens.
        /// </summary>
        public static ModifierKind GetModifierKind(Tokens token)
        {
            switch (token)
            {
                case Tokens.T_ABSTRACT:
                case Tokens.T_FINAL:
                    return ModifierKind.Inheritance;
                case Tokens.T_PUBLIC:
                case Tokens.T_PROTECTED:
                case Tokens.T_PRIVATE:
                // The set-only visibilities such as private(set) fall in the same group as public,
                // protected and private.
                case Tokens.T_PUBLIC_SET:
                case Tokens.T_PROTECTED_SET:
                case Tokens.T_PRIVATE_SET:
                    return ModifierKind.Visibility;
                case Tokens.T_STATIC:
                    return ModifierKind.Static;
                case Tokens.T_READONLY:
                    return ModifierKind.ReadOnly;
                default:
                    return ModifierKind.None;
            }
        }

        /// <summary>
        /// Recognizes a modifier keyword (case-insensitive), e.g. <c>public</c> or <c>private(set)</c>.
        /// </summary>
        public static bool TryGetModifierKind(ReadOnlySpan<char> word, out Tokens token, out ModifierKind kind)
        {
            token = default;

            // The word must match a keyword completely, ignoring case, so "PUBLIC" matches but
            // "private( set )" with spaces does not.
            if (word.Equals("abstract".AsSpan(), StringComparison.OrdinalIgnoreCase)) token = Tokens.T_ABSTRACT;
            else if (word.Equals("final".AsSpan(), StringComparison.OrdinalIgnoreCase)) token = Tokens.T_FINAL;
            else if (word.Equals("public".AsSpan(), StringComparison.OrdinalIgnoreCase)) token = Tokens.T_PUBLIC;
            else if (word.Equals("protected".AsSpan(), StringComparison.OrdinalIgnoreCase)) token = Tokens.T_PROTECTED;
            else if (word.Equals("private".AsSpan(), StringComparison.OrdinalIgnoreCase)) token = Tokens.T_PRIVATE;
            else if (word.Equals("public(set)".AsSpan(), StringComparison.OrdinalIgnoreCase)) token = Tokens.T_PUBLIC_SET;
            else if (word.Equals("protected(set)".AsSpan(), StringComparison.OrdinalIgnoreCase)) token = Tokens.T_PROTECTED_SET;
            else if (word.Equals("private(set)".AsSpan(), StringComparison.OrdinalIgnoreCase)) token = Tokens.T_PRIVATE_SET;
            else if (word.Equals("static".AsSpan(), StringComparison.OrdinalIgnoreCase)) token = Tokens.T_STATIC;
            else if (word.Equals("readonly".AsSpan(), StringComparison.OrdinalIgnoreCase)) token = Tokens.T_READONLY;

            // The group comes from the token, so a word that matched no keyword returns false only
            // if GetModifierKind maps the default token to None.
            kind = GetModifierKind(token);
            return kind != ModifierKind.None;
        }

        /// <summary>
        /// Whether the text is a PHP identifier (<c>[a-zA-Z_\x80-\xff][a-zA-Z0-9_\x80-\xff]*</c>);
        /// with <paramref name="allowFQN"/> also a namespaced name (<c>\A\B</c>, <c>A\B</c>).
        /// </summary>
        public static bool IsValidIdentifier(ReadOnlySpan<char> name, bool allowFQN)
        {
            // The leading separator is only skipped when namespaced names are allowed, so "\A" is
            // checked as "A".
            if (allowFQN && name.Length != 0 && name[0] == QualifiedName.Separator)
            {
                name = name.Slice(1);
            }

            // This rejects empty text, and also a lone "\" once its separator has been stripped.
            if (name.IsEmpty)
            {
                return false;
            }

            bool partStart = true;
            for (int i = 0; i < name.Length; i++)
            {
                var c = name[i];
                // A separator only starts a new part if it follows a non-empty part and is not the
                // last character. Otherwise it fails the letter test below, so "A\\B" and "A\" are
                // rejected.
                if (c == QualifiedName.Separator && allowFQN && !partStart && i + 1 < name.Length)
                {
                    partStart = true;
                    continue;
                }

                // Any character from 0x80 up counts as a letter, matching the \x80-\xff range.
                var letter = c == '_' || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c >= 0x80;
                // Digits pass only inside a part, so "a1" is valid but "A\1B" fails at the '1'.
                if (!letter && (partStart || c < '0' || c > '9'))
                {
                    return false;
                }

                partStart = false;
            }

            return true;
        }
    }
}
