/*
 * Parses the reference part of a see or uses tag into one target: a URI, a class with an optional
 * member, a function, or an ambiguous element, plus a trailing label. ParseSee is static and works
 * on any text and offset. It saves the parser state first so the generic branch can rewind after a
 * word that turns out not to be a URI. Parse records only where the tag text starts, and TextSpan
 * joins that start with the inherited Text length.
 */
#nullable enable

using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// Both "see" and "uses" map to this class, each with its own documentation template.
    /// </summary>
    [DocEntryTag("see", documentation: "@see ${1:https://www.example.com}")]
    [DocEntryTag("uses", documentation: "@uses ${1:name::function} ${2:Name}")]
    public sealed class SeeTag : CommonTag
    {
        /// <summary>
        /// A value of -1 means Parse has not run, and TextSpan then returns Span.Invalid.
        /// </summary>
        int _text_start = -1;

        /// <summary>
        /// Span of the <see cref="CommonTag.Text"/> property in the containing <see cref="DocumentationComment.Text"/>.
        /// </summary>
        public Span TextSpan =>
            _text_start >= 0 && Text != null ? new Span(_text_start, Text.Length) : Span.Invalid;

        /// <summary>
        /// Returns true when a target is recognized; the label is then the remaining text trimmed.
        /// For example, "Foo\Bar::baz() Some label" goes through the generic branch and yields
        /// class Foo\Bar, member baz and label "Some label".
        /// </summary>
        public static bool ParseSee(string text, int offset, out string? label, out Span uri, out QualifiedNameRef @class, out NameRef member, out QualifiedNameRef @function, out QualifiedNameRef element)
        {
            var parser = DocParser.Create(text, offset, new DocTokenizerState(DocTokens.Unknown, default(Span), false));
            parser.ConsumeWhitespace();

            // Saved before any word is read so the generic branch can rewind to it.
            var start = parser.State;
            // All outputs are reset first, so on a false return every one of them is at its
            // default.
            label = null;
            uri = Span.Invalid;
            @class = default;
            member = default;
            @function = default;
            element = default;
            bool result = false;

            // In the explicit "function" form, "function Foo::bar()" sets class and member, and
            // "function foo()" sets function.
            if (parser.TryReadWord("function"))
            {
                parser.ConsumeWhitespace();

                if (parser.TryReadFQN(out var fqn, out var span))
                {
                    if (parser.TryConsume("::".AsSpan()))
                    {
                        @class = new QualifiedNameRef(span, fqn);

                        // Unlike the generic branch, a missing identifier after "::" leaves member
                        // at its default rather than giving it an empty name.
                        if (parser.TryReadIdentifier(out var name, out var n_span))
                        {
                            member = new NameRef(n_span, new Name(name.ToString()));
                        }
                    }
                    else
                    {
                        @function = new QualifiedNameRef(span, fqn);
                    }

                    // The parentheses are optional, so the result is true whether or not "()"
                    // follows.
                    parser.TryConsume("()".AsSpan());
                    parser.ConsumeWhitespace();
                    result = true;
                }
            }
            else if (parser.TryReadWord("class"))
            {
                parser.ConsumeWhitespace();
                // If no qualified name follows "class", result stays false and the call returns
                // false.
                if (parser.TryReadFQN(out var fqn, out var span))
                {
                    @class = new QualifiedNameRef(span, fqn);
                    result = true;
                }
            }
            else if (parser.TryReadWord(out var word, out var uri_span))
            {
                // <uri>
                if (word.IndexOf("://".AsSpan(), StringComparison.Ordinal) > 0 || word.IndexOf('.') >= 0)
                {
                    // The URI span covers the whole word just read. A word counts as a URI when it
                    // contains "://" after its first character or contains any '.'.
                    uri = uri_span;
                    result = true;
                }
                else
                {
                    // rewind
                    parser.State = start;

                    // context?
                    if (parser.TryReadFQN(out var fqn, out var fqn_span))
                    {
                        if (parser.TryConsume("::".AsSpan()))
                        {
                            // class
                            @class = new QualifiedNameRef(fqn_span, fqn);

                            // method
                            if (parser.TryReadIdentifier(out var name, out var n_span))
                            {
                                member = new NameRef(n_span, new Name(name.ToString()));
                            }
                            else
                            {
                                // With "Foo::" and no identifier, member still gets an empty name
                                // with a zero-length span at the end of the current token, so
                                // callers can tell that a member was started.
                                var fqn_token = parser.State.CurrentToken;
                                var fqn_token_span = parser.GetSpan(fqn_token);
                                member = new NameRef(new Span(fqn_token_span.End, 0), Syntax.Name.EmptyBaseName);
                            }

                            // An optional "()" after the member is skipped so it does not end up
                            // in the label.
                            parser.TryConsume("()".AsSpan());
                        }
                        else if (parser.TryConsume("()".AsSpan()))
                        {
                            // ()
                            @function = new QualifiedNameRef(fqn_span, fqn);
                        }
                        else
                        {
                            // not sure ... "And it could be either a function name or a class name"
                            element = new QualifiedNameRef(fqn_span, fqn);
                        }

                        // Any qualified name is accepted. When neither "::" nor "()" follows, only
                        // element is set, because the text could name either a function or a
                        // class.
                        result = true;
                    }
                }
            }

            if (result)
            {
                parser.ConsumeWhitespace();
                // The label can be an empty string when nothing follows the reference.
                label = parser.ReadAllText().Trim();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds parser.Offset to the end of the current token once whitespace is skipped. This
        /// gives the start that TextSpan pairs with Text.Length.
        /// </summary>
        internal override void Parse(DocParser parser)
        {
            parser.ConsumeWhitespace();
            _text_start = parser.Offset + parser.State.CurrentToken.Span.End;
        }

        public override string ToString() => $"@{Name} {Text}".TrimEnd(Array.Empty<char>());
    }
}
