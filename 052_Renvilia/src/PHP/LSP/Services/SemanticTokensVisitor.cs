/*
 * Walks a PHP syntax tree and appends semantic tokens, each a source span with a token type and a
 * modifier mask, to a list the caller owns. VisitGlobalCode is the entry point: it resets the
 * depth counter and turns the optional LSP range into a span that IsIn uses to skip nodes outside
 * it. PHPDoc blocks are read tag by tag, and type names inside them go to TypeNameParser with this
 * visitor as the factory, whose callbacks emit tokens through TAdder. Class names are classified
 * as interface, enum or plain type through the project's symbol tables. Nested calls, arrays and
 * binary expressions stop descending past 1024 levels.
 */
using Renvilia.PHP.Syntax.Query;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.LanguageServer;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;

namespace Renvilia.PHP.LSP.Services;

/// <summary>
/// The int produced by the type-name factory carries no meaning: the callbacks return 0 and do
/// their work by adding tokens through TAdder.
/// </summary>
sealed class SemanticTokensVisitor : Renvilia.PHP.Syntax.TreeVisitor, ITypeNameFactory<int, SemanticTokensVisitor.TAdder>
{
    /// <summary>
    /// Optional restriction in line and column form; VisitGlobalCode converts it to offsets in
    /// _span.
    /// </summary>
    readonly Nullable<Renvilia.LanguageServer.Protocol.Range> _range;
    readonly List<SourceSemanticToken> _result;
    readonly ServerOptions _options;
    readonly IProject _project;//current project (merged symbol tables)
    /// <summary>
    /// Requested range as source offsets, or Span.Invalid when no range was given, in which case
    /// every node counts as in range.
    /// </summary>
    Span _span;

    /// <summary>
    /// Current recursion level.
    /// </summary>
    int _recursionLevel;

    /// <summary>
    /// Maximal recursion level, the visiting stops for big recursion.
    /// </summary>
    const int MaxRecursiveInvocations = 1024;

    /// <summary>
    /// Raises the depth and returns true while under the limit. On false the caller skips the
    /// subtree and must not call LeaveRecursion, which keeps the counter balanced.
    /// </summary>
    bool EnterRecursion()
    {
        if (_recursionLevel < MaxRecursiveInvocations)
        {
            _recursionLevel++;
            return true;
        }
        else
        {
            return false;
        }
    }

    void LeaveRecursion() => _recursionLevel--;

    public SemanticTokensVisitor(ServerOptions options, IProject project, List<SourceSemanticToken> result, Nullable<Renvilia.LanguageServer.Protocol.Range> range)
    {
        _options = options;
        _project = project;
        _result = result;
        _range = range;
    }

    /// <summary>
    /// With no range every span passes; otherwise a node counts only if its span intersects the
    /// requested one.
    /// </summary>
    bool IsIn(Span span)
    {
        return !_span.IsValid || _span.IntersectsWith(span);
    }

    void Add(Span span, SemanticTokenTypes type) => _result.Add(new SourceSemanticToken { span = span, type = type });

    /// <summary>
    /// Marks just the first and last character, so a span from 20 to 25 yields one-character tokens
    /// at 20 and 24; spans shorter than 2 add nothing.
    /// </summary>
    void AddBraces(Span span, SemanticTokenTypes type)
    {
        if (span.Length >= 2)
        {
            this.Add(new Span(span.Start, 1), type);
            this.Add(new Span(span.End - 1, 1), type);
        }
    }

    /// <summary>
    /// Names missing from the merged tables, and found symbols that are neither interfaces nor
    /// enums, fall back to the plain type token.
    /// </summary>
    SemanticTokenTypes ResolveClassType(QualifiedName qnm)
    {
        var symbol = _project.Tables.GetClass(qnm);
        if (symbol != null)
        {
            if (symbol.IsInterface)
            {
                return SemanticTokenTypes.@interface;
            }
            else if (symbol.IsEnum)
            {
                return SemanticTokenTypes.@enum;
            }
        }
        return SemanticTokenTypes.type;
    }

    public override void VisitGlobalCode(GlobalCode x)
    {
        // Reset here so a visitor reused across several files starts each one at depth 0.
        _recursionLevel = 0;

        // The range is converted with this source unit's own line breaks, since offsets are per
        // file.
        _span = _range.HasValue ? _range.Value.ToSpan(x.ContainingSourceUnit.LineBreaks) : Span.Invalid;
        base.VisitGlobalCode(x);
    }

    public override void VisitConcatEx(ConcatEx x)
    {
        // Only n-ary concatenations that form a heredoc body are handled: each {...} brace
        // expression gets decorator braces and its inner expressions classified.
        if (x.Operation == Operations.ConcatN && x.ContainingElement is EncapsedExpression.HereDocExpression)
        {
            // and analyze every expression inside
            foreach (var braces in x.ElementsOfType<EncapsedExpression.BracesExpression>())
            {
                // tag braces {} as punctuation/decorator
                AddBraces(braces.Span, SemanticTokenTypes.decorator);

                // Variables, numeric literals and string literals get tokens; any other operation
                // maps to the count sentinel and is left unmarked.
                foreach (var embeded in braces.Expression.ElementsOfType<Expression>())
                {
                    // tag content of braces expression
                    var tokenType = embeded.Operation switch
                    {
                        Operations.DirectVarUse => SemanticTokenTypes.variable,
                        Operations.IntLiteral or Operations.DoubleLiteral => SemanticTokenTypes.number,
                        Operations.StringLiteral => SemanticTokenTypes.@string, // literals
                        _ => SemanticTokenTypes.count,
                    };

                    // count lies past the real token types, so this comparison filters out the
                    // sentinel.
                    if (tokenType < SemanticTokenTypes.count)
                    {
                        Add(embeded.Span, tokenType);
                    }
                }
            }
        }

        // Children are still visited after the heredoc pass, whichever branch was taken.
        base.VisitConcatEx(x);
    }

    public override void VisitPrimitiveTypeRef(PrimitiveTypeRef x)
    {
        // Primitive type hints become keywords only in Vivid mode; no base call follows, so
        // nothing beneath them is visited.
        if (IsIn(x.Span) && _options.PhpDocColorMode == PhpDocColorMode.Vivid)
        {
            Add(x.Span, SemanticTokenTypes.keyword);
        }
    }

    public override void VisitTranslatedTypeRef(Renvilia.PHP.Syntax.Ast.TranslatedTypeRef x)
    {
        if (IsIn(x.Span) && _options.PhpDocColorMode == PhpDocColorMode.Vivid)
        {
            if (x.OriginalType is Renvilia.PHP.Syntax.Ast.ClassTypeRef clstref)
            {
                var qnm = clstref.ClassName;
                // The token covers only the trailing short name of the written reference: a
                // reference such as \Foo\Bar spanning 10 to 18 gives 15 to 18 for Bar, while the
                // classification uses the translated class name.
                var namespan = Span.FromBounds(clstref.Span.End - qnm.Name.Value.Length, clstref.Span.End);
                Add(namespan, ResolveClassType(x.ClassName));
            }
        }
        base.VisitTranslatedTypeRef(x);
    }

    /// <summary>
    /// Empty override stops descent into plain class references, so they get no tokens from this
    /// visitor.
    /// </summary>
    public override void VisitClassTypeRef(ClassTypeRef x) { }

    public override void VisitTraitsUse(TraitsUse x)
    {
        // The doc block attached to the trait use is colored before its children are visited.
        VisitPHPDocBlock(x.GetPHPDoc());
        base.VisitTraitsUse(x);
    }

    void VisitTypeName(IDocBlock phpdoc, ReadOnlySpan<char> s, Span span)
    {
        // Empty spans add nothing. Simple mode emits the whole type text as one type token; the
        // other modes parse it, passing the span start as offset so that parser spans, which are
        // relative to s, become file offsets.
        if (span.Length > 0)
        {
            if (_options.PhpDocColorMode == PhpDocColorMode.Simple)
            {
                _result.Add(new SourceSemanticToken { span = span, type = SemanticTokenTypes.type });
            }
            else
            {
                TypeNameParser.Parse(s, this, new TAdder { visitor = this, phpdoc = phpdoc, offset = span.Start }, out _);
            }
        }
    }

    public override void VisitDirectStMtdCall(DirectStMtdCall x)
    {
        // Route parameters are tokenized only when the route string lies in range and the file
        // path has a routes segment, compared case-insensitively.
        if (LaravelRoute.IsRouteCall(x, out var declaringClassName, out _))
        {
            if (declaringClassName is StringLiteral s && IsIn(s.Span) &&
                x.ContainingSourceUnit?.FilePath.AsSpan().IndexOfPathSegment("routes".AsSpan(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                foreach (var item in LaravelRoute.GetRouteParametersFromUri(s.SourceText))
                {
                    // Parameter spans are relative to the literal: a literal starting at 100 with
                    // a parameter at 5 to 9 yields 105 to 109.
                    var span = item.span.OffsetSpan(s.Span.Start);
                    _result.Add(new SourceSemanticToken { span = span, type = SemanticTokenTypes.parameter });
                }
            }
        }
        base.VisitDirectStMtdCall(x);
    }

    public override void VisitPHPDocBlock(IDocBlock phpdoc)
    {
        // The cheap checks come first so out-of-range or disabled doc blocks are never walked.
        if (phpdoc == null) return;

        if (!IsIn(phpdoc.Span)) return; // do not parse

        if (_options.PhpDocColorMode == PhpDocColorMode.Disable) return;

        // Entries form a linked list through Next; the type checks below are separate ifs, so an
        // entry matching several kinds gets tokens for each.
        for (var doc = phpdoc.Entries; doc != null; doc = doc.Next)
        {
            if (doc is CommonTag tag)
            {
                // The tag name, such as @param, is colored as a keyword.
                _result.Add(new SourceSemanticToken { span = tag.NameSpan, type = SemanticTokenTypes.keyword });
            }

            if (doc is TypeVarDescTag typeVarDescTag)
            {
                // A type is colored only when both its text and its span are present.
                if (typeVarDescTag.TypeName is string typeName && typeVarDescTag.TypeNameSpan.IsValid)
                {
                    VisitTypeName(phpdoc, typeName.AsSpan(), typeVarDescTag.TypeNameSpan);
                }
                if (typeVarDescTag.VariableNameSpan.IsValid)
                {
                    _result.Add(new SourceSemanticToken { span = typeVarDescTag.VariableNameSpan, type = SemanticTokenTypes.variable, modifiers = SemanticTokenModifiersValue.documentation });
                }
            }

            if (doc is TypeAliasTag typeAliasTag)
            {
                // The alias identifier becomes a type parameter; import tags also mark the
                // imported name when it differs from the alias, and color the name it is imported
                // from as a type.
                if (typeAliasTag.Identifier.HasValue)
                {
                    _result.Add(new SourceSemanticToken { span = typeAliasTag.Identifier.Span, type = SemanticTokenTypes.typeParameter, modifiers = SemanticTokenModifiersValue.documentation });
                    if (typeAliasTag is TypeImportTag typeImportTag)
                    {
                        if (typeImportTag.ImportedTypeSpan != typeImportTag.Identifier.Span)
                        {
                            // @phpstan-import-type Alias as ImportedTypeAlias
                            _result.Add(new SourceSemanticToken { span = typeImportTag.ImportedTypeSpan, type = SemanticTokenTypes.typeParameter, modifiers = SemanticTokenModifiersValue.documentation });
                        }
                        if (typeImportTag.ImportedFrom != null)
                        {
                            VisitTypeName(phpdoc, typeImportTag.ImportedFrom.AsSpan(), typeImportTag.ImportedFromSpan);
                        }
                    }
                }
            }

            if (doc is TraceTag traceTag &&
                traceTag.Expression != null)
            {
                _result.Add(new SourceSemanticToken { span = traceTag.Expression.Span, type = SemanticTokenTypes.variable });
            }

            if (doc is SeeTag seeTag)
            {
                // Parsing starts at the text's own offset, so the returned type reference span is
                // already absolute.
                if (SeeTag.ParseSee(seeTag.Text, seeTag.TextSpan.Start, out var _, out _, out var typeref, out _, out _, out _))
                {
                    if (typeref.HasValue)
                    {
                        _result.Add(new SourceSemanticToken { span = typeref.Span, type = SemanticTokenTypes.type });
                    }
                }
            }
        }
    }

    public override void VisitDirectFcnCall(DirectFcnCall x)
    {
        // Past the depth limit the whole call subtree is skipped, so it gets no tokens at all.
        if (EnterRecursion())
        {
            base.VisitDirectFcnCall(x);
            LeaveRecursion();
        }
    }

    public override void VisitArrayEx(ArrayEx x)
    {
        if (EnterRecursion())
        {
            base.VisitArrayEx(x);
            LeaveRecursion();
        }
    }
    public override void VisitBinaryEx(BinaryEx x)
    {
        if (EnterRecursion())
        {
            base.VisitBinaryEx(x);
            LeaveRecursion();
        }
    }

    #region ITypeNameFactory<int>

    /// <summary>
    /// Array and callable forms mark their whole span as a keyword.
    /// </summary>
    int ITypeNameFactory<int, TAdder>.Array(TAdder state, Span span, int item)
    {
        state.Add(span, SemanticTokenTypes.keyword);
        return 0;
    }

    int ITypeNameFactory<int, TAdder>.Callable(TAdder state, Span span, ReadOnlySpan<char> returnType, NameElementPair<int>[] parameters, int returnattr)
    {
        state.Add(span, SemanticTokenTypes.keyword);
        return 0;
    }

    /// <summary>
    /// Enclosed, intersection, nullable, negation and union forms add no tokens of their own.
    /// </summary>
    int ITypeNameFactory<int, TAdder>.Enclosed(TAdder state, Span span, int item, bool istemplate) => 0;

    int ITypeNameFactory<int, TAdder>.Intersection(TAdder state, int left, int right) => 0;

    int ITypeNameFactory<int, TAdder>.Nullable(TAdder state, Span span, int item) => 0;

    int ITypeNameFactory<int, TAdder>.Negation(TAdder state, Span span, int item) => 0;

    /// <summary>
    /// The shape span gets a keyword, then each key with a valid name span gets a property token.
    /// </summary>
    int ITypeNameFactory<int, TAdder>.StructuredArray(TAdder state, Span span, NameElementPair<int>[] items)
    {
        state.Add(span, SemanticTokenTypes.keyword);
        state.AddNames(items, SemanticTokenTypes.property);
        return 0;
    }

    int ITypeNameFactory<int, TAdder>.Object(TAdder state, Span span, NameElementPair<int>[] fields)
    {
        state.Add(span, SemanticTokenTypes.keyword);
        state.AddNames(fields, SemanticTokenTypes.property);
        return 0;
    }

    int ITypeNameFactory<int, TAdder>.Type(TAdder state, Span span, ReadOnlySpan<char> text, int[] generics)
    {
        // Built-in PHPDoc names and self, static and parent are colored as keywords with the
        // documentation modifier.
        if (PHPDoc.IsKnownType(text) ||
            text.Equals("self", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("static", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("parent", StringComparison.OrdinalIgnoreCase))
        {
            state.Add(span, SemanticTokenTypes.keyword, SemanticTokenModifiersValue.documentation); // char primitive
        }
        else
        {
            var qnm = QualifiedName.Parse(text.ToString(), false);
            // A simple, unqualified name declared as a template in this doc block is a type
            // parameter.
            if (qnm.IsSimpleName && !qnm.IsFullyQualifiedName && TemplateTypeHelpers.TryGetTemplateVar(state.phpdoc, qnm.Name, out var _))
            {
                state.Add(span, SemanticTokenTypes.typeParameter); // typeparam
            }
            else
            {
                var localspan = span;
                // For namespaced names only the last segment is colored: Foo\Bar has its last
                // backslash at 3, so the slice starts at 4 and covers Bar.
                var nslastpos = text.LastIndexOf('\\');
                if (nslastpos >= 0)
                {
                    localspan = span.Slice(nslastpos + 1);
                }

                state.Add(localspan, state.ResolveClassType(qnm), SemanticTokenModifiersValue.documentation); // class type
            }
        }
        return 0;
    }

    int ITypeNameFactory<int, TAdder>.Union(TAdder state, int left, int right) => 0;

    bool? ITypeNameFactory<int, TAdder>.EvaluateCondition(TAdder state, ConditionOperation<int> condition) => null;

    int ITypeNameFactory<int, TAdder>.ConditionalReturn(TAdder state, Span span, ConditionOperation<int> condition, bool? evalued, int when_true, int when_false)
    {
        // The identifier is taken to start at the span's start; a leading $ marks a parameter,
        // anything else a type parameter.
        var span_identifier = new Span(span.Start, condition.identifier.Length);
        if (condition.identifier[0] == '$')
        {
            state.Add(span_identifier, SemanticTokenTypes.parameter);
        }
        else
        {
            state.Add(span_identifier, SemanticTokenTypes.typeParameter);
        }

        return 0;
    }

    int ITypeNameFactory<int, TAdder>.Literal(TAdder state, Span span, ReadOnlySpan<char> literal)
    {
        if (literal.Length > 1) // ignore single '
        {
            state.Add(span, SemanticTokenTypes.number);
        }

        return 0;
    }

    int ITypeNameFactory<int, TAdder>.TemplateType(TAdder state, Span span, int type, int bound, ReadOnlySpan<char> defaultName, Span defaultNameSpan)
    {
        // template reference inside method (template types provided after T) end(array<T> $array): T|false
        return 0;
    }

    int Offset(TAdder state, int target, Span key, Span keySpan, ReadOnlySpan<char> offset)
    {
        state.Add(keySpan, SemanticTokenTypes.number);
        return 0;
    }

    #endregion

    /// <summary>
    /// Carries the visitor, the doc block being read and the offset of the parsed type text into
    /// each parser callback.
    /// </summary>
    public struct TAdder
    {
        public SemanticTokensVisitor visitor;
        public IDocBlock phpdoc;
        public int offset; // offset of the PHPDoc comment

        /// <summary>
        /// Spans arrive relative to the parsed type text and are shifted by offset: offset 40 and
        /// span 3 to 6 give 43 to 46. Empty spans are dropped.
        /// </summary>
        public void Add(Span span, SemanticTokenTypes type, SemanticTokenModifiersValue mods = default)
        {
            if (span.Length > 0)
            {
                var fullspan = new Span(offset + span.Start, span.Length);
                visitor._result.Add(new SourceSemanticToken { span = fullspan, type = type, modifiers = mods });
            }
        }

        public void AddNames(NameElementPair<int>[] pairs, SemanticTokenTypes type)
        {
            // A null array, and names without a valid span, add nothing.
            if (pairs != null)
            {
                for (int i = 0; i < pairs.Length; i++)
                {
                    var nameSpan = pairs[i].nameSpan;
                    if (nameSpan.IsValid)
                    {
                        Add(nameSpan, type);
                    }
                }
            }
        }

        public SemanticTokenTypes ResolveClassType(QualifiedName qnm)
        {
            // Names that are not fully qualified are rewritten with the doc block's aliases and
            // current namespace before lookup; without a naming context the name is used as
            // written.
            if (!qnm.IsFullyQualifiedName && phpdoc.GetNamingContext() is var naming && naming != null)
            {
                qnm = QualifiedName.TranslateAlias(qnm, default, naming.Aliases, naming.CurrentNamespace);
            }
            return visitor.ResolveClassType(qnm);
        }
    }
}

/// <summary>
/// Modifier set as a bit mask, where each modifier sets the bit at its enum value.
/// </summary>
struct SemanticTokenModifiersValue
{
    public uint mask;

    public static SemanticTokenModifiersValue Default => default;
    public static SemanticTokenModifiersValue documentation => From(SemanticTokenModifiers.documentation);

    public static SemanticTokenModifiersValue From(SemanticTokenModifiers a) => Default.With(a);

    /// <summary>
    /// Returns a new value and leaves this one unchanged; a modifier with value 3, for example, ORs
    /// 8 into the mask.
    /// </summary>
    public SemanticTokenModifiersValue With(SemanticTokenModifiers a) => new SemanticTokenModifiersValue { mask = this.mask | (1U << (int)a) };
}
