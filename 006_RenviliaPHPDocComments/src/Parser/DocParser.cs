using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.PHP.Utilities;
using System;
using System.Collections.Generic;
using System.Text;

namespace Renvilia.PHP.DocComments.Parser
{
    /// <summary>
    /// Reads a doc comment: its summary and its tags. Tags read their own parts (type, variable, ...) through the
    /// reading methods; the current position is the end of <see cref="State"/>'s current token, so restoring a saved
    /// <see cref="State"/> rewinds. Token spans are relative to the text, <see cref="GetSpan"/> gives the position in the document.
    /// </summary>
    internal sealed class DocParser
    {
        readonly string _text;

        /// <summary>End of the readable text, exclusive.</summary>
        readonly int _end;

        DocParser(string text, int offset, NamingContext naming, int end)
        {
            _text = text ?? string.Empty;
            _end = Math.Min(end, _text.Length);
            Offset = offset;
            Naming = naming;
        }

        /// <summary>
        /// Position of the text in the document.
        /// </summary>
        public int Offset { get; }

        /// <summary>
        /// Naming context used to resolve type names, may be <c>null</c>.
        /// </summary>
        public NamingContext Naming { get; }

        /// <summary>
        /// The last consumed token.
        /// </summary>
        public DocTokenizerState State { get; set; }

        int Position => State.CurrentToken.Span.End;

        bool IsEnd(int index) => index >= _end;

        /// <summary>
        /// Creates a parser of <paramref name="text"/> placed at <paramref name="offset"/> in the document.
        /// </summary>
        public static DocParser Create(string text, int offset, DocTokenizerState state)
        {
            return new DocParser(text, offset, null, text != null ? text.Length : 0) { State = state };
        }

        #region Doc comment

        struct Line
        {
            /// <summary>Where the text of the line begins, after the indentation and the leading <c>*</c>.</summary>
            public int ContentStart;

            /// <summary>End of the line without trailing whitespace.</summary>
            public int ContentEnd;

            public bool IsEmpty => ContentEnd <= ContentStart;
        }

        /// <summary>
        /// Parses the doc comment <paramref name="source"/> (with or without <c>/**</c> and <c>*/</c>) found at <paramref name="offset"/>.
        /// </summary>
        /// <param name="source">The comment text.</param>
        /// <param name="offset">Position of the comment in the document; the tag spans are shifted by it.</param>
        /// <param name="naming">Naming context of the comment, may be <c>null</c>.</param>
        /// <param name="summary">The text before the first tag, without the comment markers.</param>
        /// <param name="firstTag">The first tag, linked to the next ones; <c>null</c> if there is none.</param>
        public static void Parse(string source, int offset, NamingContext naming, out string summary, out IDocEntry firstTag)
        {
            source ??= string.Empty;

            int start = 0, end = source.Length;
            if (source.StartsWith(DocCommentFacts.DocCommentPrefix, StringComparison.Ordinal))
            {
                start = DocCommentFacts.DocCommentPrefix.Length;
            }
            if (end - start >= DocCommentFacts.DocCommentSuffix.Length && source.EndsWith(DocCommentFacts.DocCommentSuffix, StringComparison.Ordinal))
            {
                end -= DocCommentFacts.DocCommentSuffix.Length;
            }

            var lines = SplitLines(source, start, end);

            firstTag = null;
            CommonTag last = null;
            int summaryEnd = end;

            for (int i = 0; i < lines.Count;)
            {
                if (!TryGetTagName(source, lines[i], out var name))
                {
                    i++;
                    continue;
                }

                if (firstTag == null)
                {
                    summaryEnd = lines[i].ContentStart;
                }

                var tag = DocTagsProvider.Catalog.CreateTag(name);
                var tagStart = lines[i].ContentStart;
                var tagEnd = lines[i].ContentEnd;

                // the following lines up to the next tag belong to the tag;
                // a WordPress hash "{ ... }" keeps its nested "@type" lines in the tag
                var blockDepth = OpensBlock(source, lines[i]) ? 1 : 0;
                var nested = tag is TypeVarDescTag tvar && tvar.AllowsWordPressArray;

                for (i++; i < lines.Count; i++)
                {
                    var line = lines[i];
                    if (line.IsEmpty) continue;

                    if (blockDepth > 0 && nested)
                    {
                        if (source[line.ContentStart] == '}') blockDepth--;
                        else if (OpensBlock(source, line)) blockDepth++;
                    }
                    else if (TryGetTagName(source, line, out _))
                    {
                        break;
                    }

                    tagEnd = line.ContentEnd;
                }

                tag.Name = name;
                tag.Span = new Span(offset + tagStart, tagEnd - tagStart);

                var parser = new DocParser(source, offset, naming, tagEnd)
                {
                    State = new DocTokenizerState(DocTokens.DOC_TAG, new Span(tagStart, name.Length + 1)),
                };

                tag.Parse(parser);
                tag.Text = parser.ReadAllText().Trim();

                if (last == null)
                {
                    firstTag = tag;
                }
                else
                {
                    last.Next = tag;
                }

                last = tag;
            }

            summary = Join(source, lines, summaryEnd).Trim();
        }

        static List<Line> SplitLines(string source, int start, int end)
        {
            var lines = new List<Line>();

            for (int lineStart = start; lineStart <= end;)
            {
                var lineEnd = lineStart;
                while (lineEnd < end && source[lineEnd] != '\n' && source[lineEnd] != '\r') lineEnd++;

                var content = lineStart;
                while (content < lineEnd && char.IsWhiteSpace(source[content])) content++;
                if (content < lineEnd && source[content] == '*' && lines.Count != 0)
                {
                    // leading asterisk of the comment line
                    content++;
                    while (content < lineEnd && char.IsWhiteSpace(source[content])) content++;
                }

                var contentEnd = lineEnd;
                while (contentEnd > content && char.IsWhiteSpace(source[contentEnd - 1])) contentEnd--;

                lines.Add(new Line { ContentStart = content, ContentEnd = contentEnd });

                if (lineEnd >= end) break;

                lineStart = lineEnd + TextUtils.LengthOfLineBreak(source, lineEnd);
            }

            return lines;
        }

        /// <summary>
        /// Gets the name of the tag that begins the line, without <c>@</c>.
        /// </summary>
        static bool TryGetTagName(string source, Line line, out string name)
        {
            var index = line.ContentStart;
            if (!line.IsEmpty && source[index] == DocCommentFacts.TagPrefix)
            {
                var nameEnd = index + 1;
                while (nameEnd < line.ContentEnd && IsTagNameChar(source[nameEnd])) nameEnd++;

                if ((nameEnd > index + 1 && char.IsLetter(source[index + 1])) || (nameEnd > index + 2 && source[index + 1] == '\\'))
                {
                    name = StringTable.AddShared(source.AsSpan(index + 1, nameEnd - index - 1)) ?? source.Substring(index + 1, nameEnd - index - 1);
                    return true;
                }
            }

            name = null;
            return false;
        }

        static bool IsTagNameChar(char c) => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '\\' || c == ':';

        static bool OpensBlock(string source, Line line) => !line.IsEmpty && source[line.ContentEnd - 1] == '{';

        /// <summary>
        /// Text of the lines up to <paramref name="end"/>, joined by line breaks.
        /// </summary>
        static string Join(string source, List<Line> lines, int end)
        {
            var sb = new StringBuilder();
            foreach (var line in lines)
            {
                if (line.ContentStart >= end) break;

                if (sb.Length != 0) sb.Append('\n');
                sb.Append(source, line.ContentStart, Math.Min(line.ContentEnd, end) - line.ContentStart);
            }

            return sb.ToString();
        }

        #endregion

        #region Reading

        /// <summary>
        /// Moves past <paramref name="length"/> characters from <paramref name="start"/>, as a token of kind <paramref name="kind"/>.
        /// </summary>
        void Accept(DocTokens kind, int start, int length)
        {
            State = new DocTokenizerState(kind, new Span(start, length));
        }

        /// <summary>
        /// Position after the spaces and tabs at the current position.
        /// </summary>
        int SkipWhitespace()
        {
            var index = Position;
            while (!IsEnd(index) && (_text[index] == ' ' || _text[index] == '\t')) index++;
            return index;
        }

        /// <summary>
        /// Consumes spaces and tabs; <c>true</c> if there were some.
        /// </summary>
        public bool ConsumeWhitespace()
        {
            var start = Position;
            var index = SkipWhitespace();
            if (index > start)
            {
                Accept(DocTokens.DOC_WHITESPACE, start, index - start);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Consumes <paramref name="c"/> at the current position.
        /// </summary>
        public bool Consume(char c)
        {
            var index = Position;
            if (!IsEnd(index) && _text[index] == c)
            {
                Accept(DocTokens.DOC_TEXT, index, 1);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Consumes the characters matching <paramref name="predicate"/> (the character and its index in the consumed text).
        /// </summary>
        /// <param name="predicate">Whether to consume the character.</param>
        /// <param name="text">The consumed text.</param>
        /// <param name="span">Position of the consumed text in the document.</param>
        /// <returns>Whether a character was consumed.</returns>
        public bool Consume(Func<char, int, bool> predicate, out ReadOnlySpan<char> text, out Span span)
        {
            var start = Position;
            var index = start;
            while (!IsEnd(index) && predicate(_text[index], index - start)) index++;

            if (index > start)
            {
                Accept(DocTokens.DOC_TEXT, start, index - start);
                text = _text.AsSpan(start, index - start);
                span = new Span(Offset + start, index - start);
                return true;
            }

            text = default;
            span = Span.Invalid;
            return false;
        }

        /// <summary>
        /// Consumes <paramref name="text"/> at the current position.
        /// </summary>
        public bool TryConsume(ReadOnlySpan<char> text)
        {
            var index = Position;
            if (!text.IsEmpty && _end - index >= text.Length && _text.AsSpan(index, text.Length).SequenceEqual(text))
            {
                Accept(DocTokens.DOC_TEXT, index, text.Length);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the next word (characters up to a whitespace), skipping whitespace before it.
        /// </summary>
        public bool TryReadWord(out ReadOnlySpan<char> word) => TryReadWord(out word, out _);

        /// <summary>
        /// Reads the next word (characters up to a whitespace), skipping whitespace before it.
        /// </summary>
        /// <param name="word">The word.</param>
        /// <param name="span">Position of the word in the document.</param>
        public bool TryReadWord(out ReadOnlySpan<char> word, out Span span)
        {
            var start = SkipWhitespace();
            var index = start;
            while (!IsEnd(index) && !char.IsWhiteSpace(_text[index])) index++;

            if (index > start)
            {
                Accept(DocTokens.DOC_TEXT, start, index - start);
                word = _text.AsSpan(start, index - start);
                span = new Span(Offset + start, index - start);
                return true;
            }

            word = default;
            span = Span.Invalid;
            return false;
        }

        /// <summary>
        /// Reads the next word if it is <paramref name="word"/> (ignoring case); otherwise nothing is consumed.
        /// </summary>
        public bool TryReadWord(string word)
        {
            var state = State;
            if (TryReadWord(out var next) && next.Equals(word.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            State = state;
            return false;
        }

        /// <summary>
        /// Reads an identifier (letters, digits and <c>_</c>, not starting with a digit), skipping whitespace before it.
        /// </summary>
        public bool TryReadIdentifier(out ReadOnlySpan<char> identifier, out Span span)
        {
            var start = SkipWhitespace();
            var index = start;
            if (!IsEnd(index) && IsIdentifierStart(_text[index]))
            {
                index++;
                while (!IsEnd(index) && IsIdentifierChar(_text[index])) index++;

                Accept(DocTokens.DOC_IDENTIFIER, start, index - start);
                identifier = _text.AsSpan(start, index - start);
                span = new Span(Offset + start, index - start);
                return true;
            }

            identifier = default;
            span = Span.Invalid;
            return false;
        }

        /// <summary>
        /// Reads a qualified name, <c>\A\B</c> or <c>A\B</c>, skipping whitespace before it.
        /// </summary>
        public bool TryReadFQN(out QualifiedName fqn, out Span span)
        {
            var start = SkipWhitespace();
            var index = start;

            if (!IsEnd(index) && _text[index] == QualifiedName.Separator) index++;

            var nameStart = index;
            while (!IsEnd(index) && IsIdentifierStart(_text[index]))
            {
                index++;
                while (!IsEnd(index) && IsIdentifierChar(_text[index])) index++;

                if (!IsEnd(index + 1) && _text[index] == QualifiedName.Separator && IsIdentifierStart(_text[index + 1]))
                {
                    index++;
                }
                else
                {
                    break;
                }
            }

            if (index > nameStart)
            {
                Accept(DocTokens.DOC_IDENTIFIER, start, index - start);
                fqn = QualifiedName.Parse(_text.AsSpan(start, index - start));
                span = new Span(Offset + start, index - start);
                return true;
            }

            fqn = default;
            span = Span.Invalid;
            return false;
        }

        /// <summary>
        /// Reads a type name, skipping whitespace before it.
        /// </summary>
        /// <param name="extendedSyntax">
        /// Only a well-formed type name is read. Otherwise, a text that is not a whole well-formed type name
        /// is read up to the next whitespace, as older doc comments write types.
        /// </param>
        /// <param name="typeName">The type name token.</param>
        public bool TryReadTypeName(bool extendedSyntax, out DocToken typeName)
        {
            var start = SkipWhitespace();
            var text = _text.AsSpan(start, Math.Max(0, _end - start));

            int length = 0;
            if (TypeNameParser.Parse(text, ConsumeTypeNameHelper.s_Instance, 0, out var span) && span.End > 0)
            {
                length = span.End;
            }

            if (!extendedSyntax && !text.IsEmpty && text[0] != '$' &&
                (length == 0 || (length < text.Length && !char.IsWhiteSpace(text[length]))))
            {
                // the word as it is written
                length = 0;
                while (length < text.Length && !char.IsWhiteSpace(text[length])) length++;
            }

            if (length > 0)
            {
                Accept(DocTokens.DOC_TYPENAME, start, length);
                typeName = State.CurrentToken;
                return true;
            }

            typeName = default;
            return false;
        }

        /// <summary>
        /// Reads a variable name <c>$name</c>, skipping whitespace before it.
        /// </summary>
        /// <param name="name">The name without <c>$</c>.</param>
        /// <param name="span">Position of the name with <c>$</c> in the document.</param>
        public bool TryReadVariable(out ReadOnlySpan<char> name, out Span span)
        {
            var start = SkipWhitespace();
            var index = start;
            if (!IsEnd(index + 1) && _text[index] == '$' && IsIdentifierStart(_text[index + 1]))
            {
                index += 2;
                while (!IsEnd(index) && IsIdentifierChar(_text[index])) index++;

                // "$this->prop" is not a variable name
                if (!(!IsEnd(index + 1) && _text[index] == '-' && _text[index + 1] == '>'))
                {
                    Accept(DocTokens.DOC_VARIABLE, start, index - start);
                    name = _text.AsSpan(start + 1, index - start - 1);
                    span = new Span(Offset + start, index - start);
                    return true;
                }
            }

            name = default;
            span = Span.Invalid;
            return false;
        }

        /// <summary>
        /// Reads the rest of the text; the indentation and the leading <c>*</c> of the following lines are left out.
        /// </summary>
        public string ReadAllText()
        {
            var start = Position;
            if (start >= _end)
            {
                return string.Empty;
            }

            Accept(DocTokens.DOC_TEXT, start, _end - start);

            var lines = SplitLines(_text, start, _end);
            if (lines.Count == 1)
            {
                return _text.Substring(lines[0].ContentStart, lines[0].ContentEnd - lines[0].ContentStart);
            }

            return Join(_text, lines, _end);
        }

        /// <summary>
        /// Text of the token.
        /// </summary>
        public ReadOnlySpan<char> GetSource(DocToken token) => _text.AsSpan(token.Span.Start, token.Span.Length);

        /// <summary>
        /// Position of the token in the document.
        /// </summary>
        public Span GetSpan(DocToken token) => new Span(Offset + token.Span.Start, token.Span.Length);

        /// <summary>
        /// Gets a shared instance of the string.
        /// </summary>
        public string Intern(ReadOnlySpan<char> text) => StringTable.AddShared(text) ?? text.ToString();

        static bool IsIdentifierStart(char c) => char.IsLetter(c) || c == '_' || c >= 0x80;

        static bool IsIdentifierChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c >= 0x80;

        #endregion
    }
}
