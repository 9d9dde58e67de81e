/*
 * Represents a custom Twig filter as a function node, built from a name reference and the code it
 * was declared in. It reports no parameters, no return type and empty summaries. Its useful parts
 * are the name, the Function kind (which makes a completion use the short filter name) and a span
 * pointing at the declaration.
 */
using Renvilia.PHP.Nodes;
using PHP.VisualStudio.Language.IntelliSense;
using Renvilia.PHP.Nodes.Project;
using System.Windows;
using PHP.VisualStudio.Language.Nodes;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System;

namespace Renvilia.VisualStudio.Twig.Code
{
    internal sealed class TwigCustomFilterNode : IFunctionNode
    {
        private NameRef _name;
        private GlobalCode _code;
        public TwigCustomFilterNode(NameRef name, GlobalCode code)
        {
            _name = name;
            _code = code;
        }

        #region IFunctionNode
        public string ReturnType { get { return null; } }
        public string ReturnSummary { get { return string.Empty; } }
        public int ParametersCount { get { return 0;} }
        public int MandatoryParamsCount { get { return 0; } }
        #endregion

        #region INodeWithQualifiedName
        public QualifiedName QualifiedName { get { return new QualifiedName(_name); } }
        #endregion

        #region INode
        /// <summary>
        /// The plain name value; QualifiedName above wraps the whole name reference instead.
        /// </summary>
        public string Name { get { return _name.Name.Value; } }        
        public string Summary { get { return string.Empty; } }
        public NodeKind Kind { get { return NodeKind.Function; } }        
        #endregion

        #region INodeWithSpan
        /// <summary>
        /// Built fresh on each read from the declaring code and the name's span.
        /// </summary>
        public INodeSpan NodeSpan { get { return NodeSpanFactory.CreateSpanRef(_code, _name.Span); } }
        #endregion

        #region ITableFunction
        /// <summary>
        /// Every index gives a default or empty answer, in line with ParametersCount being 0.
        /// </summary>
        public TypeRefMask GetExpectedParamType(ITypeRefContext ctx, int index) { return default(TypeRefMask); }
        public string GetParameterInitValue(int index) { return string.Empty; }
        public string GetParameterName(int index) { return string.Empty; }
        public string GetParameterSummary(int index) { return string.Empty; }
        public string GetParameterType(int index) { return string.Empty; }
        public TypeRefMask GetReturnType(ITypeRefContext ctx) { return default(TypeRefMask); }
        public bool IsParamByRef(int index) { return false; }
        public bool IsParamVariadic(int index) { return false; }
        #endregion
    }
}
