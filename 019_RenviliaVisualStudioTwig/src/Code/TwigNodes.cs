/*
 * Adapts Twig template elements to the PHP node interfaces used by navigation, help and
 * completion: a keyword carrying a help URL, a variable at a position in parsed code, and a macro
 * backed by a method declaration. The variable and macro nodes keep the GlobalCode they came from,
 * so a span reference into it can be built whenever one is requested. The macro node reads its
 * name, parameters and return type from the declaration on every access. The type-inference
 * members throw NotSupportedException, so callers must not ask these nodes for expected or return
 * type masks.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes;
using System;
using System.Linq;

namespace Renvilia.VisualStudio.Twig.Code
{
    /// <summary>
    /// A keyword node whose summary is simply its name; F1Help reaches its URL through
    /// INodeWithHelp.
    /// </summary>
    internal sealed class TwigKeywordNode : IKeywordNode, INode, INodeWithHelp
    {
        private string _name;
        private string _helpUrl;

        public TwigKeywordNode(string name, string helpUrl)
        {
            this._name = name;
            this._helpUrl = helpUrl;
        }

        #region INode Members

        public string Name { get { return this._name; } }

        public string Summary { get { return this._name; } }

        public NodeKind Kind { get { return NodeKind.Keyword; } }

        public string F1HelpUrl { get { return this._helpUrl; } }

        #endregion
    }

    /// <summary>
    /// A variable known only by its name and position: it reports no declaring keyword, known type
    /// or initial value.
    /// </summary>
    internal sealed class TwigVariableNode : IVariableNode, INode, ITableVar, INodeWithSpan
    {
        private string _name;
        private Span _position;

        private GlobalCode _code;

        public TwigVariableNode(string name, Span position, GlobalCode code)
        {
            this._name = name;
            this._position = position;

            this._code = code;
        }
        #region IVariableNode Members

        public string VariableKeyword { get { return null; } }

        #endregion

        #region ITableVar Members

        public string KnownType { get { return null; } }

        public string InitialValue { get { return null; } }

        #endregion

        #region INode Members

        public string Name { get { return this._name; } }

        public string Summary { get { return string.Empty; } }

        public NodeKind Kind { get { return NodeKind.Variable; } }

        #endregion

        #region INodeWithSpan Members

        /// <summary>
        /// A new span reference is built on each read from the stored code and position.
        /// </summary>
        public INodeSpan NodeSpan { get { return NodeSpanFactory.CreateSpanRef(this._code, this._position); } }

        #endregion

        #region ITableVar Members

        /// <summary>
        /// No type information is available for template variables, so any request throws.
        /// </summary>
        public TypeRefMask GetExpectedType(ITypeRefContext ctx)
        {
            throw new NotSupportedException();
        }

        #endregion
    }

    internal sealed class TwigMacroNode : IFunctionNode, INode, ITableFunction, INodeWithQualifiedName, INodeWithSpan
    {
        private MethodDecl _macro;

        private GlobalCode _code;

        public TwigMacroNode(MethodDecl macro, GlobalCode code)
        {
            this._macro = macro;
            this._code = code;
        }

        #region IFunctionNode Members

        /// <summary>
        /// Returns null if the macro has no return type.
        /// </summary>
        public string ReturnType { get { var returnType = this._macro.ReturnType; return returnType == null ? null : returnType.QualifiedName.Value.Name.Value; } }

        public string ReturnSummary { get { return string.Empty; } }

        public int ParametersCount { get { return this._macro.Signature.FormalParams.Length; } }

        /// <summary>
        /// Parameters without a default value count as mandatory; for a macro with parameters a, b
        /// = 1 and c, ParametersCount is 3 and this returns 2.
        /// </summary>
        public int MandatoryParamsCount { get { return this._macro.Signature.FormalParams.Count(p => p.InitValue == null); } }

        /// <summary>
        /// Combines the macro's name with the namespaces of its containing namespace, or with none
        /// when the declaration has no containing namespace.
        /// </summary>
        public QualifiedName QualifiedName { get { return new QualifiedName(this._macro.Name, this._macro.ContainingNamespace != null ? this._macro.ContainingNamespace.QualifiedName.QualifiedName.Namespaces : null); } }

        #endregion

        #region INode Members

        public string Name { get { return this._macro.Name.Name.Value; } }

        public string Summary { get { return string.Empty; } }

        public NodeKind Kind { get { return NodeKind.FunctionNode; } }

        #endregion

        #region INodeWithSpan Members

        public INodeSpan NodeSpan { get { return NodeSpanFactory.CreateSpanRef(this._code, this._macro.Span); } }

        #endregion

        #region IFunctionNode Members

        public TypeRefMask GetExpectedParamType(ITypeRefContext ctx, int index)
        {
            throw new NotSupportedException();
        }

        public string GetParameterInitValue(int index)
        {
            // Renders the default value through the expression's ToString, or returns null when
            // the parameter has none; the index must lie within the parameter list.
            return this._macro.Signature.FormalParams[index].InitValue == null ? null : this._macro.Signature.FormalParams[index].InitValue.ToString();
        }

        public string GetParameterName(int index)
        {
            return this._macro.Signature.FormalParams[index].Name.Name.Value;
        }

        public string GetParameterSummary(int index)
        {
            return string.Empty;
        }

        public string GetParameterType(int index)
        {
            var typeHint = this._macro.Signature.FormalParams[index].TypeHint;
            // Returns null when there is no type hint; otherwise only the simple name part of the
            // hint.
            return typeHint == null ? null : typeHint.QualifiedName.Value.Name.Value;
        }

        public TypeRefMask GetReturnType(ITypeRefContext ctx)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Macro parameters are reported as passed by value and, below, as never variadic, whatever
        /// the index.
        /// </summary>
        public bool IsParamByRef(int index)
        {
            return false;
        }

        public bool IsParamVariadic(int index)
        {
            return false;
        }

        #endregion
    }
}
