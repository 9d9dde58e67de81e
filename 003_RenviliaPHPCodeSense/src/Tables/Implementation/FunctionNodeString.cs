/*
 * Wraps a function node so completion can insert the function's name as a single-quoted string
 * literal instead of a call. Most members forward to the wrapped node, so signature, parameter and
 * return-type queries behave exactly as for the plain function. Only the completion text, its
 * replacement span, Name and the parameter-attribute lookup are handled here.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.CodeSense.Tables.Implementation
{
    /// <summary>
    /// Acts as a decorator: it implements the same interfaces as the wrapped node so callers can
    /// use it anywhere an IFunctionNode is expected.
    /// </summary>
    class FunctionNodeString : IFunctionNode, INodeWithCompletionText, INodeWithParameterAttributes
    {
        /// <summary>
        /// The wrapped function that every forwarding member reads from; set once in the
        /// constructor.
        /// </summary>
        readonly IFunctionNode _function;

        public FunctionNodeString(IFunctionNode function)
        {
            // Rejecting null here lets every forwarding member dereference _function without
            // further checks.
            _function = function ?? throw new ArgumentNullException(nameof(function));
        }

        /// <summary>
        /// For a function named strlen this yields 'strlen', quotes included; Name returns the same
        /// text, so the wrapper never exposes the unquoted name through Name.
        /// </summary>
        public string Replacement => $"'{_function.Name}'";

        /// <summary>
        /// Explicit interface implementation, so this span is reachable only through
        /// INodeWithCompletionText.
        /// </summary>
        Span INodeWithCompletionText.ReplacementSpan => Span.Invalid;

        public string ReturnSummary => _function.ReturnSummary;

        public bool ReturnsStatic => _function.ReturnsStatic;

        public bool ReturnsByRef => _function.ReturnsByRef;

        public NoReturnFlags NoReturnFlags => _function.NoReturnFlags;

        public bool? IsPure => _function.IsPure;

        public int ParamsCount => _function.ParamsCount;

        public int RequiredParamsCount => _function.RequiredParamsCount;

        public TypeAliasRef[] TypeArguments => _function.TypeArguments;

        /// <inheritdoc/>
        public string Summary => _function.Summary;

        /// <inheritdoc/>
        public NodeKind Kind => _function.Kind;

        /// <inheritdoc/>
        public string Name => Replacement;

        /// <inheritdoc/>
        public QualifiedName QualifiedName => _function.QualifiedName;

        /// <inheritdoc/>
        public TypeRefMask GetExpectedParamType(ITypeRefContext tctx, int paramIdx, ICallSiteContext callsite)
            => _function.GetExpectedParamType(tctx, paramIdx, callsite);

        /// <inheritdoc/>
        public bool GetParameterAttributes(int index, out IReadOnlyList<IAttributeGroup>? attrs)
        {
            // The out parameter must be assigned even when the wrapped node lacks parameter
            // attributes, in which case the method returns false with attrs null.
            attrs = null;
            return _function is INodeWithParameterAttributes f && f.GetParameterAttributes(index, out attrs);
        }

        /// <inheritdoc/>
        public string GetParameterInitValue(int index) => _function.GetParameterInitValue(index);

        /// <inheritdoc/>
        public string GetParameterName(int index) => _function.GetParameterName(index);

        /// <inheritdoc/>
        public string GetParameterSummary(int index) => _function.GetParameterSummary(index);

        /// <inheritdoc/>
        public TypeHintValue GetParameterType(int index, TypeHintKind typeHintKind = TypeHintKind.Canonical)
            => _function.GetParameterType(index, typeHintKind);

        /// <inheritdoc/>
        public TypeHintValue GetReturnType(TypeHintKind typeHintKind = TypeHintKind.Canonical)
            => _function.GetReturnType(typeHintKind);

        /// <inheritdoc/>
        public TypeRefMask GetReturnType(ITypeRefContext tctx, ICallSiteContext callsite, ref AnalysisContext ctx)
            => _function.GetReturnType(tctx, callsite, ref ctx);

        /// <inheritdoc/>
        public bool IsParamByRef(int paramIdx) => _function.IsParamByRef(paramIdx);

        /// <inheritdoc/>
        public bool IsParamVariadic(int paramIdx) => _function.IsParamVariadic(paramIdx);

        /// <inheritdoc/>
        public bool TryGetParamByName(string paramName, out int paramIndex)
            => _function.TryGetParamByName(paramName, out paramIndex);
    }
}
