/*
 * Wraps a validated variable name for the node interfaces, reporting no known type or initial
 * value and an any-type expectation.
 */
using System;
using System.Diagnostics;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.TypeRef;

namespace PHP.VisualStudio.Language.Nodes.Ast
{
    /// <summary>
    /// Represents a simple variable (a variable name, not an expression).
    /// </summary>
    [DebuggerDisplay("var ${Name,nq}")]
    public sealed class SimpleVariableNode : IVariableNode
    {
        private readonly string _name;

        public SimpleVariableNode(string name)
        {
            // Names must be non-empty and stored without the leading dollar sign; for example "x"
            // is accepted, while "$x" throws ArgumentException.
            if (string.IsNullOrEmpty(name) || name[0] == '$')
                throw new ArgumentException();

            _name = name;
        }

        #region IVariableNode

        public string VariableKeyword { get; set; }

        public string KnownType => null;

        public string InitialValue => null;

        #endregion

        #region ITableVar

        public string Name => _name;
        public string Summary { get; set; }

        #endregion

        public NodeKind Kind => NodeKind.SimpleVariable;

        public TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext binding, bool declared = false)
        {
            // The context, binding and declared arguments are ignored, so every call gives the
            // same mask.
            return TypeRefMask.AnyType;
        }
    }
}
