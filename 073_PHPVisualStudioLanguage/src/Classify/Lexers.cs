/*
 * Colours PHP source in the editor from its parsed syntax tree, and also maps regex token kinds to
 * cached editor classification types. PhpAstClassifier subscribes to the buffer's AST provider,
 * and each AST change raises ClassificationChanged over the whole current snapshot. When the
 * editor then calls GetClassificationSpans, it maps the requested span into the AST's text version
 * and runs a fresh TypeNameVisitor over the global code. The visitor collects spans for type
 * names, namespaces, constants, labels, Laravel route parameters, unnecessary parentheses and
 * string escapes, dropping any outside the requested range. Each collected span is then tracked
 * forward into the requested snapshot.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Span = Renvilia.PHP.Text.Span;
using Encapsed = Renvilia.PHP.Syntax.Ast.EncapsedExpression;

namespace PHP.VisualStudio.Language.Classify
{
    #region RegexClasification

    /// <summary>
    /// Each property asks EditorParts.ClassificationTypeRegistryService for a type by name on first
    /// read and keeps it in a static field; a null lookup result is not cached, so the lookup
    /// repeats on every read until it succeeds.
    /// </summary>
    internal static class RegexClasification
    {
        #region Instances

        /// <summary>
        /// Backing caches for the properties below, null until the matching property is first read.
        /// </summary>
        static IClassificationType _alternation;
        static IClassificationType _anchor;
        static IClassificationType _comment;
        static IClassificationType _grouping;
        static IClassificationType _chclass;
        static IClassificationType _escape;
        static IClassificationType _quantifier;
        static IClassificationType _selfesc;
        static IClassificationType _text;

        /// <summary>
        /// The three grouping kinds share one classification; any kind not listed yields null, so
        /// callers must handle a null classification.
        /// </summary>
        public static IClassificationType GetClassification(PcreToken.KindEnum kind)
        {
            switch (kind)
            {
                case PcreToken.KindEnum.Alternation: return Alternation;
                case PcreToken.KindEnum.Anchor: return Anchor;
                case PcreToken.KindEnum.Comment: return Comment;
                case PcreToken.KindEnum.Grouping:
                case PcreToken.KindEnum.GroupingOpen:
                case PcreToken.KindEnum.GroupingClose: return Grouping;
                case PcreToken.KindEnum.CharacterClass: return CharacterClass;
                case PcreToken.KindEnum.OtherEscape: return OtherEscape;
                case PcreToken.KindEnum.Quantifier: return Quantifier;
                case PcreToken.KindEnum.SelfEscapedCharacter: return SelfEscapedCharacter;
                case PcreToken.KindEnum.Text: return Text;
                default: return null;
            }
        }

        public static IClassificationType Alternation
        {
            get { return _alternation ?? (_alternation = EditorParts.ClassificationTypeRegistryService.GetClassificationType("Regex - Alternation")); }
        }

        public static IClassificationType Anchor
        {
            get { return _anchor ?? (_anchor = EditorParts.ClassificationTypeRegistryService.GetClassificationType("Regex - Anchor")); }
        }

        public static IClassificationType Comment
        {
            get { return _comment ?? (_comment = EditorParts.ClassificationTypeRegistryService.GetClassificationType("Regex - Comment")); }
        }

        public static IClassificationType Grouping
        {
            get { return _grouping ?? (_grouping = EditorParts.ClassificationTypeRegistryService.GetClassificationType("Regex - Grouping")); }
        }

        public static IClassificationType CharacterClass
        {
            get { return _chclass ?? (_chclass = EditorParts.ClassificationTypeRegistryService.GetClassificationType("Regex - Character Class")); }
        }

        public static IClassificationType OtherEscape
        {
            get { return _escape ?? (_escape = EditorParts.ClassificationTypeRegistryService.GetClassificationType("Regex - Other Escape")); }
        }

        public static IClassificationType Quantifier
        {
            get { return _quantifier ?? (_quantifier = EditorParts.ClassificationTypeRegistryService.GetClassificationType("Regex - Quantifier")); }
        }

        public static IClassificationType SelfEscapedCharacter
        {
            get { return _selfesc ?? (_selfesc = EditorParts.ClassificationTypeRegistryService.GetClassificationType("Regex - Self Escaped Character")); }
        }

        public static IClassificationType Text
        {
            get { return _text ?? (_text = EditorParts.ClassificationTypeRegistryService.GetClassificationType("Regex - Text")); }
        }

        #endregion
    }

    #endregion

    #region PhpAstClassifier

    /// <summary>
    /// Provides static labels based on AST.
    /// </summary>
    public sealed class PhpAstClassifier : IClassifier
    {
        /// <summary>
        /// The buffer whose AST provider is subscribed to, whose current snapshot is reported on
        /// change, and which the AST's text version must belong to before spans are produced.
        /// </summary>
        private readonly ITextBuffer/*!*/_buffer;

        #region TypeNameVisitor

        /// <summary>
        /// Walks the syntax tree once per GetClassificationSpans call and collects (span,
        /// classification) pairs in the AST's text coordinates; an instance is built per request
        /// and not reused.
        /// </summary>
        sealed class TypeNameVisitor : TreeVisitor
        {
            /// <summary>
            /// Pairs are kept in visit order, not sorted by position.
            /// </summary>
            readonly List<Tuple<Span, IClassificationType>> _spans = new List<Tuple<Span, IClassificationType>>(64);

            /// <summary>
            /// The requested range, already tracked into the AST's version; Add drops anything
            /// outside it, and several visit methods use it to skip whole subtrees.
            /// </summary>
            readonly Span _span;

            readonly IFileInfo _file;

            /// <summary>
            /// Symbol tables of the file's project, used to resolve a referenced class name to its
            /// declaration so interfaces and enums get their own colour.
            /// </summary>
            ITables _tables => _file.Project.Tables;

            static IClassificationType TypeClassification(PhpMemberAttributes attributes)
            {
                // Only the exact Interface or exact Enum bit selects those colours; Trait, no
                // flag, or any combination such as Interface|Trait falls through to PhpType.
                switch (attributes & (PhpMemberAttributes.Trait | PhpMemberAttributes.Interface | PhpMemberAttributes.Enum))
                {
                    case PhpMemberAttributes.Interface: return PhpClassificationRegistry.PhpInterface;
                    case PhpMemberAttributes.Enum: return PhpClassificationRegistry.PhpEnum;
                    default: return PhpClassificationRegistry.PhpType;
                }
            }

            static IClassificationType TypeClassification(ITableType type)
            {
                // A null type (class name not found in the tables) is coloured as an ordinary
                // type.
                if (type != null)
                {
                    if (type.IsInterface)
                    {
                        return PhpClassificationRegistry.PhpInterface;
                    }
                    else if (type.IsEnum)
                    {
                        return PhpClassificationRegistry.PhpEnum;
                    }
                }

                return PhpClassificationRegistry.PhpType;
            }

            /// <summary>
            /// True while visiting the parts of a double-quoted string or non-nowdoc heredoc, so
            /// every string literal inside is scanned for escapes even without its own quotes;
            /// saved and restored around each nested visit.
            /// </summary>
            bool InDoubleQuoted { get; set; }

            public List<Tuple<Span, IClassificationType>> Spans => _spans;

            void Add(Span span, IClassificationType classification)
            {
                // The single filter every collected span passes: invalid spans, spans outside the
                // requested range and null classifications are dropped.
                if (span.IsValid && _span.IntersectsWith(span) && classification != null)
                {
                    this._spans.Add(Tuple.Create(span, classification));
                }
            }

            void Add(INamedTypeRef tref)
            {
                if (tref != null)
                {
                    // The colour is chosen from the resolved declaration, not from how the name is
                    // used.
                    this.Add(tref, TypeClassification(_tables.GetClass(tref.ClassName)));
                }
            }

            void Add(INamedTypeRef tref, IClassificationType type)
            {
                if (tref != null)
                {
                    this.Add(tref.Span, type);
                }
            }

            /// <summary>
            /// Each element is dereferenced directly, so the array must not contain null entries.
            /// </summary>
            void Add(INamedTypeRef[] trefs, IClassificationType type)
            {
                if (trefs != null)
                {
                    for (int i = 0; i < trefs.Length; i++)
                    {
                        this.Add(trefs[i].Span, type);
                    }
                }
            }

            public TypeNameVisitor(Span span, IFileInfo file)
            {
                _span = span;
                _file = file;
            }

            public override void VisitTranslatedTypeRef(TranslatedTypeRef x)
            {
                // Colours the type as written in source rather than the type it was translated to.
                VisitElement(x.OriginalType);
            }

            public override void VisitClassTypeRef(ClassTypeRef x)
            {
                this.Add(x);
            }

            public override void VisitPrimitiveTypeRef(PrimitiveTypeRef x)
            {
                this.Add(x.Span, PhpClassificationRegistry.PhpPrimitiveType);
            }

            public override void VisitReservedTypeRef(ReservedTypeRef x)
            {
                // Color only keyword tokens
                this.Add(x.Span, PhpClassificationRegistry.Keyword);
            }

            public override void VisitMultipleTypeRef(MultipleTypeRef x)
            {
                // In a union, the null, false and true pseudo types get keyword colour; every
                // other member is dispatched to its own visit method, so it is coloured exactly
                // once.
                var list = x.MultipleTypes;
                if (list != null)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        var tref = list[i];
                        if (tref.IsNullPseudoType() || tref.IsFalsePseudoType() || tref.IsTruePseudoType())
                        {
                            // Color only keyword tokens
                            this.Add(tref.Span, PhpClassificationRegistry.Keyword);
                        }
                        else
                        {
                            // Not to color type tokens twice
                            VisitElement(tref);
                        }
                    }
                }
            }

            public override void VisitTypeDecl(TypeDecl x)
            {
                // Heading and body are checked separately: a request covering only the body skips
                // the name and base types, and one missing the body still colours attributes.
                if (_span.IntersectsWith(x.HeadingSpan))
                {
                    this.Add(x.Name.Span, TypeClassification(x.MemberAttributes));
                    this.Add(x.BaseClass);
                    this.Add(x.ImplementsList, PhpClassificationRegistry.PhpInterface);

                    if (x.MemberAttributes.IsEnum())
                    {
                        // The backing type is visited only for enums; VisitMe dispatches back into
                        // this visitor so primitive backing types get primitive colour.
                        x.GetEnumBackingType()?.VisitMe(this);
                    }
                }

                if (_span.IntersectsWith(x.BodySpan))
                {
                    base.VisitTypeDecl(x);
                }
                else
                {
                    // class member attributes:
                    VisitAttributes(x);
                }
            }

            public override void VisitNamespaceDecl(NamespaceDecl x)
            {
                this.Add(x.QualifiedName.Span, PhpClassificationRegistry.Namespace);
                base.VisitNamespaceDecl(x);
            }

            public override void VisitEnumCaseDecl(EnumCaseDecl x)
            {
                // Decided to not color names of enum cases, these do not represent types and are usually just uppercased constant names.

                this.VisitElement(x.Expression);

                // enum case attributes:
                VisitAttributes(x);
            }

            public override void VisitFunctionDecl(FunctionDecl x)
            {
                // A function outside the request contributes only its attributes, skipping the
                // whole body.
                if (_span.IntersectsWith(x.Span))
                {
                    base.VisitFunctionDecl(x);
                }
                else
                {
                    // function attributes:
                    VisitAttributes(x);
                }
            }

            public override void VisitLabelStmt(LabelStmt x)
            {
                // Label declarations and goto targets share one classification.
                this.Add(x.LabelSpan, PhpClassificationRegistry.Labels);
            }

            public override void VisitGotoStmt(GotoStmt x)
            {
                this.Add(x.LabelName.Span, PhpClassificationRegistry.Labels);
            }

            public override void VisitGlobalConstantDecl(GlobalConstantDecl x)
            {
                this.Add(x.NameSpan, PhpClassificationRegistry.Constants);
                base.VisitGlobalConstantDecl(x);
            }

            public override void VisitGlobalConstUse(GlobalConstUse x)
            {
                this.Add(x.Span, PhpClassificationRegistry.Constants);
                base.VisitGlobalConstUse(x);
            }

            public override void VisitDirectStMtdCall(DirectStMtdCall x)
            {
                // Applies when the call is a Laravel route registration whose URI argument is a
                // string literal overlapping the request and the containing file has a path
                // segment named routes.
                if (LaravelRoute.IsRouteCall(x, out var routeUriRef, out _) && routeUriRef is StringLiteral routeUri && _span.IntersectsWith(routeUri.Span))
                {
                    var containingFilepath = x.ContainingSourceUnit.FilePath.AsSpan();
                    if (Renvilia.PHP.ControlFlow.PathUtils.IndexOfPathSegment(containingFilepath, "routes".AsSpan(), StringComparison.Ordinal) >= 0)
                    {
                        foreach (var routeParam in LaravelRoute.GetRouteParametersFromUri(routeUri.SourceText))
                        {
                            // Parameter offsets are relative to the literal's source text, so the
                            // literal's start is added: a parameter at offset 6, length 4, in a
                            // literal starting at 100 becomes 106..110.
                            Add(new Span(routeParam.span.Start + routeUriRef.Span.Start, routeParam.span.Length), PhpClassificationRegistry.Variables);
                        }
                    }
                }

                // Children are visited whether or not the route case applied.
                base.VisitDirectStMtdCall(x);
            }

            public override void VisitEncapsedExpression(Encapsed x)
            {
                var span = _span;
                // Nothing inside an expression outside the request is visited.
                if (!span.IntersectsWith(x.Span))
                {
                    return;
                }

                if (x.OpenToken == Tokens.T_LPAREN)
                {
                    // Compound, Conditional, ForEach
                    if (x is Encapsed.ParenthesisExpression parenthesisExpression)
                    {
                        // Falls back to the default environment id when the project has no
                        // environment.
                        if (SemanticUtils.IsUnnecessary(parenthesisExpression, _file.Project.Environment?.Id ?? PhpEnvironmentId.Default))
                        {
                            // Only the opening and closing parenthesis characters, one character
                            // each, are marked unnecessary; the inner expression keeps its own
                            // colouring.
                            Add(new Renvilia.PHP.Text.Span(x.Span.Start, 1), PhpClassificationRegistry.UnnecessaryCode);
                            Add(new Renvilia.PHP.Text.Span(x.Span.End - 1, 1), PhpClassificationRegistry.UnnecessaryCode);
                        }
                    }

                    base.VisitEncapsedExpression(x);
                }
                else
                {
                    // The outer state is saved so siblings visited after this expression see the
                    // enclosing context again.
                    var flag = InDoubleQuoted;

                    bool newflag;

                    if (x.CloseToken == Tokens.T_DOUBLE_QUOTE)
                    {
                        newflag = true;
                    }
                    else if (x.OpenToken == Tokens.T_START_HEREDOC)
                    {
                        if (x is Encapsed.HereDocExpression heredoc)
                        {
                            // A heredoc whose opening label contains a single quote is a nowdoc,
                            // where escapes are literal text; a null label counts as
                            // double-quoted.
                            newflag = heredoc.OpenLabel == null || heredoc.OpenLabel.IndexOf('\'') < 0;
                        }
                        else
                        {
                            newflag = false;
                        }
                    }
                    else
                    {
                        newflag = false;
                    }

                    InDoubleQuoted = newflag;
                    base.VisitEncapsedExpression(x);
                    InDoubleQuoted = flag;
                }
            }

            bool IsDoubleQuoted(StringLiteral/*!*/x)
            {
                // Inside a double-quoted or heredoc context every literal part is treated as
                // double-quoted.
                if (InDoubleQuoted)
                {
                    return true;
                }

                var text = x.SourceText;

                if (text != null)
                {
                    // Otherwise the literal's own text must be at least three characters, wrapped
                    // in double quotes, and not part of HTML echo code or an encapsed expression
                    // (whose parts are handled through InDoubleQuoted); an empty "" has length 2
                    // and is skipped.
                    if (text.Length > 2 && text[0] == '"' && text.LastCharacter() == '"')
                    {
                        return !(x.ContainingElement is EchoStmt echo && echo.IsHtmlCode) && !(x.ContainingElement is Encapsed);
                    }
                }

                return false;
            }

            public override void VisitStringLiteral(StringLiteral x)
            {
                // Escapes are scanned only when there is source text and a valid span to offset
                // from.
                if (x.SourceText != null && x.Span.IsValid && IsDoubleQuoted(x))
                {
                    ClassifyDoubleQuotedString(x.Span, x.SourceText);
                }

                base.VisitStringLiteral(x);
            }

            /// <summary>
            /// Scans the literal's source text and emits a StringEscape span at span.Start plus the
            /// backslash index for each recognised escape, so span.Start must be the position of
            /// source's first character. Unrecognised sequences such as \q emit nothing and the
            /// scan resumes at the next character.
            /// </summary>
            void ClassifyDoubleQuotedString(Span span, string source)
            {
                // Returns how many leading hex digits there are, capped at max; zero when the
                // first character is not a hex digit or the text is empty.
                int ConsumeHex(System.ReadOnlySpan<char> code, int max)
                {
                    int i = 0;
                    for (; i < max && i < code.Length; i++)
                    {
                        var ch = code[i];
                        if (ch is < '0' or > '9' && ch is < 'a' or > 'f' && ch is < 'A' or > 'F')
                        {
                            break;
                        }
                    }

                    return i;
                }
                // Same as ConsumeHex for octal digits 0 to 7.
                int ConsumeOct(System.ReadOnlySpan<char> code, int max)
                {
                    int i = 0;
                    for (; i < max && i < code.Length; i++)
                    {
                        var ch = code[i];
                        if (ch is < '0' or > '7')
                        {
                            break;
                        }
                    }

                    return i;
                }

                for (int i = 0; i < source.Length; i++)
                {
                    // A backslash as the last character has nothing to escape and is ignored.
                    if (source[i] == '\\' && (i + 1) < source.Length)
                    {
                        switch (source[i + 1])
                        {
                            // escaped quotes
                            case '"':
                            // escaped dollar (variables)
                            case '$':
                            // backslash \
                            case '\\':
                            // escape sequence
                            case 'n':
                            case 't':
                            case 'r':
                            case 'v':
                            case 'e':
                            case 'f':
                                // Two-character escape; i++ skips the escaped character so in \\n
                                // the second backslash does not start a new escape, leaving n as
                                // plain text.
                                Add(new Span(span.Start + i, 2), PhpClassificationRegistry.StringEscape);
                                i++;    // consume
                                break;

                            case 'x':
                                // hexadecimal
                                {
                                    // One or two hex digits after \x: for \x41 at i = 1, num = 2,
                                    // the span covers 4 characters and i ends on the last digit
                                    // (4) before the loop moves to 5. With no digits nothing is
                                    // emitted.
                                    var num = ConsumeHex(source.AsSpan(i + 2), max: 2);
                                    if (num > 0)
                                    {
                                        Add(new Span(span.Start + i, num + 2), PhpClassificationRegistry.StringEscape);
                                        i += num + 1;
                                    }
                                }
                                break;

                            case 'u':
                                if (i + 4 < source.Length && source[i + 2] == '{')
                                {
                                    // code point
                                    var num = ConsumeHex(source.AsSpan(i + 3), max: 8);
                                    if (num > 0 && (i + num + 4) < source.Length && source[i + num + 3] == '}')
                                    {
                                        Add(new Span(span.Start + i, num + 4), PhpClassificationRegistry.StringEscape);
                                        i += num + 3;
                                    }
                                }
                                break;

                            // Any other character after the backslash is tried as octal: \101
                            // gives num = 3 and a 4-character span; a non-octal character gives
                            // num = 0 and nothing.
                            default:
                                {
                                    // octal
                                    var num = ConsumeOct(source.AsSpan(i + 1), max: 3);
                                    if (num > 0)
                                    {
                                        Add(new Span(span.Start + i, num + 1), PhpClassificationRegistry.StringEscape);
                                        i += num;
                                    }
                                }
                                break;

                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of the PhpClassifier for colorizing a PHP file.
        /// </summary>
        /// <param name="buffer"></param>
        public PhpAstClassifier(ITextBuffer buffer)
        {
            // A null buffer throws before anything is subscribed.
            ExceptionUtils.ThrowIfNull(buffer);

            _buffer = buffer;

            // subscribe to AST changes:
            AstProvider.GetProvider(buffer).AstChanged += astprovider_AstChanged;
        }

        /// <summary>
        /// Any AST change may alter colours anywhere, so the whole current snapshot is invalidated
        /// rather than a changed range.
        /// </summary>
        void astprovider_AstChanged(object sender, EventArgs e)
        {
            RaiseClassificationChanged();
        }

        void RaiseClassificationChanged()
        {
            // The delegate is copied to a local so an unsubscribe between the null check and the
            // call cannot cause a call through null.
            var changed = this.ClassificationChanged;
            if (changed != null)
            {
                changed(this, new ClassificationChangedEventArgs(_buffer.CurrentSnapshot.SnapshotSpan()));
            }
        }

        static void Add(List<ClassificationSpan>/*!*/result, ITextSnapshot/*!*/resultSnapshot, ITextVersion/*!*/astVersion, Microsoft.VisualStudio.Text.Span astSpan, IClassificationType/*!*/type)
        {
            // Tracks the span from the version the AST was parsed from to the result snapshot with
            // edge-inclusive tracking, so edits made after parsing still line up; for example,
            // text inserted right at a span's edge becomes part of the span.
            var span = astSpan.TrackSpan(astVersion, resultSnapshot.Version, Microsoft.VisualStudio.Text.SpanTrackingMode.EdgeInclusive);

            Add(result, resultSnapshot, span, type);
        }

        static void Add(List<ClassificationSpan>/*!*/result, ITextSnapshot/*!*/resultSnapshot, Microsoft.VisualStudio.Text.Span span, IClassificationType/*!*/type)
        {
            result.Add(new ClassificationSpan(new SnapshotSpan(resultSnapshot, span), type));
        }

        #region IClassifier

        /// <include file='Doc/Common.xml' path='Common/Class[@name="IClassifier"]/Event[@name="ClassificationChanged"]/*'/>
        public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged;

        /// <include file='Doc/Common.xml' path='Common/Class[@name="IClassifier"]/Method[@name="GetClassificationSpans"]/*'/>
        public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            // Returns an empty list when there is no AST, no project or no snapshot, or when the
            // AST's version is missing or belongs to another buffer.
            var provider = AstProvider.GetProvider(_buffer);

            // get most recent ast
            var ast = provider.Ast;
            if (ast == null || provider.Project == null || span.Snapshot == null)
            {
                return EmptyArray<ClassificationSpan>.Instance;
            }

            // get the version of AST to see if _buffer is the right one
            var astVersion = AstProperties.GetTextVersion(ast);

            if (astVersion == null || astVersion.TextBuffer != _buffer)
            {
                return EmptyArray<ClassificationSpan>.Instance;
            }

            // The requested span is tracked back into the AST's version so the visitor filters in
            // the same coordinates as the tree: after typing 3 characters before the region since
            // the last parse, a request at 200..250 maps to 197..247, and a span found at 210 maps
            // forward to 213.
            var visitor = new TypeNameVisitor(span.Span.TrackSpan(span.Snapshot.Version, astVersion, SpanTrackingMode.EdgeInclusive).ToSpan(),
                GlobalCodeNode.GetNode(ast));

            visitor.VisitGlobalCode(ast);

            // One ClassificationSpan per collected pair, in the visitor's order.
            var result = new List<ClassificationSpan>(visitor.Spans.Count);
            visitor.Spans.ForEach(s => Add(result, span.Snapshot, astVersion, s.Item1.ToVsSpan(), s.Item2));

            return result;
        }

        #endregion
    }

    #endregion
}
