/*
 * Wraps an editor PHP document as a parseable source unit. The constructor pins a text snapshot
 * and any non-identity projection. ParseUnit rents an error sink and node factory and drives
 * Parse, which lexes the pinned snapshot, builds the GlobalCode AST and keeps code comments and
 * doc-block type aliases. Outcomes are kept as bit flags, frequently queried properties live in
 * typed slots ahead of the base store, and the unit doubles as its own identity projection and
 * span mapping until FreeSourceSnapshots drops the text.
 */
using PHP.VisualStudio.Language;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Text;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.CodeSense.Parser;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Frameworks;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections.Generic;
using System.Text;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.PHP.LSP.Text;
using Renvilia.Text.Snapshot;
using PHP.VisualStudio.Language.Nodes;

namespace Renvilia.PHP.LanguageServer.Text;

#nullable enable

/// <summary>
/// Wrapper for <see cref="GlobalCode"/> class.
/// </summary>
internal sealed class PhpSourceUnit : SourceUnit, IPhpSourceUnit, ICodeCommentsProvider, IDocBlocksContainer, ISourceUnitWithTypeDefs, IPropertyCollection, ITextProjection, ISpanMapping
{
    #region Flags

    /// <summary>
    /// Bit set of parse outcomes and StrictTypes; the parse paths only OR bits in, so once set,
    /// IncompleteAstFlag and HasSyntaxErrors stay set on this instance.
    /// </summary>
    CommonPhpSourceUnitFlags _flags = CommonPhpSourceUnitFlags.None;

    /// <summary>
    /// The file contains syntax error.
    /// </summary>
    public bool HasIncompleteAst => (_flags & CommonPhpSourceUnitFlags.IncompleteAstFlag) != 0;

    /// <summary>
    /// Signalizes the file should have it's own AST as some parse error/s occured.
    /// </summary>
    public bool HasSyntaxErrors => (_flags & CommonPhpSourceUnitFlags.HasSyntaxErrors) != 0;

    #endregion

    #region Text, Tokens and Sources

    /// <summary>
    /// Null after FreeSourceSnapshots; Parse and ParseUnit dereference it unconditionally, so they
    /// require it to be set.
    /// </summary>
    public PhpTextDocument? Code { get; private set; }

    /// <summary>
    /// Prefers the snapshot pinned by the constructor over the document's current one, so parsing
    /// sees the text the unit was created for even if the document has changed since; null once
    /// both are freed.
    /// </summary>
    public ITextSnap? TextSnapshot
    {
        get
        {
            return PropertyCollection.GetProperty<ITextSnap>() ?? Code?.CurrentSnapshot;
        }
    }

    /// <summary>
    /// Text projection for the document.
    /// </summary>
    public ITextProjection Projection => _projectionProp.Value ?? this;

    /// <summary>
    /// Instance implementing <see cref="ISpanMapping"/> for Phan static analyzer.
    /// </summary>
    public TextMapping TextMapping => new TextMapping(this.Projection);

    /// <inheritdoc/>
    public ClientUri Uri => ClientUri.CreateRaw(FilePath);

    /// <inheritdoc/>
    public bool IsInEditor => this.Code?.IsInEditor ?? false;

    public TokensBuffer? TokensBuffer => Code?.TokensBuffer;

    #endregion

    #region ICodeCommentsProvider

    ICodeComments global::PHP.VisualStudio.Language.Ast.ICodeCommentsProvider.CodeComments => this.CodeComments;

    public ICodeComments CodeComments { get; private set; } = global::PHP.VisualStudio.Language.Ast.CodeComments.Empty;

    #endregion

    #region Other Properties

    /// <summary>
    /// Type aliases declared in this file's doc blocks, filled by Parse and placed ahead of PHPStan
    /// configuration aliases in TypeDefs.
    /// </summary>
    TypeAliasTag[] _global_typealiases = EmptyArray<TypeAliasTag>.Instance;

    #endregion

    /// <summary>
    /// The base receives line breaks from the given snapshot or, when none is given, from the
    /// document's current snapshot, which matches the snapshot pinned below.
    /// </summary>
    public PhpSourceUnit(PhpTextDocument document, ITextSnap? snapshot = null)
        : base(document.Uri.Uri, Encoding.UTF8, (snapshot ?? document.CurrentSnapshot).LineBreaks)
    {
        this.Code = document ?? throw new ArgumentNullException(nameof(document));
        snapshot ??= document.CurrentSnapshot;

        this.PropertyCollection.SetProperty(snapshot);
        var projection = document.Projection;
        // Only a distinct, non-identity projection is recorded; otherwise Projection falls back to
        // the unit itself.
        if (projection != document && projection.IsIdentity() == false)
        {
            this.PropertyCollection.SetProperty(document.Projection);
        }
    }

    public override void Close()
    {
    }

    /// <summary>
    /// Releases the document and the pinned snapshot but keeps a snapshot-free copy of the
    /// projection; Parse needs both Code and TextSnapshot, so this belongs after parsing.
    /// </summary>
    public void FreeSourceSnapshots()
    {
        this.Code = null;
        this.PropertyCollection.RemoveProperty<ITextSnap>();
        if (_projectionProp.Value is TextProjection projection)
        {
            _projectionProp.Value = projection.WithoutSnapshots();
        }
    }

    #region IParseTreeProvider

    internal static bool ParseUnit(PhpSourceUnit/*!*/unit, IProjectContainer/*!*/container, bool storeLiteralText, out CommonError[]? errorsArray)
        => ParseUnit(unit, container, storeLiteralText, out errorsArray, out _);

    /// <summary>
    /// delta is the number of tokens the parser discarded; the result is false when Parse caught an
    /// exception and left Ast null.
    /// </summary>
    internal static bool ParseUnit(PhpSourceUnit/*!*/unit, IProjectContainer/*!*/container, bool storeLiteralText, out CommonError[]? errorsArray, out int delta)
    {
        var errorSink = ErrorSink.Pool.Allocate();
        try
        {
            using var nodesFactory = new PhpNodesFactory(unit, errorSink, unit.Code!.LanguageFeatures)
            {
                RememberLiteralSourceText = storeLiteralText,
                RememberEncapsedExpressions = storeLiteralText,
            };

            unit.Parse(nodesFactory, errorSink, out delta);

            // Errors are copied out before the finally block returns the sink to its pool.
            errorsArray = errorSink.Errors().ToArraySafe();

            if (errorSink.HasSyntaxError())
            {
                unit._flags |= CommonPhpSourceUnitFlags.HasSyntaxErrors;
            }

            // Properties are finalized even when parsing failed, using the container and the
            // factory that built the nodes.
            SetProperties(unit, container, nodesFactory);
        }
        finally
        {
            ErrorSink.Pool.Free(errorSink);
        }

        return unit.Ast != null;
    }

    private static void SetProperties(PhpSourceUnit unit, IProjectContainer? container, PhpNodesFactory? nodesFactory)
    {
        unit.FinalizeSourceUnitProperties(container, nodesFactory, null);
    }

    /// <summary>
    /// Performs lexical/syntactical analysis and parse tree structure creation.
    /// </summary>
    public sealed override void Parse(INodesFactory<LangElement, Renvilia.PHP.Text.Span> factory, IErrorSink<Renvilia.PHP.Text.Span> errors)
    {
        Parse(factory, errors, out _);
    }

    /// <summary>
    /// Performs lexical/syntactical analysis and parse tree structure creation.
    /// </summary>
    public void Parse(INodesFactory<LangElement, Renvilia.PHP.Text.Span> factory, IErrorSink<Renvilia.PHP.Text.Span> errors, out int delta)
    {
        // The parser is rented from a pool and returned in finally on every path; any exception
        // from lexing, the factory cast or parsing becomes a null Ast with the incomplete flag
        // set.
        var parser = ParserObjectPool.Allocate();
        try
        {
            using var lexer = new Lexer(
                TextSnapshot!.GetText().AsMemory(),
                Encoding.UTF8,
                errors,
                this.Code!.LanguageFeatures,
                (IDocBlockFactory<Renvilia.PHP.Text.Span>)factory);

            // The token stream gathers comments and doc blocks as they are lexed; the factory is
            // passed on only if it is also a doc-block container, otherwise null is passed.
            var tokensProvider = new TokensCollection(lexer, factory as IDocBlocksContainer);
            this.Ast = (GlobalCode)parser.Parse(tokensProvider, factory, this.Code.LanguageFeatures, errors);
            delta = parser.TokensDiscarded;

            this.CodeComments = tokensProvider.ToImmutableCollection();
            _global_typealiases = AstHelpers.CollectGlobalTypeAliases(((IDocBlocksContainer)this.CodeComments).PhpDocBlocks);

            // Example: if error recovery skipped 3 tokens, delta is 3 and HasIncompleteAst becomes
            // true; with 0 the flags are left as they were.
            _flags |= (delta != 0) ? CommonPhpSourceUnitFlags.IncompleteAstFlag : CommonPhpSourceUnitFlags.None;
        }
        catch
        {
            this.Ast = null!;
            delta = 0;
            _flags |= CommonPhpSourceUnitFlags.IncompleteAstFlag;
        }
        finally
        {
            ParserObjectPool.Free(parser);

            this.Close();
        }
    }

    /// <summary>
    /// Builds an AST with no statements and an invalid span, finalizes properties without a node
    /// factory and stores it as Ast.
    /// </summary>
    public GlobalCode? ParseEmptyAst(IProjectContainer? project)
    {
        var ast = new GlobalCode(Renvilia.PHP.Text.Span.Invalid, EmptyArray<Statement>.Instance, this);
        SetProperties(this, project, null);
        return this.Ast = ast;
    }

    #endregion

    #region IPhpSourceUnit

    bool IPhpSourceUnit.StrictTypes
    {
        get => (_flags & CommonPhpSourceUnitFlags.StrictTypes) != 0;
        set
        {
            if (value) _flags |= CommonPhpSourceUnitFlags.StrictTypes;
            else _flags &= ~CommonPhpSourceUnitFlags.StrictTypes;
        }
    }

    public IProject? Project => _projectProp.Value;

    IReadOnlyList<Renvilia.PHP.Ast.DocBlock.IDocBlock> IDocBlocksContainer.PhpDocBlocks => CodeComments.PhpDocBlocks;

    bool IPhpSourceUnit.TryGetSnapshot(out string text)
    {
        return null != (text = this.TextSnapshot?.GetText()!);
    }

    /// <summary>
    /// Mask of some special elements contained in the unit.
    /// </summary>
    FoundSpecialElements IPhpSourceUnit.SpecialElementsMask { get; set; }

    #endregion

    #region Dynamic Properties

    /// <summary>
    /// Single-slot property cache keyed by exact Type equality, not assignability: typeof(IProject)
    /// hits the project slot, but the type of a concrete project class does not; a matching key
    /// with a null Value reports false.
    /// </summary>
    private struct FrequentProperty<TValue>
         where TValue : class
    {
        public TValue? Value;

        public bool TrySetProperty(Type propertyKey, object value)
        {
            if (propertyKey == typeof(TValue))
            {
                this.Value = (TValue)value;
                return true;
            }
            return false;
        }

        public bool TryGetObject(Type propertyKey, out object value)
        {
            return null != (value = (propertyKey == typeof(TValue)) ? this.Value! : null!);
        }
    }

    FrequentProperty<IProject> _projectProp;
    FrequentProperty<TypeDecl[]> _typesProp;
    FrequentProperty<FunctionDecl[]> _functionsProp;
    FrequentProperty<LambdaFunctionExpr[]> _lambdasProp;

    FrequentProperty<ITextProjection> _projectionProp;

    FrequentProperty<INodeSpanFactory> _spanFactoryProp;

    /// <summary>
    /// Type keys are tried against each typed slot in turn, then ISpanMapping is answered by the
    /// unit itself; any other key, including a key that is not a Type, goes to the base
    /// implementation.
    /// </summary>
    public override bool TryGetProperty(object propertyKey, out object? value)
    {
        if (propertyKey is Type propertyType)
        {
            if (
                _projectProp.TryGetObject(propertyType, out value!) ||
                _typesProp.TryGetObject(propertyType, out value!) ||
                _functionsProp.TryGetObject(propertyType, out value!) ||
                _lambdasProp.TryGetObject(propertyType, out value!) ||
                _projectionProp.TryGetObject(propertyType, out value!) ||
                _spanFactoryProp.TryGetObject(propertyType, out value!)
                )
            {
                return true;
            }

            if (typeof(ISpanMapping) == propertyType)
            {
                // OPTIMIZATION: avoid lookups for Phan and similar
                value = this;
                return true;
            }
        }

        return base.TryGetProperty(propertyKey, out value!);
    }

    /// <summary>
    /// A Type key that matches a slot is stored only there, and a null value clears that slot;
    /// every other key goes to the base store.
    /// </summary>
    public override void SetProperty(object propertyKey, object? value)
    {
        if (propertyKey is Type propertyType)
        {
            if (
                _projectProp.TrySetProperty(propertyType, value!) ||
                _typesProp.TrySetProperty(propertyType, value!) ||
                _functionsProp.TrySetProperty(propertyType, value!) ||
                _lambdasProp.TrySetProperty(propertyType, value!) ||
                _projectionProp.TrySetProperty(propertyType, value!) ||
                _spanFactoryProp.TrySetProperty(propertyType, value!)
                )
            {
                return;
            }
        }

        base.SetProperty(propertyKey, value);
    }

    #endregion

    #region Type Aliases

    /// <summary>
    /// Resolves the PHPStan context for the file's directory on first use and caches it; with no
    /// project or no PHPStan framework it stays null and is tried again on the next call, and
    /// file-local aliases come first in the result.
    /// </summary>
    TypeAliasTag[] ISourceUnitWithTypeDefs.TypeDefs
    {
        get
        {
            var phpstan = _phpstan_context;
            if (phpstan == null)
            {
                if (this.GetProject() is { } project && project.TryGetFramework<IPhpStanFramework>() is { } framework)
                {
                    _phpstan_context = phpstan = framework.GetContext(this.FilePath.AsMemory().GetDirectoryName());
                }
            }

            return ArrayUtils<TypeAliasTag>.Concat(_global_typealiases, phpstan?.TypeDefs ?? EmptyArray<TypeAliasTag>.Instance);
        }
    }

    IPhpStanConfigurationContext? _phpstan_context;

    #endregion

    #region ISpanMapping

    /// <summary>
    /// Reads the document's source snapshot rather than the pinned TextSnapshot, and reports false
    /// once the document has been freed.
    /// </summary>
    bool ISpanMapping.TryGetSourceText(out string? text)
    {
        return null != (text = this.Code?.SourceSnapshot.GetText());
    }

    bool ISpanMapping.TryMapToSource(int position, out int sourcePosition)
    {
        return Projection.TryMapToSource(position, out sourcePosition);
    }

    /// <summary>
    /// Line and column are computed on the projection's source snapshot; a failed mapping yields -1
    /// for both, and a negative line also counts as failure.
    /// </summary>
    bool ISpanMapping.TryMapToSource(int position, out int line, out int column)
    {
        if (Projection.TryMapToSource(position, out int sourcePosition))
        {
            TextUtils.GetLineColumnFromPosition(Projection.SourceSnapshot, sourcePosition, out line, out column);
            return line >= 0;
        }
        else
        {
            line = column = -1;
            return false;
        }
    }

    #endregion

    #region ITextProjection

    /// <summary>
    /// Without a projection, source and content both fall back to the pinned snapshot and then to
    /// the constructor's line breaks, so the unit acts as an identity projection and still works
    /// after FreeSourceSnapshots.
    /// </summary>
    ILineBreaks ITextProjection.SourceSnapshot => _projectionProp.Value?.SourceSnapshot ?? this.TextSnapshot ?? this.LineBreaks;

    ILineBreaks ITextProjection.ContentSnapshot => _projectionProp.Value?.ContentSnapshot ?? this.TextSnapshot ?? this.LineBreaks;

    IReadOnlyList<ProjectionArtifact> ITextProjection.ProjectionMapping => _projectionProp.Value?.ProjectionMapping ?? default;

    #endregion

    #region IPhpSourceUnit

    GlobalCode? IPhpSourceUnit.Ast => this.Ast;

    #endregion
}
