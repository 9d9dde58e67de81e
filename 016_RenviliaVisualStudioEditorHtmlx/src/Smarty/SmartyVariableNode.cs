/*
 * Light variable node the classifier creates for each Smarty variable, so that Smarty variables
 * fit the IVariableNode interface. It stores only the name, initial value, span and node span it
 * is given. The kind is always VarDecl, the type "mixed", the keyword "smarty", the summary empty
 * and the expected type an empty mask.
 */
namespace Renvilia.VisualStudio.Editor.Htmlx.Smarty
{
    using Renvilia.PHP.Nodes;
    using Renvilia.PHP.Nodes.TypeRef;
    using Renvilia.PHP.Text;

    internal class SmartyVariableNode : IVariableNode
    {
        private Span _span;
        private INodeSpan _nodeSpan;
        private string _name;
        private string _initial;

        /// <summary>
        /// The classifier passes an empty initial value, a span relative to the text after the left
        /// delimiter, and a null node span.
        /// </summary>
        public SmartyVariableNode(string name, string initial, Span span, INodeSpan nodeSpan)
        {
            _name = name;
            _initial = initial;
            _span = span;
            _nodeSpan = nodeSpan;
        }

        public Span Span
        {
            get
            {
                return _span;
            }
        }

        public INodeSpan NodeSpan
        {
            get
            {
                return _nodeSpan;
            }
        }

        public string InitialValue
        {
            get
            {
                return _initial;
            }
        }

        public NodeKind Kind
        {
            get
            {
                return NodeKind.VarDecl;
            }
        }

        public string KnownType
        {
            get
            {
                return "mixed";
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public string Summary
        {
            get
            {
                return string.Empty;
            }
        }

        public string VariableKeyword
        {
            get
            {
                return "smarty";
            }
        }

        public TypeRefMask GetExpectedType(ITypeRefContext ctx)
        {
            return new TypeRefMask();
        }
    }
}
