/*
 * Collects the constants declared in a parsed PHP global code node as ConstantNode entries.
 * GetConstants runs one visitor over the top-level AST, then one for each function body and each
 * method body, all appending to one shared list. Each constant is tagged with the node whose body
 * it was found in. The declaration visits are overridden to do nothing, so the top-level pass
 * never enters bodies; bodies are reached only through VisitDeclBody. Constants come from global
 * const lists and from define calls.
 */
using PHP.VisualStudio.Language.Nodes.Ast;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System.Collections.Generic;
using StringLiteral = Renvilia.PHP.Syntax.Ast.StringLiteral;

namespace PHP.VisualStudio.Language.Nodes.Ast
{
    /// <summary>
    /// Traverses the AST and collects declared constants.
    /// </summary>
    internal sealed class ConstantNodesSelector : TreeVisitor
    {
        readonly GlobalCodeNode _node;
        /// <summary>
        /// Node attached to every collected constant as its scope: the global code node itself, or
        /// the function or method being walked.
        /// </summary>
        readonly BaseAstNode _scope;

        /// <summary>
        /// List shared by every visitor created in one GetConstants call.
        /// </summary>
        readonly List<ConstantNode> _result;

        Renvilia.PHP.Syntax.Ast.GlobalCode Ast
        {
            get { return _node.Ast; }
        }

        ConstantNodesSelector(GlobalCodeNode node, BaseAstNode scope, List<ConstantNode> result)
        {
            _node = node;
            _scope = scope;
            _result = result;
        }

        #region a little different - dont go through decls to find constants

        /// <summary>
        /// These empty overrides stop the walk at declarations, so a constant inside a body is not
        /// gathered by the top-level pass and then again by that body's own pass.
        /// </summary>
        public override void VisitTypeDecl(TypeDecl x)
        {

        }

        public override void VisitMethodDecl(MethodDecl x)
        {

        }

        public override void VisitFunctionDecl(FunctionDecl x)
        {

        }

        public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
        {

        }

        /// <summary>
        /// Calls the base visit directly to walk the body's contents, getting past the empty
        /// override above.
        /// </summary>
        void VisitDeclBody(FunctionDecl x)
        {
            base.VisitFunctionDecl(x);
        }

        void VisitDeclBody(MethodDecl x)
        {
            base.VisitMethodDecl(x);
        }

        #endregion

        #region Definitions

        /// <summary>
        /// Adds <see cref="ConstantNode"/> to the result.
        /// </summary>
        void AddNode(ConstantNode node)
        {
            _result.Add(node);
        }

        /// <summary>
        /// Adds new element to the result.
        /// </summary>
        /// <param name="element">Source element.</param>
        /// <param name="name">Constant name.</param>
        /// <param name="initializer">Constant initializer.</param>
        /// <param name="phpdoc">PHPDoc block of the original element.</param>
        void AddConstantNode(LangElement element, string name, Expression initializer, PHPDocBlock phpdoc)
        {
            // Names containing a colon are skipped, so define("A::B", 1) adds nothing.
            if (name.IndexOf(':') >= 0)
                return;

            // Builds a declaration whose spans all come from the name literal, since a define call
            // has no declaration node of its own.
            var x = new Renvilia.PHP.Syntax.Ast.GlobalConstantDecl(element.Span, true, new VariableNameRef(element.Span, name), initializer);
            AddNode(new ConstantNode(x, new QualifiedNameRef(element.Span, QualifiedName.Parse(name, true)), initializer, phpdoc, _scope));
        }

        /// <summary>
        /// Gets vector of constants declared in given element.
        /// </summary>
        public static ConstantNode[] GetConstants(GlobalCodeNode node)
        {
            List<ConstantNode> result = new List<ConstantNode>();

            node.Ast.VisitMe(new ConstantNodesSelector(node, node, result));    // DECLARED CONSTANTS
            foreach (var f in node.Functions)
                new ConstantNodesSelector(node, f, result).VisitDeclBody(f.FunctionDecl);
            foreach (var t in node.Types)
                foreach (var m in t.MethodsFromDecls)
                    new ConstantNodesSelector(node, m, result).VisitDeclBody(m.MethodDecl);

            // An empty result returns the shared empty array instead of allocating a new one.
            return (result.Count != 0) ? result.ToArray() : EmptyArray<ConstantNode>.Instance;
        }

        /// <summary>
        /// Class constant lists are ignored here.
        /// </summary>
        public override void VisitConstDeclList(ConstDeclList x)
        {
        }

        public override void VisitGlobalConstDeclList(GlobalConstDeclList x)
        {
            var consts = x.Constants;
            for (int i = 0; i < consts.Count; i++)
                AddNode(new GlobalConstantNode(x, consts[i], _scope));
        }

        public override void VisitDirectFcnCall(DirectFcnCall x)
        {
            // Base is not called, so the default traversal does not walk this call's children.
            DeclareConstantFromDefineCall(x);
        }

        bool DeclareConstantFromDefineCall(DirectFcnCall /*!*/x)
        {
            if (AstHelpers.IsDefineCall(x))
            {
                var arglist = x.CallSignature.Parameters;
                if (arglist != null && arglist.Length >= 1)
                {
                    StringLiteral name_strLit = arglist[0].Expression as StringLiteral;
                    if (name_strLit != null)
                    {
                        // With only a name argument, as in define("X"), the initializer is null.
                        Expression initializer = (arglist.Length >= 2) ? arglist[1].Expression : null;
                        PHPDocBlock phpdoc = x.GetPHPDoc() as PHPDocBlock;
                        AddConstantNode(name_strLit, name_strLit.Value, initializer, phpdoc);
                    }
                }

                // True for any define call, even when a non-literal name meant nothing was added.
                return true;
            }

            return false;
        }

        #endregion
    }


}
