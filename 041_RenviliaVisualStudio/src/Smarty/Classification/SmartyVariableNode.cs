/*
 * Represents a Smarty template variable as a PHP variable node. Only the name, initial value, span
 * and node span come from the constructor; every other member returns a fixed value: kind
 * Variable, the mixed type name, an empty summary, the keyword "smarty", and AnyType as the
 * expected type whatever context is passed.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Text;

namespace Renvilia.VisualStudio.Smarty.Classification
{
    public class SmartyVariableNode : IVariableNode
    {
        private Span _span;
        private string _name;
        private string _initial;
        private INodeSpan _nodeSpan;

        /// <summary>
        /// The classifier creates these with an empty initial value and a null node span.
        /// </summary>
        public SmartyVariableNode(string name, string initial, Span span, Renvilia.PHP.Nodes.INodeSpan nodeSpan)
        {
            _name = name;
            _initial = initial;
            _span = span;
            _nodeSpan = nodeSpan;
        }

        public Span Span { get { return _span; } }
        public INodeSpan NodeSpan { get { return _nodeSpan; } }

        public string InitialValue
        {
            get { return this._initial; }
        }

        public NodeKind Kind
        {
            get { return NodeKind.Variable; }
        }


        public string KnownType
        {
            get { return Renvilia.PHP.Nodes.TypeRef.TypeRefMask.MixedTypeName; }
        }

        public string Name
        {
            get { return this._name; }
        }

        public string Summary
        {
            get { return string.Empty; }
        }

        public string VariableKeyword
        {
            get { return "smarty"; }
        }

        public Renvilia.PHP.Nodes.TypeRef.TypeRefMask GetExpectedType(PHP.Nodes.TypeRef.ITypeRefContext ctx, PHP.Nodes.TypeRef.ICallSiteContext binding, bool declared = false)
        {
            return PHP.Nodes.TypeRef.TypeRefMask.AnyType;
        }
    }
}
