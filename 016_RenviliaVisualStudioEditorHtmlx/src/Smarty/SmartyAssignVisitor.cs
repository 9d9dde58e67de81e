/*
 * Walks a PHP syntax tree and records every `assign` member call whose receiver's inferred type is
 * `Smarty` or a class assignable to it. Each such call with a string-literal first argument
 * becomes a variable node named "$" plus that literal, carrying the second argument's source text
 * as its expression. The Visit overrides push the enclosing type or routine before visiting
 * children and pop it afterwards. As a result, `IsSmartyAssignCall` always resolves the receiver's
 * type against the innermost routine's locals. Results accumulate in `Variables` in visit order.
 */
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Project;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.VisualStudio.Editor.Htmlx.Smarty
{
    /// <summary>
    /// Collects declaration statements for Smarty script views.
    /// </summary>
    class SmartyAssignVisitor : TreeVisitor
    {
        /// <summary>
        /// Standard name of assign cal.
        /// </summary>
        static readonly QualifiedName _assign = new QualifiedName(new Name("assign"));

        /// <summary>
        /// Smarty fully qualified class name.
        /// </summary>
        static readonly QualifiedName _smarty = new QualifiedName(new Name("Smarty"));


        /// <summary>
        /// Class Type helper.
        /// </summary>
        readonly ClassRefGraph _classGraph;

        /// <summary>
        /// Currently executing global code.
        /// </summary>
        GlobalCode _globalCode;
        /// <summary>
        /// The list of variables that have yielded
        /// / expressions  in the file at any given time.
        /// </summary>
        readonly List<IVariableNode> _variables = new List<IVariableNode>();

        /// <summary>
        /// Currently executing <see cref="IRoutine"/> stack.
        /// </summary>
        readonly Stack<IRoutine> _routines = new Stack<IRoutine>();
        /// <summary>
        /// Currently executing <see cref="TypeDecl"/> stack.
        /// </summary>
        readonly Stack<TypeDecl> _types = new Stack<TypeDecl>();
        /// <summary>
        /// Initialize a new instance of the <see cref="SmartyAssignVisitor"/> class.
        /// </summary>
        public SmartyAssignVisitor(IProject project)
        {
            // Type lookups go to the project's analysis tables when the project exposes them;
            // otherwise the project itself is cast and used as the tables source.
            var prjAnalysis = project as ICommonProjectAnalysis;
            _classGraph = new ClassRefGraph((ITables)(prjAnalysis != null ?
                prjAnalysis.Tables : (INodesCollection)project));
        }

        /// <summary>
        /// Gets the variables
        /// </summary>
        public List<IVariableNode> Variables
        {
            // Returns the live list rather than a copy, so anything visited later keeps adding to
            // the same instance.
            get { return _variables; }
        }

        #region TreeVisitor

        public override void VisitTypeDecl(TypeDecl x)
        {
            // `VisitMethodDecl` peeks this stack to bind each method to its declaring type, so the
            // push must come before visiting the body.
            this._types.Push(x);
            base.VisitTypeDecl(x);
            this._types.Pop();
        }

        public override void VisitGlobalCode(GlobalCode x)
        {
            // Remembered so that `VisitDirectFcnCall` can anchor each recorded name span to this
            // global code.
            _globalCode = x;
            // Top-level code is itself treated as a routine, which keeps the routine stack
            // non-empty for calls and lambdas found outside any function.
            _routines.Push(RoutineFactory.CreateRoutine(x));
            base.VisitGlobalCode(x);
            _routines.Pop();
        }

        public override void VisitFunctionDecl(FunctionDecl x)
        {
            _routines.Push(RoutineFactory.CreateRoutine(x));
            base.VisitFunctionDecl(x);
            _routines.Pop();
        }

        public override void VisitMethodDecl(MethodDecl x)
        {
            _routines.Push(RoutineFactory.CreateRoutine(x, this._types.Peek()));
            base.VisitMethodDecl(x);
            _routines.Pop();
        }

        public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
        {
            // A lambda is built from its enclosing routine, so it nests inside whatever function
            // or global code is currently on top.
            _routines.Push(RoutineFactory.CreateRoutine(x, _routines.Peek()));
            base.VisitLambdaFunctionExpr(x);
            _routines.Pop();
        }

        #endregion

        /// <summary>
        /// Checks if given call is an assign method call
        /// </summary>
        bool IsSmartyAssignCall(DirectFcnCall x)
        {
            // Only calls with a receiver (`IsMemberOf`), the name `assign` and at least one
            // argument can qualify; a plain function call named `assign` is rejected here.
            if (x != null && x.IsMemberOf != null && x.FullName.Name == _assign &&
                x.CallSignature.Parameters.Length >= 1)
            {
                // The receiver's type info is resolved through the current routine's type context,
                // and the call counts if any resolved class is `Smarty` or derives from it.
                var results = (_routines.Peek().GetLocalsTable()?.TypeRefContext).GetObjectTypes(
                    x.IsMemberOf.TypeInfoValue);
                return results.Count != 0 && results.Any(
                    tref => _classGraph.IsAssignableFrom(_smarty,
                        tref.QualifiedName));
            }
            return false;
        }

        #region expression visitor ...

        public override void VisitDirectFcnCall(DirectFcnCall x)
        {
            if (IsSmartyAssignCall(x))
            {
                // Only literal names are recorded. For example, `$smarty->assign('title', $t)`
                // yields "$title", while `$smarty->assign($name, $t)` is skipped.
                StringLiteral literal = x.CallSignature.Parameters[0].Expression as StringLiteral;
                if (literal != null)
                {
                    string value = literal.Value;
                    // With a single argument, the recorded expression is an empty string.
                    string expr = x.CallSignature.Parameters.Length >= 2 ?
                        ExpressionExtension.ToString(x.CallSignature.Parameters[1].Expression) : string.Empty;
                    // The first span covers the whole call; the `NodeSpan` points at just the name
                    // argument within the global code.
                    _variables.Add(new SmartyVariableNode("$" + value, expr,
                        x.Span, new NodeSpan(_globalCode,
                            x.CallSignature.Parameters[0].Span)));
                }
            }
            // The base visit still descends into the arguments, so `assign` calls nested inside
            // them are found as well.
            base.VisitDirectFcnCall(x);
        }

        #endregion
    }
}
