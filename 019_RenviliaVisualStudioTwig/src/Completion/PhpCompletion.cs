/*
 * Adapts Twig variables, macros and filters to the PHP symbol interfaces and turns them into
 * IntelliSense entries for the Twig content type. When a completion session starts,
 * TwigCompletionSource works out the span the typed word covers and has the buffer's _ast build
 * its tables. It then wraps each node in a TwigCompletion, which shortens macro, filter and
 * function names, and sorts the entries case-insensitively into one TwigCompletionSet. MEF creates
 * a source per text buffer through TwigCompletionSourceProvider, and the tooltip provider returns
 * a TwigCompletion's tooltip content when the editor asks for one. Several type-analysis members
 * of the node classes throw NotSupportedException or answer AnyType.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Editor.Htmlx;
using Renvilia.VisualStudio.Twig.Code;
using Renvilia.VisualStudio.Twig.Common;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.Nodes;
using Renvilia.Twig.Parser;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using PHP.VisualStudio.Language.Nodes.Ast;
using System.Windows;

namespace Renvilia.VisualStudio.Twig.Completion
{
    #region TwigVariableNode

    /// <summary>
    /// Represents a script's variable.
    /// </summary>
    internal sealed class TwigVariableNode : IVariableNode
    {
        #region Fields

        readonly string _name;
        /// <summary>
        /// A position in the PHP text model; paired with _code it yields the NodeSpan.
        /// </summary>
        readonly Renvilia.PHP.Text.Span _position;
        GlobalCode _code;
        #endregion

        #region Construction

        public TwigVariableNode(string name, Renvilia.PHP.Text.Span position, GlobalCode code)
        {
            _name = name;
            _position = position;
            _code = code;
        }

        #endregion

        #region IVariableNode

        /// <summary>
        /// A Twig variable carries no declaring keyword, known type or initial value, so all three
        /// are null.
        /// </summary>
        public string VariableKeyword => null;
        public string KnownType => null;
        public string InitialValue => null;

        #endregion

        #region ISymbol

        public string Name => _name;
        public string Summary => string.Empty;
        public NodeKind Kind => NodeKind.Variable;

        #endregion

        #region INodeWithSpan

        /// <summary>
        /// A new span reference is built from the code unit and stored position on every read.
        /// </summary>
        public INodeSpan NodeSpan => NodeSpanFactory.CreateSpanRef(_code, _position);

        #endregion

        #region ITableVariable

        /// <summary>
        /// Every Twig variable may hold any type, whatever the context, binding or declared flag.
        /// </summary>
        public TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext binding, bool declared = false)
        {
            return TypeRefMask.AnyType;
        }

        #endregion
    }
    #endregion

    #region TwigMacroNode Node

    /// <summary>
    /// Exposes a Twig macro, held as a PHP MethodDecl, as a function symbol; parameter data is read
    /// by index from the declaration's formal parameter list.
    /// </summary>
    internal sealed class TwigMacroNode : IFunctionNode
    {
        #region ITableMethod

        /// <summary>
        /// Throws NotSupportedException, so type inference must not query macro argument types.
        /// </summary>
        public TypeRefMask GetExpectedParamType(ITypeRefContext ctx, int index, ICallSiteContext binding) => throw new NotSupportedException();
        public string GetParameterInitValue(int index)
        {
            // A null parameter entry, or one without a default value, yields null.
            var param = _macro.Signature.FormalParams[index];
            return param?.InitValue?.ToString();
        }
        public string GetParameterName(int index)
        {
            var param = _macro.Signature.FormalParams[index];
            // Name.Name.Value unwraps the parameter's name to its string; a null entry gives an
            // empty string.
            return param == null ? string.Empty : param.Name.Name.Value;
        }
        public string GetParameterSummary(int index) => string.Empty;
        public TypeHintValue GetParameterType(int index, TypeHintKind kind = TypeHintKind.Declared | TypeHintKind.Docblock)
        {
            // Only declared hints are read; a request without the Declared flag, such as docblock
            // alone, returns Default.
            if ((kind & TypeHintKind.Declared) != 0)
            {
                var param = _macro.Signature.FormalParams[index];
                if (param != null && param.TypeHint != null)
                {
                    return new TypeHintValue(param.TypeHint, param.InitValue.IsNull(), null);
                }
            }
            return TypeHintValue.Default;
        }

        #endregion

        #region IFunction

        /// <summary>
        /// Return type inference is not supported for macros and throws.
        /// </summary>
        public TypeRefMask GetReturnType(ITypeRefContext ctx, ICallSiteContext binding, ref AnalysisContext state) => throw new NotSupportedException();

        bool ITableFunction.ReturnsStatic => false;
        /// <summary>
        /// Mirrors the signature's by-reference return flag.
        /// </summary>
        bool ITableFunction.ReturnsByRef => _macro.Signature.AliasReturn ? true : false;
        NoReturnFlags ITableFunction.NoReturnFlags => NoReturnFlags.None;
        #endregion

        #region ISymbol

        public TypeAliasRef[] TypeArguments => TypeAliasRef.EmptyArray;

        public TypeHintValue GetReturnType(TypeHintKind kind = TypeHintKind.Declared | TypeHintKind.Docblock)
        {
            // A macro without a declared return type, or a kind that IsTypeHint rejects, gets
            // Default.
            if (kind.IsTypeHint() && _macro.ReturnType != null)
            {
                return new TypeHintValue(_macro.ReturnType, false, null);
            }

            return TypeHintValue.Default;
        }

        public string ReturnSummary => string.Empty;
        public int ParamsCount => _macro.Signature.GetParamsCount();
        /// <summary>
        /// Counts non-null parameters without a default value; for a macro (a, b = 1) this gives 1.
        /// </summary>
        public int RequiredParamsCount => _macro.Signature.FormalParams.Count(p => p != null && p.InitValue == null);
        /// <summary>
        /// The namespace part comes from the nearest enclosing NamespaceDecl; with none, null is
        /// passed for it.
        /// </summary>
        public QualifiedName QualifiedName => new QualifiedName((Renvilia.PHP.Syntax.Name)_macro.Name, _macro.LookupContainingElement<NamespaceDecl>()?.QualifiedName.QualifiedName.Namespaces);
        public string Name => _macro.Name.Name.Value;
        public string Summary => string.Empty;
        public NodeKind Kind => NodeKind.Function;
        public bool? IsPure => null;

        #endregion

        #region INodeWithSpan

        /// <summary>
        /// The span is that of the whole macro declaration.
        /// </summary>
        public INodeSpan NodeSpan => NodeSpanFactory.CreateSpanRef(_code, _macro.Span);

        #endregion
        /// <summary>
        /// No parameter is ever found by name, and none is reported as by-reference or variadic.
        /// </summary>
        public bool TryGetParamByName(string name, out int index) { index = 0; return false; }

        public bool IsParamByRef(int index) { return false; }

        public bool IsParamVariadic(int index) { return false; }

        private MethodDecl _macro;
        private GlobalCode _code;
        public TwigMacroNode(MethodDecl macro, GlobalCode code)
        {
            _macro = macro;
            _code = code;
        }
    }
    #endregion

    /// <summary>
    /// Exposes a custom filter, known only by its name and a summary, as a parameterless function
    /// whose result may be of any type.
    /// </summary>
    internal sealed class TwigCustomFilterNode : IFunctionNode
    {
        #region ITableMethod

        public TypeRefMask GetExpectedParamType(
            ITypeRefContext ctx, int index,
            ICallSiteContext binding) => throw new NotSupportedException();
        public string GetParameterInitValue(int index) => string.Empty;
        public string GetParameterName(int index) => string.Empty;
        public string GetParameterSummary(int index) => string.Empty;
        public TypeHintValue GetParameterType(int index, TypeHintKind kind = TypeHintKind.Declared | TypeHintKind.Docblock) =>
            TypeHintValue.Default;

        #endregion

        #region IFunction

        /// <summary>
        /// Unlike macros, filters answer return type inference with AnyType instead of throwing.
        /// </summary>
        public TypeRefMask GetReturnType(ITypeRefContext ctx, ICallSiteContext binding, ref AnalysisContext state) => TypeRefMask.AnyType;

        bool ITableFunction.ReturnsStatic => false;
        bool ITableFunction.ReturnsByRef => false;
        NoReturnFlags ITableFunction.NoReturnFlags => NoReturnFlags.None;
        #endregion

        #region ISymbol

        public TypeAliasRef[] TypeArguments => TypeAliasRef.EmptyArray;
        public TypeHintValue GetReturnType(TypeHintKind kind = TypeHintKind.Declared | TypeHintKind.Docblock) => TypeHintValue.Default;
        public string ReturnSummary => string.Empty;
        public int ParamsCount => 0;
        public int RequiredParamsCount => 0;
        /// <summary>
        /// The qualified name is built from the bare name, with no namespace.
        /// </summary>
        public QualifiedName QualifiedName => new QualifiedName((Renvilia.PHP.Syntax.Name)_name);
        public string Name => _name.Name.Value;
        public string Summary => _summary;
        public NodeKind Kind => NodeKind.Function;
        public bool? IsPure => null;

        #endregion

        #region INodeWithSpan

        /// <summary>
        /// The span points at the filter's name.
        /// </summary>
        public INodeSpan NodeSpan => NodeSpanFactory.CreateSpanRef(_code, _name.Span);

        #endregion

        public bool TryGetParamByName(string name, out int index) { index = 0; return false; }

        public bool IsParamByRef(int index) { return false; }

        public bool IsParamVariadic(int index) { return false; }

        private NameRef _name;
        private GlobalCode _code;
        private string _summary;
        public TwigCustomFilterNode(NameRef name, GlobalCode code, string summary)
        {
            _name = name;
            _code = code;
             _summary = summary;
        }
    }
    /// <summary>
    /// Represents a twig completion entry.
    /// </summary>
    internal class TwigCompletion : CompletionItem
    {
        #region Construction

        /// <summary>
        /// Initializes new completion entry for the given symbol.
        /// </summary>
        public TwigCompletion(INode node)
            : base(node)
        {
            // Macros are tested first because TwigMacroNode also reports NodeKind.Function and
            // would otherwise take the filter or function branch. Other node kinds, such as
            // variables, keep the text set by the base constructor.
            if (node is TwigMacroNode)
            {
                DisplayText = InsertionText = TwigAstUtils.ShortMacroName(node.Name);
            }
            else if (node.Kind == NodeKind.Function)
            {
                // Tries the filter form, then the function form, and falls back to the full name
                // when both return null.
                string text = TwigAstUtils.ShortFilterName(node.Name) ?? TwigAstUtils.ShortFunctionName(node.Name) ?? node.Name;
                
                var insert = text;
                
                var display = text;
                
                // Insertion and display text are always the same shortened name.
                InsertionText = insert;
                DisplayText = display;
            }
        }

        #endregion
    }

    /// <summary>
    /// Represents a set of php completion entries.
    /// </summary>
    internal class TwigCompletionSet : CompletionSet
    {
        #region Fields

        /// <summary>
        /// Gets value indicating the completion should be preselected.
        /// </summary>
        private bool _isPreselected;

        #endregion

        #region Construction

        /// <summary>
        /// Initializes new instance of the <see cref="TwigCompletionSet"/> class.
        /// </summary>
        public TwigCompletionSet(ITrackingSpan applicableTo, IEnumerable<TwigCompletion> completions, bool isPreselected)
            : base("Twig", "Twig", applicableTo, completions, null)
        {
            _isPreselected = isPreselected;
        }

        #endregion

        public override void Filter()
        {
            base.Filter();
        }

        public override void SelectBestMatch()
        {
            base.SelectBestMatch();
        }
    }

    /// <summary>
    /// Implements completion sources for Twig content type.
    /// Provides intellisense completions for variables, functions, filters and macros.
    /// </summary>
    internal class
        TwigCompletionSource : MappedBase, ICompletionSource
    {
        #region Fields

        /// <summary>
        /// Handed to _ast.EnsureTables on every completion session.
        /// </summary>
        private IProjectManagerService _service;

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="TwigCompletionSource"/> class.
        /// </summary>
        public TwigCompletionSource(
            IProjectManagerService service,
            ITextBuffer buffer)
            : base(buffer)
        {
            _service = service;
        }

        /// <summary>
        /// Culture-invariant and case-insensitive, so "abs" sorts before "Batch".
        /// </summary>
        static int Compare(string a, string b)
        {
            return string.Compare(a, b, StringComparison.InvariantCultureIgnoreCase);
        }

        bool HideAdvanced
        {
            get
            {
                // Read on each call; a nonzero fHideAdvancedAutoListMembers in the Twig language
                // preferences hides function nodes.
                return EngineUtils.GetLanguagePreferences3(TwigConstants.LanguageGuid).fHideAdvancedAutoListMembers != 0;
            }
        }
        #endregion

        #region ICompletionSource

        public void AugmentCompletionSession(ICompletionSession session, IList<CompletionSet> completionSets)
        {
            // The trigger point is taken in both the contained buffer and the top buffer;
            // completions are offered only when both exist and the session is still open.
            var triggerPoint = session.GetTriggerPoint(_buffer.CurrentSnapshot);
            SnapshotPoint? lastPoint = session.GetTriggerPoint(_topBuffer.CurrentSnapshot);

            if (triggerPoint != null && lastPoint != null && !session.IsDismissed)
            {
                // token at the trigger point in the top buffer
                var token = Token((int)lastPoint);

                ITrackingSpan applicableTo;
                
                // On a word-like token the list replaces the whole token, whose top-buffer
                // position is mapped into the contained buffer; otherwise an empty span at the
                // trigger point makes the choice insert there.
                if (token.HasValue && !token.Value.IsDelimiterOperatorWhitespace)
                {
                    applicableTo = _buffer.CurrentSnapshot.CreateTrackingSpan(MapSpanToContainedBuffer(token.Value.Position).Value, SpanTrackingMode.EdgeInclusive);
                }
                else
                {
                    applicableTo = _buffer.CurrentSnapshot.CreateTrackingSpan(new Microsoft.VisualStudio.Text.Span(triggerPoint.Value, 0), SpanTrackingMode.EdgeInclusive);
                }

                // Runs before GetNodes so the listing draws on tables prepared for this session's
                // view.
                _ast.EnsureTables(_service, session.TextView);

                // Read once here so the filter below does not query the preferences for every
                // node.
                var hideAdvanced = HideAdvanced;

                // With hideAdvanced set, every IFunctionNode (macros, custom filters and other
                // functions) is dropped and only the remaining nodes are listed.
                var completions = _ast.GetNodes().Where(n => !(n is IFunctionNode) || !hideAdvanced).Select(n => new TwigCompletion(n)).ToList();
                completions.Sort((TwigCompletion a, TwigCompletion b) => { return Compare(a.DisplayText, b.DisplayText); });
                // The set is created with preselection off.
                var set = new TwigCompletionSet(applicableTo, completions, false);

                completionSets.Add(set);
            }
        }
        #endregion

        #region IDisposable

        public void Dispose()
        {
        }

        #endregion
    }

    /// <summary>
    /// Provides completions for Twig content type.
    /// </summary>
    [Export(typeof(ICompletionSourceProvider))]
    [ContentType("Twig")]
    [Name("Twig Code Completion")]
    internal sealed class TwigCompletionSourceProvider : ICompletionSourceProvider
    {
        #region Imports

        /// <summary>
        /// Supplied by MEF and shared by every source this provider creates.
        /// </summary>
        [Import]
        IProjectManagerService _service { get; set; }

        #endregion

        #region ICompletionSourceProvider

        /// <summary>
        /// A new source is built for each buffer the editor asks about.
        /// </summary>
        public ICompletionSource TryCreateCompletionSource(ITextBuffer textBuffer)
        {
            return new TwigCompletionSource(_service, textBuffer);
        }

        #endregion
    }

    /// <summary>
    /// Supplies tooltips only for TwigCompletion items; any other item or element type gets null.
    /// </summary>
    [Export(typeof(IUIElementProvider<Microsoft.VisualStudio.Language.Intellisense.Completion, ICompletionSession>))]
    [Name("Twig Completion Tooltip Provider")]
    [ContentType("Twig")]
    sealed class PhpCompletionTooltipProvider : IUIElementProvider<Microsoft.VisualStudio.Language.Intellisense.Completion, ICompletionSession>
    {
        #region IUIElementProvider<Completion,ICompletionSession>

        public UIElement GetUIElement(Microsoft.VisualStudio.Language.Intellisense.Completion itemToRender, ICompletionSession context, UIElementType elementType)
        {
            if (itemToRender is TwigCompletion && elementType == UIElementType.Tooltip)
            {
                return ((TwigCompletion)itemToRender).TooltipContent;
            }
            else
            {
                return null;
            }
        }

        #endregion
    }
}
