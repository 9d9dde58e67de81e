/*
 * Classifies PHPDoc comments for the editor. Each time the buffer's AST changes, a change is
 * raised over the whole snapshot. GetClassificationSpans takes the current AST, maps the requested
 * span back to the AST's text version, and handles each intersecting doc block in two passes. The
 * first lexes the block's current text for tags and delimiters. The second walks the parsed doc
 * entries and maps their AST spans forward to the requested snapshot. Type names are handed to
 * TypeNameParser with this instance as callback target, and the overridden Type, Callable, Array
 * and other methods color each part through an AddHelper. Results are sorted by start position.
 */
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Nodes.Ast;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Span = Renvilia.PHP.Text.Span;

namespace PHP.VisualStudio.Language.Classify
{
    /// <summary>
    /// PhpType classifier for PHPDoc block comments.
    /// </summary>
    public sealed class PhpDocClassifier : DefaultTypeNameFactory<int, PhpDocClassifier.AddHelper>, IClassifier
    {
        readonly ITextBuffer _buffer;

        public PhpDocClassifier(ITextBuffer buffer)
        {
            ExceptionUtils.ThrowIfNull(buffer);

            _buffer = buffer;
            AstProvider.GetProvider(buffer).AstChanged += astprovider_AstChanged;
        }

        void astprovider_AstChanged(object sender, EventArgs e)
        {
            RaiseClassificationChanged();
        }

        void RaiseClassificationChanged()
        {
            // raise event
            var handler = this.ClassificationChanged;
            if (handler != null)
            {
                // The whole current snapshot is invalidated, because a new AST can move or change
                // any doc block.
                handler(this, new ClassificationChangedEventArgs(SpanUtils.SnapshotSpan(_buffer.CurrentSnapshot)));
            }
        }

        void Add(List<ClassificationSpan> result, ITextSnapshot resultSnapshot, ITextVersion astVersion, Span[] astSpans, IClassificationType type)
        {
            if (astSpans != null)
            {
                for (int i = 0; i < astSpans.Length; i++)
                {
                    var span = astSpans[i];
                    // Invalid spans are skipped, so missing AST positions never become
                    // classifications.
                    if (span.IsValid)
                    {
                        Add(result, resultSnapshot, astVersion, span.ToVsSpan(), type);
                    }
                }
            }
        }

        void Add(AddHelper add, Span relative_span, IClassificationType type)
        {
            // Type-name parser spans are relative to the type name text; adding the helper's
            // offset, the type name's start in the AST, gives an absolute AST position before
            // tracking.
            Add(add.result, add.resultSnapshot, add.astVersion, new Microsoft.VisualStudio.Text.Span(add.offset + relative_span.Start, relative_span.Length), type);
        }

        void Add(List<ClassificationSpan> result, ITextSnapshot resultSnapshot, ITextVersion astVersion, Microsoft.VisualStudio.Text.Span astSpan, IClassificationType type)
        {
            // track AST span since it might not be in current buffer version
            var resultSpan = SpanUtils.TrackSpan(
                    astSpan: astSpan,
                    astVersion: astVersion,
                    resultVersion: resultSnapshot.Version,
                    trackingMode: SpanTrackingMode.EdgeInclusive);

            Add(result, resultSnapshot, resultSpan, type);
        }

        void Add(List<ClassificationSpan> result, ITextSnapshot resultSnapshot, Microsoft.VisualStudio.Text.Span span, IClassificationType type)
        {
            // Null types and spans past the snapshot end are dropped, because a SnapshotSpan
            // beyond the snapshot length cannot be built.
            if (type != null && span.End <= resultSnapshot.Length)
            {
                result.Add(new ClassificationSpan(new SnapshotSpan(resultSnapshot, span), type));
            }
        }

        /// <summary>Classifies doc block comment.</summary>
        void AddClassificationSpans(List<ClassificationSpan> result, ITextSnapshot resultSnapshot, IDocBlock phpdoc, ITextVersion/*!*/astVersion)
        {
            // track AST span since it might not be in current buffer version
            var doc_span = SpanUtils.TrackSpan(
                    astSpan: ((ILangElement)phpdoc).Span.ToVsSpan(),
                    astVersion: astVersion,
                    resultVersion: resultSnapshot.Version,
                    trackingMode: SpanTrackingMode.EdgeInclusive);

            // validate: the tracked span must not grow too much compared to the AST
            if (doc_span.Length > phpdoc.Span.Length * 2)
            {
                return;
            }

            // lex to classify tags
            // classify by buffer directly
            var doc_buffer = resultSnapshot.GetText(doc_span);
            var doc_basepos = doc_span.Start;
            // Token spans are relative to doc_buffer, so doc_basepos is added to each. These spans
            // already refer to the requested snapshot, so they need no tracking.
            var tkn = DocTokenizer.Create(doc_buffer, out var state);
            while (tkn.TryRead(ref state))
            {
                var token = state.CurrentToken;
                var span = new Microsoft.VisualStudio.Text.Span(doc_basepos + token.Span.Start, token.Span.Length);

                switch (token.Token)
                {
                    case DocTokens.DOC_TAG:
                        Add(result, resultSnapshot, span, PhpClassificationRegistry.PhpDocTag);
                        break;
                    case DocTokens.DOC_OPEN:
                    case DocTokens.DOC_CLOSE:
                    case DocTokens.DOC_ASTERISK:
                        Add(result, resultSnapshot, span, PhpClassificationRegistry.PhpDocDelimiter);
                        break;
                }
            }

            // classify known doc entries:
            var enumerator = phpdoc.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var entry = enumerator.Current;

                // var TypeName $variable
                if (entry is TypeVarDescTag tagVar)
                {
                    if (tagVar.VariableNameSpan.IsValid)
                    {
                        Add(result, resultSnapshot, astVersion, tagVar.VariableNameSpan.ToVsSpan(), PhpClassificationRegistry.PhpDocVariable);
                    }

                    // The int return value and the discarded out value are not used; parsing is
                    // run only for the callbacks, which add classifications through the helper.
                    TypeNameParser.Parse<int, AddHelper>(tagVar.TypeName, this, new AddHelper()
                    {
                        offset = tagVar.TypeNameSpan.Start,
                        phpdoc = phpdoc,
                        result = result,
                        astVersion = astVersion,
                        resultSnapshot = resultSnapshot
                    }, out _);
                }

                if (entry is TypeAliasTag alias)
                {
                    if (alias.Identifier.Span.Length > 0)
                    {
                        Add(result, resultSnapshot, astVersion, alias.Identifier.Span.ToVsSpan(), PhpClassificationRegistry.PhpGenericType);

                        // An import alias also colors the source it is imported from, plus the
                        // imported type name when that span differs from the alias identifier, so
                        // the same text is not colored twice.
                        if (alias is TypeImportTag import)
                        {
                            if (import.ImportedFromSpan.IsValid)
                            {
                                Add(result, resultSnapshot, import.ImportedFromSpan.ToVsSpan(), PhpClassificationRegistry.PhpType);
                            }
                            if (import.ImportedTypeSpan.IsValid)
                            {
                                if (import.ImportedTypeSpan != import.Identifier.Span)
                                {
                                    Add(result, resultSnapshot, import.ImportedTypeSpan.ToVsSpan(), PhpClassificationRegistry.PhpGenericType);
                                }
                            }
                        }
                    }
                }

                // This is an if/else-if chain only with the trace branch; a method entry is still
                // checked by the var and alias tests above.
                if (entry is MethodTag tagMethod)
                {
                    TypeNameParser.Parse<int, AddHelper>(tagMethod.TypeName, this, new AddHelper()
                    {
                        offset = tagMethod.TypeNameSpan.Start,
                        phpdoc = phpdoc,
                        result = result,
                        astVersion = astVersion,
                        resultSnapshot = resultSnapshot
                    }, out _);

                    // classify @method parameters
                    var parameters = tagMethod.Parameters;
                    if (parameters != null)
                    {
                        for (int i = 0; i < parameters.Length; i++)
                        {
                            var p = parameters[i];

                            // Each parameter's type hint and name are colored separately, and only
                            // when their AST spans are valid.
                            if (p.TypeHint != null && ((LangElement)p.TypeHint).Span.IsValid)
                            {
                                var typeplace = ((LangElement)p.TypeHint).Span.ToVsSpan();
                                Add(result, resultSnapshot, astVersion, typeplace, PhpClassificationRegistry.PhpType);
                            }

                            if (p.Name.Span.IsValid)
                            {
                                var varplace = p.Name.Span.ToVsSpan();
                                Add(result, resultSnapshot, astVersion, varplace, PhpClassificationRegistry.PhpDocVariable);
                            }
                        }
                    }
                }
                // non-empty TraceTag
                else if (entry is TraceTag tagTrace)
                {
                    if (tagTrace.Expression != null)
                    {
                        var span = tagTrace.Expression.Span.ToVsSpan();
                        Add(result, resultSnapshot, astVersion, span, PhpClassificationRegistry.InlineCode);
                    }
                }
            }
        }

        #region IClassifier

        public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged;

        public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            // get AST and version that it belongs to
            var ast = AstProvider.GetProvider(_buffer).Ast;
            // With no AST, no doc blocks, or an AST belonging to a different buffer, the shared
            // empty array is returned.
            if (ast != null)
            {
                var astVersion = ast.GetTextVersion();
                var phpdocs = AstHelpers.GetPhpDocBlocks(ast);

                if (phpdocs.Count > 0)
                {
                    if (astVersion != null && astVersion.TextBuffer == _buffer)
                    {
                        // Get tracked span in AST version
                        var astSpan = span.Span
                            .TrackSpan(span.Snapshot.Version, astVersion, SpanTrackingMode.EdgeInclusive)
                            .ToSpan();

                        // The capacity of four spans per doc block is only an initial size hint.
                        var result = new List<ClassificationSpan>(phpdocs.Count * 4);

                        // classify phpdocs that overlap with given `span`
                        for (int i = 0; i < phpdocs.Count; i++)
                        {
                            var phpdoc = phpdocs[i];
                            if (astSpan.IntersectsWith(phpdoc.Span))
                            {
                                AddClassificationSpans(result, span.Snapshot, phpdoc, astVersion);
                            }
                        }

                        // Tokens and doc entries are added in separate passes and in different
                        // orders, so sorting by start restores document order.
                        result.Sort((a, b) => a.Span.Start - b.Span.Start);

                        return result;
                    }
                    else
                    {
                        // AST that belongs to different IBuffer version than the requested span
                        // then the AST wasn't updated yet
                    }
                }
                else
                {
                    // AST without any doc blocks
                }
            }

            // empty doc comments
            return EmptyArray<ClassificationSpan>.Instance;
        }

        /// <summary>
        /// The checks run in order. Known PHPDoc types become primitive types. Unqualified names
        /// that resolve as template variables of this doc block become generic types. self, static
        /// and parent become keywords. Everything else is a plain type. A name with a backslash is
        /// never treated as a template variable.
        /// </summary>
        public override int Type(AddHelper helper, Span relative_span, ReadOnlySpan<char> identifier, int[] arguments)
        {
            if (PHPDoc.IsKnownType(identifier))
            {
                Add(helper, relative_span, PhpClassificationRegistry.PhpPrimitiveType);
            }
            else if (identifier.IndexOf('\\') < 0 && TemplateTypeHelpers.TryGetTemplateVar(helper.phpdoc, new Name(identifier.ToString()), out _))
            {
                Add(helper, relative_span, PhpClassificationRegistry.PhpGenericType);
            }
            else if (identifier.Equals("self".AsSpan(), StringComparison.Ordinal) || identifier.Equals("static".AsSpan(), StringComparison.Ordinal) || identifier.Equals("parent".AsSpan(), StringComparison.Ordinal))
            {
                Add(helper, relative_span, PhpClassificationRegistry.Keyword);
            }
            else
            {
                Add(helper, relative_span, PhpClassificationRegistry.PhpType);
            }

            return 0;
        }

        public override int Callable(AddHelper helper, Span relative_span, ReadOnlySpan<char> identifier, NameElementPair<int>[] arguments, int returns)
        {
            Add(helper, relative_span, PhpClassificationRegistry.Keyword);
            return 0;
        }

        public override int Array(AddHelper arg, Span relative_span, int element)
        {
            Add(arg, relative_span, PhpClassificationRegistry.Keyword);
            return 0;
        }

        public override int StructuredArray(AddHelper arg, Span relative_span, NameElementPair<int>[] items)
        {
            Add(arg, relative_span, PhpClassificationRegistry.Keyword);
            return 0;
        }

        public override int Object(AddHelper arg, Span relative_span, NameElementPair<int>[] items)
        {
            Add(arg, relative_span, PhpClassificationRegistry.PhpPrimitiveType);
            return 0;
        }

        public override int Nullable(AddHelper arg, Span relative_questionmark_span, int element)
        {
            Add(arg, relative_questionmark_span, PhpClassificationRegistry.Keyword);
            return 0;
        }

        /// <summary>
        /// Only the first id.Length characters from span.Start are colored: a '$' prefix marks a
        /// doc variable, an instanceof condition a generic type, and otherwise a constant.
        /// </summary>
        public override int ConditionalReturn(AddHelper helper, Span span, ConditionOperation<int> operation, bool? conditionResult, int @true, int @false)
        {
            var id = operation.identifier;
            var place = new Span(span.Start, id.Length);
            var color = id[0] == '$' ? PhpClassificationRegistry.PhpDocVariable : (operation.IsInstanceOf ? PhpClassificationRegistry.PhpGenericType : PhpClassificationRegistry.Constants);
            Add(helper, place, color);
            return 0;
        }

        public override int Literal(AddHelper helper, Span span, ReadOnlySpan<char> value)
        {
            // Empty values, quoted strings and values starting with a digit are left uncolored.
            if (value.IsEmpty || value[0] == '"' || value[0] == '\'' || char.IsNumber(value[0]))
            {
                // not colorized
                return 0;
            }

            var scoping = value.IndexOf("::".AsSpan(), StringComparison.Ordinal);
            // Example: "Foo::BAR" gives scoping 3, so "Foo" is classified as a type over the first
            // three characters. A value starting with "::" gives 0 and is skipped.
            if (scoping > 0)
            {
                Type(helper, new Span(span.Start, scoping), value.Slice(0, scoping), null);
            }

            return 0;
        }

        #endregion

        /// <summary>
        /// Carries per-type-name state through TypeNameParser to the callbacks: the AST offset of
        /// the type name, the owning doc block for template lookups, and the target list, snapshot
        /// and AST version used by Add.
        /// </summary>
        public struct AddHelper
        {
            public int offset;
            public IDocBlock phpdoc;
            public List<ClassificationSpan> result;

            public ITextSnapshot resultSnapshot;

            public ITextVersion astVersion;
        }
    }
}
