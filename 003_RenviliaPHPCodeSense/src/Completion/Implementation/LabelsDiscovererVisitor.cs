/*
 * Collects the label statements under a given syntax node by walking the tree with a visitor.
 * GetLabelsAt binds a visitor to the scope, starts the walk at that scope, and returns the list
 * that VisitLabelStmt fills. Empty overrides stop the walk from descending into several statement
 * and expression kinds. Nested functions, methods and lambdas are entered only when they are the
 * scope itself.
 */
using System.Collections.Generic;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.CodeSense.Completion.Implementation
{
    /// <summary>
    /// Gets all <see cref="LabelStmt"/>s withing given <see cref="AstNode"/>.
    /// </summary>
    internal sealed class LabelsDiscovererVisitor : TreeVisitor
    {
        private readonly System.Collections.Generic.List<LabelStmt> _labels = new System.Collections.Generic.List<LabelStmt>();

        private readonly AstNode _scope;

        public static List<LabelStmt> GetLabelsAt(AstNode scope)
        {
            var visitor = new LabelsDiscovererVisitor(scope);

            // GlobalCode is walked through VisitGlobalCode directly, and other scopes through
            // VisitMe. A scope that is not an ITreeNode is never walked, so the result is an empty
            // list.
            if (scope is GlobalCode x)
                visitor.VisitGlobalCode(x);
            else
                (scope as ITreeNode)?.VisitMe(visitor);

            return visitor._labels;
        }

        private LabelsDiscovererVisitor(AstNode scope)
        {
            _scope = scope;
        }

        #region LabelStmt

        public override void VisitLabelStmt(LabelStmt x)
        {
            _labels.Add(x);
        }

        #endregion

        #region skips

        public override void VisitExpressionStmt(ExpressionStmt x)
        {

        }

        public override void VisitTypeDecl(TypeDecl x)
        {

        }

        public override void VisitGlobalStmt(GlobalStmt x)
        {

        }

        public override void VisitJumpStmt(JumpStmt x)
        {

        }

        public override void VisitStaticStmt(StaticStmt x)
        {

        }

        public override void VisitThrowEx(ThrowEx x)
        {

        }

        #endregion

        #region skip inner methods and functions

        public override void VisitFunctionDecl(FunctionDecl x)
        {
            // The reference comparison lets the walk enter the routine that is the scope. Any
            // routine nested inside it returns here, so labels belonging to inner routines are not
            // collected.
            if (!ReferenceEquals(_scope, x))
                return;

            base.VisitFunctionDecl(x);
        }

        public override void VisitMethodDecl(MethodDecl x)
        {
            if (!ReferenceEquals(_scope, x))
                return;

            base.VisitMethodDecl(x);
        }

        public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
        {
            if (!ReferenceEquals(_scope, x))
                return;

            base.VisitLambdaFunctionExpr(x);
        }

        #endregion
    }
}
