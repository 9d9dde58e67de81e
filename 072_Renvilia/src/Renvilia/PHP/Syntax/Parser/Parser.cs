/*
 * Turns a lexer's token stream into a syntax tree that the supplied factory builds. Parse first
 * resets all state. ReadTokens then buffers the significant tokens into _tokens, dropping
 * whitespace, comments and open tags but giving each pending doc comment to the next token it
 * keeps, and MergeNames folds backslash-joined names into single name tokens. Parsing then moves
 * _pos over that list, which ends with one EOF token that Next never moves past, so lookahead
 * beyond the end sees EOF. Syntax errors are reported and thrown as SyntaxErrorException. A
 * namespace declaration swaps in its own naming context and member list and restores the outer
 * ones when it is done.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// PHP parser: recursive descent for declarations and statements, precedence climbing for
    /// expressions. Builds the tree through an <see cref="INodesFactory{TNode, TSpan}"/>, resolves
    /// names through the naming context, attaches doc comments to the declarations they precede and
    /// reports syntax errors to the error sink, recovering at <c>;</c> and <c>}</c>.
    /// </summary>
    public sealed partial class Parser
    {
        /// <summary>A token read from the lexer.</summary>
        struct Token
        {
            /// <summary>
            /// The token kind; after MergeNames a written name can also be T_NAME_QUALIFIED,
            /// T_NAME_FULLY_QUALIFIED or T_NAME_RELATIVE.
            /// </summary>
            public Tokens Kind;
            /// <summary>
            /// Span reported by the lexer; MergeNames treats two tokens as touching when one's end
            /// equals the next one's start.
            /// </summary>
            public Span Span;
            public string Text;
            /// <summary>
            /// Semantic value from the lexer; name tokens built by MergeNames leave it at its
            /// default.
            /// </summary>
            public SemanticValueType Value;
            /// <summary>The doc comment right before the token, or <c>null</c>.</summary>
            public IDocBlock DocComment;
        }

        /// <summary>Thrown on a syntax error; caught where parsing recovers.</summary>
        sealed class SyntaxErrorException : Exception
        {
        }

        /// <summary>
        /// Set by Parse and reset to null by Clear, so the helpers below work only during a Parse
        /// call.
        /// </summary>
        INodesFactory<LangElement, Span> _factory;
        IErrorSink<Span> _errors;
        LanguageFeatures _features;

        /// <summary>
        /// Filled once per parse; its last element is the EOF token added by ReadTokens.
        /// </summary>
        readonly List<Token> _tokens = new List<Token>();
        /// <summary>
        /// Index of the current token; Next never moves it past the last index.
        /// </summary>
        int _pos;

        /// <summary>Position of the first token of the text, comments and open tag included.</summary>
        int _textStart;

        /// <summary>Naming context of the code being parsed.</summary>
        NamingContext _naming;

        /// <summary>Depth of function bodies and conditional blocks; declarations inside are conditional.</summary>
        int _conditionalDepth;

        /// <summary>Declarations made in the current namespace, to be given their <see cref="NamespaceDecl"/>.</summary>
        readonly List<LangElement> _namespaceMembers = new List<LangElement>();

        /// <summary>Span of the last error, so one place is reported once.</summary>
        Span _lastErrorSpan = Span.Invalid;

        /// <summary>Number of tokens the last <see cref="Parse"/> skipped to recover from syntax errors.</summary>
        public int TokensDiscarded { get; private set; }

        /// <summary>
        /// Parses the tokens of <paramref name="lexer"/> into a <see cref="GlobalCode"/>.
        /// </summary>
        /// <param name="lexer">Source of tokens.</param>
        /// <param name="astFactory">Creates the nodes.</param>
        /// <param name="language">Language features (PHP version).</param>
        /// <param name="errors">Receives syntax errors; may be <c>null</c>.</param>
        /// <returns>The <see cref="GlobalCode"/> created by <paramref name="astFactory"/>.</returns>
        public LangElement Parse(ITokenProvider<SemanticValueType, Span> lexer, INodesFactory<LangElement, Span> astFactory, LanguageFeatures language, IErrorSink<Span> errors = null)
        {
            // Drops the tokens and namespace state of an earlier run, so one instance can be
            // reused.
            Clear();

            _factory = astFactory ?? throw new ArgumentNullException(nameof(astFactory));
            _errors = errors;
            _features = language;
            // The root context has no namespace; ParseNamespace replaces it for each namespace
            // body and puts it back afterwards.
            _naming = new NamingContext(null);

            ReadTokens(lexer);

            var statements = new List<Statement>();
            ParseTopStatements(statements);

            // The EOF token is last and never starts before the end of the last kept token, so its
            // end closes the file's span; Math.Max keeps the span from ending before the first
            // token.
            var end = _tokens[_tokens.Count - 1].Span.End;
            return _factory.GlobalCode(Span.FromBounds(_textStart, Math.Max(_textStart, end)), statements.ToArray(), _naming);
        }

        /// <summary>
        /// Releases the state of the last parse, so the parser can be pooled.
        /// </summary>
        public void Clear()
        {
            _tokens.Clear();
            _pos = 0;
            _factory = null;
            _errors = null;
            _naming = null;
            _conditionalDepth = 0;
            _namespaceMembers.Clear();
            _lastErrorSpan = Span.Invalid;
            TokensDiscarded = 0;
        }

        #region Tokens

        void ReadTokens(ITokenProvider<SemanticValueType, Span> lexer)
        {
            // End of the last kept token, so the EOF token can be placed after it.
            int lastEnd = 0;
            _textStart = -1;
            for (; ; )
            {
                var kind = (Tokens)lexer.GetNextToken();
                // Runs on the first token only, before trivia is skipped, so _textStart includes a
                // leading open tag or comment; an invalid position counts as 0.
                if (_textStart < 0)
                {
                    var first = lexer.TokenPosition;
                    _textStart = first.IsValid ? first.Start : 0;
                    lastEnd = _textStart;
                }

                // A negative kind also ends input; the zero-length EOF token gets any doc comment
                // still pending, such as one at the very end of the file.
                if (kind == Tokens.EOF || (int)kind < 0)
                {
                    var span = lexer.TokenPosition;
                    _tokens.Add(new Token { Kind = Tokens.EOF, Span = new Span(Math.Max(lastEnd, span.IsValid ? span.Start : 0), 0), Text = string.Empty, DocComment = lexer.DocComment });
                    lexer.DocComment = null;
                    break;
                }

                switch (kind)
                {
                    // Trivia is dropped; a doc comment is not lost, because the lexer holds it in
                    // DocComment until the next kept token takes it below.
                    case Tokens.T_WHITESPACE:
                    case Tokens.T_COMMENT:
                    case Tokens.T_DOC_COMMENT:
                    case Tokens.T_OPEN_TAG:
                        continue;
                }

                var doc = lexer.DocComment;
                if (doc != null)
                {
                    // Clearing it on the lexer gives the doc comment to this one token only.
                    lexer.DocComment = null;
                }

                var token = new Token
                {
                    Kind = kind,
                    Span = lexer.TokenPosition,
                    Text = lexer.TokenText,
                    Value = lexer.TokenValue,
                    DocComment = doc,
                };

                _tokens.Add(token);
                lastEnd = token.Span.End;
            }

            // Merging runs on the whole list because it looks ahead over several tokens.
            MergeNames();
        }

        /// <summary>
        /// Joins the tokens of a written name, <c>A\B</c>, <c>\A</c>, <c>namespace\A</c>, into one name token.
        /// A keyword before <c>\</c> stays a keyword (<c>extends\A</c>), except the soft ones.
        /// </summary>
        void MergeNames()
        {
            // Tokens touch only when nothing, not even whitespace or a comment, lay between them,
            // so `A \ B` stays three tokens.
            bool Adjacent(int a, int b) => _tokens[a].Span.End == _tokens[b].Span.Start;
            // True when token i is a `\` touching an identifier; IsIdentifier accepts keyword
            // text, so in `A\class` the keyword joins the name, while EOF is never absorbed.
            bool SeparatorAndIdentifier(int i) => i + 1 < _tokens.Count && _tokens[i].Kind == Tokens.T_NS_SEPARATOR && IsIdentifier(_tokens[i + 1]) && _tokens[i + 1].Kind != Tokens.EOF && Adjacent(i, i + 1);

            var result = new List<Token>(_tokens.Count);
            for (int i = 0; i < _tokens.Count; i++)
            {
                var t = _tokens[i];
                Tokens kind;
                int last;
                // `\A...` becomes a fully qualified name.
                if (t.Kind == Tokens.T_NS_SEPARATOR && SeparatorAndIdentifier(i))
                {
                    kind = Tokens.T_NAME_FULLY_QUALIFIED;
                    last = i + 1;
                }
                else if (t.Kind == Tokens.T_NAMESPACE && i + 1 < _tokens.Count && Adjacent(i, i + 1) && SeparatorAndIdentifier(i + 1))
                {
                    kind = Tokens.T_NAME_RELATIVE;
                    last = i + 2;
                }
                else if ((t.Kind == Tokens.T_STRING || t.Kind == Tokens.T_ENUM || t.Kind == Tokens.T_READONLY || t.Kind == Tokens.T_MATCH)
                    && i + 1 < _tokens.Count && Adjacent(i, i + 1) && SeparatorAndIdentifier(i + 1))
                {
                    kind = Tokens.T_NAME_QUALIFIED;
                    last = i + 2;
                }
                else
                {
                    result.Add(t);
                    continue;
                }

                // Each further touching `\X` pair extends the name; for `A\B\C` starting at i,
                // last is set to i + 2 and the loop moves it to i + 4.
                while (last + 1 < _tokens.Count && Adjacent(last, last + 1) && SeparatorAndIdentifier(last + 1))
                {
                    last += 2;
                }

                // The parts touch, so their joined text equals the source text of the whole name.
                var text = new System.Text.StringBuilder();
                for (int k = i; k <= last; k++)
                {
                    text.Append(_tokens[k].Text);
                }

                // The merged token keeps the doc comment of its first part.
                result.Add(new Token
                {
                    Kind = kind,
                    Span = Span.FromBounds(t.Span.Start, _tokens[last].Span.End),
                    Text = text.ToString(),
                    DocComment = t.DocComment,
                });

                // The loop's i++ then moves to the token after the name.
                i = last;
            }

            _tokens.Clear();
            _tokens.AddRange(result);
        }

        Token Current => _tokens[_pos];

        Tokens Kind => _tokens[_pos].Kind;

        /// <summary>
        /// Lookahead is clamped to the last index, so peeking past the end returns EOF instead of
        /// throwing.
        /// </summary>
        Tokens Peek(int n = 1) => _tokens[Math.Min(_pos + n, _tokens.Count - 1)].Kind;

        Token PeekToken(int n = 1) => _tokens[Math.Min(_pos + n, _tokens.Count - 1)];

        /// <summary>End of the last consumed token.</summary>
        int PrevEnd => _pos > 0 ? _tokens[_pos - 1].Span.End : 0;

        /// <summary>
        /// Span from start to the end of the last consumed token; if nothing was consumed after
        /// start, Math.Max gives an empty span, e.g. start 10 with PrevEnd 8 gives 10..10.
        /// </summary>
        Span SpanFrom(int start) => Span.FromBounds(start, Math.Max(start, PrevEnd));

        Token Next()
        {
            var t = _tokens[_pos];
            // At the last token (EOF) _pos stays put, so repeated Next calls keep returning EOF
            // and loops that stop at EOF end.
            if (_pos < _tokens.Count - 1)
            {
                _pos++;
            }

            return t;
        }

        bool Accept(Tokens kind)
        {
            if (Kind == kind)
            {
                Next();
                return true;
            }

            return false;
        }

        Token Expect(Tokens kind, string expected)
        {
            if (Kind != kind)
            {
                // Unexpected has already reported the error; throwing unwinds to the nearest catch
                // of SyntaxErrorException.
                throw Unexpected(expected);
            }

            return Next();
        }

        /// <summary>
        /// The <c>}</c> closing a block; at the end of the file it is reported and the block is kept,
        /// so an unfinished file still has its declarations.
        /// </summary>
        void ExpectClosingBrace()
        {
            if (Kind == Tokens.EOF)
            {
                ReportError(Current.Span, "unexpected end of file, expecting '}'");
                return;
            }

            Expect(Tokens.T_RBRACE, "'}'");
        }

        /// <summary>Accepts <c>;</c> or <c>?&gt;</c> at the end of a statement.</summary>
        void ExpectSemicolon()
        {
            // `?>` ends a statement just like `;`.
            if (Kind == Tokens.T_SEMI || Kind == Tokens.T_CLOSE_TAG)
            {
                Next();
            }
            else if (Kind == Tokens.EOF)
            {
                // the statement is kept
                ReportError(Current.Span, "unexpected end of file, expecting ';'");
            }
            else
            {
                throw Unexpected("';'");
            }
        }

        /// <summary>Reports the current token as unexpected.</summary>
        SyntaxErrorException Unexpected(string expected)
        {
            var t = Current;
            // EOF has empty text, so it is named as "end of file".
            var found = t.Kind == Tokens.EOF ? "end of file" : $"'{t.Text}'";
            ReportError(t.Span, expected != null ? $"unexpected {found}, expecting {expected}" : $"unexpected {found}");
            // Returned rather than thrown, so each call site ends its path with an explicit throw.
            return new SyntaxErrorException();
        }

        /// <summary>Reports an error that does not stop parsing.</summary>
        void ReportError(Span span, ErrorInfo info, params string[] args)
        {
            // Unlike the string overload this one does not suppress repeats; both do nothing when
            // no sink was given.
            _errors?.Error(span, info, args);
        }

        void ReportError(Span span, string message)
        {
            // Only the last error's span is remembered, so a repeat at the same place is dropped,
            // while an error elsewhere replaces the remembered span.
            if (span == _lastErrorSpan)
            {
                return;
            }

            _lastErrorSpan = span;
            _errors?.Error(span, FatalErrors.SyntaxError, message);
        }

        /// <summary>
        /// Skips tokens after a syntax error: up to and including a <c>;</c> or <c>}</c> of the same
        /// nesting, or up to a <c>}</c> closing the enclosing block.
        /// </summary>
        void Recover(int startPos)
        {
            // Skipped tokens are counted in finally, so the count holds even if skipping throws.
            var from = _pos;
            try
            {
                SkipToRecoveryPoint(startPos);
            }
            finally
            {
                TokensDiscarded += _pos - from;
            }
        }

        void SkipToRecoveryPoint(int startPos)
        {
            // depth counts the braces opened while skipping; moved tells whether any token has
            // been consumed since startPos.
            int depth = 0;
            bool moved = _pos != startPos;
            // At EOF skipping stops without consuming, so the caller's EOF checks still end its
            // loop.
            while (Kind != Tokens.EOF)
            {
                switch (Kind)
                {
                    case Tokens.T_LBRACE:
                    // `{$` and `${` inside strings open a brace too and are closed by `}`.
                    case Tokens.T_CURLY_OPEN:
                    case Tokens.T_DOLLAR_OPEN_CURLY_BRACES:
                        depth++;
                        break;

                    case Tokens.T_RBRACE:
                        // A `}` at depth 0 belongs to the enclosing block and is left for it; only
                        // when it is the token parsing started at is it consumed, so parsing moves
                        // on instead of meeting the same token again.
                        if (depth == 0)
                        {
                            if (!moved)
                            {
                                // the block cannot close here (e.g. a '}' at the top level)
                                Next();
                            }

                            return;
                        }

                        // Closing the outermost brace opened while skipping ends recovery after
                        // it; in `x { a; } y` the `;` at depth 1 is passed over and the `}` takes
                        // depth from 1 to 0, so parsing resumes at y.
                        if (--depth == 0)
                        {
                            Next();
                            return;
                        }

                        break;

                    case Tokens.T_SEMI:
                    case Tokens.T_CLOSE_TAG:
                        // Only a `;` or `?>` outside skipped braces ends the statement.
                        if (depth == 0)
                        {
                            Next();
                            return;
                        }

                        break;
                }

                Next();
                moved = true;
            }
        }

        /// <summary>Whether the token can stand as an identifier (names and keywords).</summary>
        static bool IsIdentifier(Token t)
        {
            // T_STRING always counts; string parts, variables and EOF never count, whatever their
            // text.
            switch (t.Kind)
            {
                case Tokens.T_STRING:
                    return true;

                case Tokens.T_INLINE_HTML:
                case Tokens.T_ENCAPSED_AND_WHITESPACE:
                case Tokens.T_CONSTANT_ENCAPSED_STRING:
                case Tokens.T_STRING_VARNAME:
                case Tokens.T_NUM_STRING:
                case Tokens.T_VARIABLE:
                case Tokens.EOF:
                    return false;
            }

            // Any other kind, keywords included, counts when its text has identifier form: a
            // letter or `_` first, then letters, digits or `_`; char.IsLetter admits non-ASCII
            // letters, and merged names fail because of their `\`.
            var text = t.Text;
            if (string.IsNullOrEmpty(text) || !(char.IsLetter(text[0]) || text[0] == '_'))
            {
                return false;
            }

            for (int i = 1; i < text.Length; i++)
            {
                if (!(char.IsLetterOrDigit(text[i]) || text[i] == '_'))
                {
                    return false;
                }
            }

            return true;
        }

        Token ExpectIdentifier()
        {
            if (!IsIdentifier(Current))
            {
                throw Unexpected("identifier");
            }

            return Next();
        }

        static bool IsName(Tokens kind) => kind == Tokens.T_STRING || kind == Tokens.T_NAME_QUALIFIED || kind == Tokens.T_NAME_FULLY_QUALIFIED || kind == Tokens.T_NAME_RELATIVE;

        /// <summary>Whether the current token is a contextual keyword written as <see cref="Tokens.T_STRING"/>.</summary>
        bool IsContextual(string keyword, int n = 0)
        {
            // n is an offset from the current token; the text is compared case-insensitively, as
            // PHP keywords are.
            var t = PeekToken(n);
            return (t.Kind == Tokens.T_STRING || IsIdentifier(t)) && string.Equals(t.Text, keyword, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Takes the doc comment of the token at <paramref name="pos"/>.</summary>
        IDocBlock TakeDocComment(int pos)
        {
            // Token is a struct, so the copy t is cleared and written back; the doc comment is
            // read from the list before the write, so it is returned once and later calls for the
            // same position get null.
            var t = _tokens[pos];
            if (t.DocComment != null)
            {
                t.DocComment = null;
                var doc = _tokens[pos].DocComment;
                _tokens[pos] = t;
                return doc;
            }

            return null;
        }

        static void SetDocComment(LangElement element, IDocBlock doc)
        {
            if (doc != null && element != null)
            {
                element.SetPHPDoc(doc);
            }
        }

        #endregion

        #region Names

        /// <summary>Reads a name token as it is written.</summary>
        QualifiedName ReadName(Token t)
        {
            // Fully qualified names are parsed as such, relative ones are resolved here, and all
            // others are returned as written for the caller to resolve.
            switch (t.Kind)
            {
                case Tokens.T_NAME_FULLY_QUALIFIED:
                    return QualifiedName.Parse(t.Text, true);

                case Tokens.T_NAME_RELATIVE:
                    // namespace\A
                    var rest = t.Text.Substring(t.Text.IndexOf('\\') + 1);
                    var relative = QualifiedName.Parse(rest, false);
                    return Resolve(relative, AliasKind.Type, false);

                default:
                    return QualifiedName.Parse(t.Text, false);
            }
        }

        /// <summary>Resolves a name through the use aliases and the current namespace.</summary>
        QualifiedName Resolve(QualifiedName name, AliasKind kind, bool useAliases = true)
        {
            // The aliases are those that ParseUseAlias added to the current naming context.
            return QualifiedName.TranslateAlias(name, kind, useAliases ? _naming.Aliases : null, _naming.CurrentNamespace);
        }

        /// <summary>
        /// Resolves a function or constant name: an alias, or the name in the current namespace with
        /// the global name as the fallback when unqualified.
        /// </summary>
        TranslatedQualifiedName ResolveFunctionOrConstant(QualifiedName written, Span span, AliasKind kind)
        {
            // A fully qualified name is final and gets no fallback.
            if (written.IsFullyQualifiedName)
            {
                return new TranslatedQualifiedName(written, span, written, null);
            }

            // translated is also used below when no alias applied, as the out value of
            // TryTranslateAlias.
            if (QualifiedName.TryTranslateAlias(written, kind, _naming.Aliases, _naming.CurrentNamespace, out var translated))
            {
                return new TranslatedQualifiedName(translated, span, written, null);
            }

            QualifiedName? fallback = null;
            // Only an unqualified name inside a non-global namespace gets a fallback: `strlen` in
            // namespace `App` falls back to `\strlen`.
            if (written.IsSimpleName && _naming.CurrentNamespace.HasValue && _naming.CurrentNamespace.Value.Namespaces.Length != 0)
            {
                fallback = new QualifiedName(written.Name, Name.EmptyNames, true);
            }

            return new TranslatedQualifiedName(translated, span, written, fallback);
        }

        /// <summary>Creates the type reference of a class name written in code.</summary>
        TypeRef ClassTypeReference(Token t)
        {
            // `static` arrives as its own keyword token, not as a name.
            if (t.Kind == Tokens.T_STATIC)
            {
                return _factory.ReservedTypeReference(t.Span, ReservedTypeRef.ReservedType.@static);
            }

            var written = ReadName(t);
            // Only a single unqualified name can be self, parent or static; `\self` or `A\self` go
            // on as class names.
            if (written.IsSimpleName && !written.IsFullyQualifiedName)
            {
                var name = written.Name;
                if (name.IsSelfClassName) return _factory.ReservedTypeReference(t.Span, ReservedTypeRef.ReservedType.self);
                if (name.IsParentClassName) return _factory.ReservedTypeReference(t.Span, ReservedTypeRef.ReservedType.parent);
                if (name.IsStaticClassName) return _factory.ReservedTypeReference(t.Span, ReservedTypeRef.ReservedType.@static);
            }

            // When the translation reports false, its out value is still the name used for the
            // plain reference below.
            if (QualifiedName.TryTranslateAlias(written, AliasKind.Type, _naming.Aliases, _naming.CurrentNamespace, out var translated))
            {
                // a name resolved through an alias keeps the name as written
                return _factory.TranslatedTypeReference(t.Span, translated, _factory.TypeReference(t.Span, written));
            }

            return _factory.TypeReference(t.Span, translated);
        }

        /// <summary>Creates the type reference of a name in a type declaration (also primitive types).</summary>
        TypeRef TypeHintReference(Token t)
        {
            // The array and callable keywords map straight to primitive types.
            if (t.Kind == Tokens.T_ARRAY) return _factory.PrimitiveTypeReference(t.Span, PrimitiveTypeRef.PrimitiveType.array);
            if (t.Kind == Tokens.T_CALLABLE) return _factory.PrimitiveTypeReference(t.Span, PrimitiveTypeRef.PrimitiveType.callable);
            if (t.Kind == Tokens.T_STATIC) return _factory.ReservedTypeReference(t.Span, ReservedTypeRef.ReservedType.@static);

            // Only a single unqualified name can be a primitive type, so `\int` or `A\int` become
            // class references.
            if (t.Kind != Tokens.T_NAME_FULLY_QUALIFIED && t.Kind != Tokens.T_NAME_QUALIFIED && t.Kind != Tokens.T_NAME_RELATIVE
                && PrimitiveTypeRef.TryGetPrimitiveType(t.Text, out var primitive))
            {
                return _factory.PrimitiveTypeReference(t.Span, primitive);
            }

            return ClassTypeReference(t);
        }

        #endregion

        #region Top-level statements, namespaces, use

        void ParseTopStatements(List<Statement> statements)
        {
            while (Kind != Tokens.EOF)
            {
                // `namespace` starts a declaration only when followed by a name, `{` or `;`;
                // `namespace\A` never reaches here because MergeNames made it one relative name
                // token.
                if (Kind == Tokens.T_NAMESPACE && (IsName(Peek()) || Peek() == Tokens.T_LBRACE || Peek() == Tokens.T_SEMI))
                {
                    var ns = ParseNamespace();
                    if (ns != null)
                    {
                        statements.Add(ns);
                    }

                    continue;
                }

                // __halt_compiler ends parsing, and the tokens after it are left unread.
                if (Kind == Tokens.T_HALT_COMPILER)
                {
                    break;
                }

                ParseStatementInto(statements);
            }

            AddTrailingDocComment(statements);
        }

        Statement ParseNamespace()
        {
            var start = Current.Span.Start;
            // The doc comment above the keyword belongs to the namespace declaration.
            var doc = TakeDocComment(_pos);
            Next(); // namespace

            QualifiedName? name = null;
            Span nameSpan = Span.Invalid;
            if (IsName(Kind))
            {
                var t = Next();
                // The name is taken as absolute, and a leading `\` is dropped.
                var qn = QualifiedName.Parse(t.Text.TrimStart('\\'), true);
                // Every segment, the last one included, goes into the namespace list with an empty
                // base name, e.g. `A\B` gives namespaces [A, B].
                name = new QualifiedName(Name.EmptyBaseName, Concat(qn.Namespaces, qn.Name), true);
                nameSpan = t.Span;
            }

            // The outer context and member list are saved, so the declarations in this body are
            // tied only to this namespace and the outer state returns afterwards.
            var outerNaming = _naming;
            var outerMembers = new List<LangElement>(_namespaceMembers);
            _namespaceMembers.Clear();
            _naming = new NamingContext(name);
            // Kept in a local for the node, since _naming is restored before returning.
            var naming = _naming;

            var statements = new List<Statement>();
            bool simple;
            Span bodySpan;

            try
            {
                if (Kind == Tokens.T_LBRACE)
                {
                    simple = false;
                    var bodyStart = Next().Span.Start;
                    while (Kind != Tokens.T_RBRACE && Kind != Tokens.EOF)
                    {
                        ParseStatementInto(statements);
                    }

                    AddTrailingDocComment(statements);
                    ExpectClosingBrace();

                    bodySpan = SpanFrom(bodyStart);
                }
                else
                {
                    simple = true;
                    // The unbraced form needs a name; `namespace;` throws here and ends in the
                    // catch below.
                    if (!name.HasValue)
                    {
                        throw Unexpected("'{'");
                    }

                    ExpectSemicolon();
                    var bodyStart = PrevEnd;
                    // An unbraced body lasts until the next namespace declaration, __halt_compiler
                    // or EOF; unlike the top-level check, `namespace;` does not end it.
                    while (Kind != Tokens.EOF && !(Kind == Tokens.T_NAMESPACE && (IsName(Peek()) || Peek() == Tokens.T_LBRACE)) && Kind != Tokens.T_HALT_COMPILER)
                    {
                        ParseStatementInto(statements);
                    }

                    // Before a following `namespace` keyword a pending doc comment sits on that
                    // keyword token and is taken by its own ParseNamespace.
                    if (Kind == Tokens.EOF)
                    {
                        AddTrailingDocComment(statements);
                    }

                    bodySpan = SpanFrom(bodyStart);
                }
            }
            catch (SyntaxErrorException)
            {
                // On a syntax error the statements parsed so far are kept, the node is marked
                // unbraced and its body spans from the `namespace` keyword to the last consumed
                // token.
                simple = true;
                bodySpan = SpanFrom(start);
            }

            var body = _factory.Block(bodySpan, statements);
            var nsDecl = (NamespaceDecl)_factory.Namespace(SpanFrom(start), name, nameSpan, body, naming, simple);
            SetDocComment(nsDecl, doc);

            // Declarations gathered in _namespaceMembers while the body was parsed get this node
            // as their namespace; elements of other kinds are left alone.
            foreach (var member in _namespaceMembers)
            {
                switch (member)
                {
                    case TypeDecl t: t.ContainingNamespace = nsDecl; break;
                    case FunctionDecl f: f.ContainingNamespace = nsDecl; break;
                    case GlobalConstantDecl c: c.ContainingNamespace = nsDecl; break;
                }
            }

            _namespaceMembers.Clear();
            // Restores the outer list so an enclosing scope keeps collecting its own members.
            _namespaceMembers.AddRange(outerMembers);
            _naming = outerNaming;
            return nsDecl;
        }

        static Name[] Concat(Name[] names, Name last)
        {
            // An empty last name is dropped instead of appended; otherwise [A] with B gives [A,
            // B].
            if (string.IsNullOrEmpty(last.Value))
            {
                return names;
            }

            var result = new Name[names.Length + 1];
            names.CopyTo(result, 0);
            result[names.Length] = last;
            return result;
        }

        /// <summary><c>use A\B as C, function f, const X;</c> and group uses.</summary>
        Statement ParseUse()
        {
            var start = Next().Span.Start; // use
            // `use function` or `use const` sets the kind for every clause; without them the
            // clauses name types.
            var kind = ParseUseKind(AliasKind.Type);
            var uses = new List<UseBase>();

            do
            {
                var useStart = Current.Span.Start;
                var nameToken = Next();
                if (!IsName(nameToken.Kind))
                {
                    // Stepping back makes the error point at the token that is not a name.
                    _pos--;
                    throw Unexpected("name");
                }

                // Use names are absolute, so a leading `\` is dropped.
                var prefix = QualifiedName.Parse(nameToken.Text.TrimStart('\\'), true);

                // A group prefix is followed by a separate `\` token, because MergeNames merges
                // `\` only with a following identifier, not with `{`.
                if (Kind == Tokens.T_NS_SEPARATOR && Peek() == Tokens.T_LBRACE)
                {
                    // group use: A\{B, C as D}
                    Next();
                    Next();
                    var prefixNames = Concat(prefix.Namespaces, prefix.Name);
                    var items = new List<SimpleUse>();
                    while (Kind != Tokens.T_RBRACE)
                    {
                        var itemStart = Current.Span.Start;
                        // An item may override the statement's kind with its own `function` or
                        // `const`.
                        var itemKind = ParseUseKind(kind);
                        var itemToken = Next();
                        if (!IsName(itemToken.Kind))
                        {
                            _pos--;
                            throw Unexpected("name");
                        }

                        var rel = QualifiedName.Parse(itemToken.Text, false);
                        // Item `B\C` under prefix `A` becomes `A\B\C`, with namespaces [A, B] and
                        // name C.
                        var full = new QualifiedName(rel.Name, ConcatNames(prefixNames, rel.Namespaces), true);
                        items.Add(ParseUseAlias(itemStart, new QualifiedNameRef(itemToken.Span, full), itemKind));
                        // After a comma a `}` ends the loop at its check, so a trailing comma is
                        // accepted.
                        if (!Accept(Tokens.T_COMMA))
                        {
                            break;
                        }
                    }

                    Expect(Tokens.T_RBRACE, "'}'");
                    uses.Add(new GroupUse(SpanFrom(useStart), new QualifiedNameRef(nameToken.Span, new QualifiedName(Name.EmptyBaseName, prefixNames, true)), items));
                }
                else
                {
                    // The whole name is stored as fully qualified.
                    uses.Add(ParseUseAlias(useStart, new QualifiedNameRef(nameToken.Span, new QualifiedName(prefix.Name, prefix.Namespaces, true)), kind));
                }
            }
            while (Accept(Tokens.T_COMMA));

            ExpectSemicolon();
            return (Statement)_factory.Use(SpanFrom(start), uses, kind);
        }

        static Name[] ConcatNames(Name[] a, Name[] b)
        {
            var result = new Name[a.Length + b.Length];
            a.CopyTo(result, 0);
            b.CopyTo(result, a.Length);
            return result;
        }

        AliasKind ParseUseKind(AliasKind defaultKind)
        {
            // `function` and `const` count as a kind only when a name follows them.
            if (Kind == Tokens.T_FUNCTION && IsName(Peek()))
            {
                Next();
                return AliasKind.Function;
            }

            if (Kind == Tokens.T_CONST && IsName(Peek()))
            {
                Next();
                return AliasKind.Constant;
            }

            return defaultKind;
        }

        SimpleUse ParseUseAlias(int start, QualifiedNameRef name, AliasKind kind)
        {
            NameRef alias;
            bool separate = false;
            if (Accept(Tokens.T_AS))
            {
                // An explicit alias may be any identifier, keywords included.
                var a = ExpectIdentifier();
                alias = new NameRef(a.Span, a.Text);
                separate = true;
            }
            else
            {
                // Without `as` the alias is the last segment, and its span covers the last
                // characters of the name token: `A\Foo` at 4..9 gives `Foo` at 6..9.
                var n = name.QualifiedName.Name;
                alias = new NameRef(new Span(name.Span.End - n.Value.Length, n.Value.Length), n);
            }

            bool added;
            // Each kind has its own alias table in the naming context.
            switch (kind)
            {
                case AliasKind.Function: added = _naming.AddFunctionAlias(alias.Name, name.QualifiedName); break;
                case AliasKind.Constant: added = _naming.AddConstantAlias(alias.Name, name.QualifiedName); break;
                default: added = _naming.AddAlias(alias.Name, name.QualifiedName); break;
            }

            // A rejected alias is reported, but the clause is still returned and parsing goes on.
            if (!added)
            {
                ReportError(alias.Span, $"cannot use {name.QualifiedName} as {alias.Name} because the name is already in use");
            }

            return new SimpleUse(SpanFrom(start), name, alias, separate, kind);
        }

        #endregion
    }
}
