/*
 * Presents one parameter of a function as a named-argument completion item. The node stores only
 * the function and the parameter index. Name, summary, default value and expected type are read
 * from the function on each access, so they follow the function node rather than a copy.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.CodeSense.Tables.Implementation
{
    /// <summary>
    /// Represents named argument parameter.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{Name,nq}:")]
    public sealed class NamedArgNode : INode, IVariableNode
    {
        readonly IFunctionNode _fn;
        readonly int _arg;

        public NamedArgNode(IFunctionNode fn, int idx)
        {
            // A null function is rejected here, while the index is not range-checked and is passed
            // as given to every parameter lookup.
            _fn = fn ?? throw new ArgumentNullException(nameof(fn));
            _arg = idx;
        }

        #region INode, IHasName, INamedNode

        public string Name => _fn.GetParameterName(_arg);

        public string Summary => _fn.GetParameterSummary(_arg);

        public NodeKind Kind => NodeKind.NamedArg;

        public INodeSpan NodeSpan => null;

        #endregion

        #region IVariableNode: INodeWithCompletionText, ITableVar

        public string VariableKeyword => "parameter";

        public string InitialValue => _fn.GetParameterInitValue(_arg);

        /// <summary>
        /// What to be inserted.
        /// </summary>
        public string Replacement => Name;

        public Span ReplacementSpan => Span.Invalid;

        /// <summary>
        /// The declared flag is ignored; the expected type comes from GetExpectedParamType for this
        /// parameter and binding.
        /// </summary>
        public TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext binding, bool declared)
        {
            return _fn.GetExpectedParamType(ctx, _arg, binding);
        }

        #endregion
    }
}
