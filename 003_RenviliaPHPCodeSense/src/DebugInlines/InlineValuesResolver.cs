/*
 * Walks a PHP syntax tree and reports, through the Callback event, variables, property reads and
 * literal-indexed array items whose values a debugger can show inline around a given position. The
 * caller builds a resolver with the position and a scope, typically the innermost function, method
 * or lambda found by ResolveFunctionScope, subscribes to Callback, then visits the tree.
 * VisitElement narrows the walk to that position: for the statement under it, up to five earlier
 * sibling statements are harvested first, then the statement itself. The fields _applicableSpan
 * and _isCurrentStatement carry this state into the per-node visitors, which build evaluable text
 * through the overridable GetExpression helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.CodeGenerator;
using Renvilia.PHP.Nodes;

namespace Renvilia.PHP.CodeSense.DebugInlines
{
    /// <summary>
    /// State is mutable and changes during a walk, so an instance serves one traversal at a time.
    /// </summary>
    public class InlineValuesResolver : TreeVisitor
    {
        /// <summary>
        /// Identifier is the label shown to the user and Expression is the text handed to the
        /// debugger; they differ when a subclass overrides the GetExpression helpers.
        /// </summary>
        public struct InlineValue
        {
            /// <summary>Span of expression evaluated.</summary>
            public Text.Span Span;
            /// <summary>Name of inline element.</summary>
            public string Identifier;
            /// <summary>Full expression that should be evaluated.</summary>
            public string Expression;
        }

        /// <summary>Found expression.</summary>
        public event Action<InlineValue> Callback;

        /// <summary>
        /// Statements starting after the end of this span are skipped entirely.
        /// </summary>
        readonly Text.Span _position;
        /// <summary>
        /// Function, method and lambda declarations are entered only when equal to this node.
        /// </summary>
        readonly IAstNode _scope;
        /// <summary>
        /// VisitDirectVarUse and VisitItemUse report only nodes intersecting this span;
        /// VisitElement and VisitConditionalStmt reassign it as they move between statements.
        /// </summary>
        Text.Span _applicableSpan;
        /// <summary>
        /// True only while the statement under the position is visited; it allows property reads to
        /// be reported and makes VisitAssignEx skip assignment targets.
        /// </summary>
        bool _isCurrentStatement;

        /// <summary>
        /// Dereference expression.
        /// </summary>
        protected virtual string GetExpression(VariableName variable) => $"${variable.Value}";
        /// <summary>
        /// Array deference expression.
        /// </summary>
        protected virtual string GetArrayItemExpression(string array, string arrayKey) => $"{array}[{arrayKey}]";

        /// <summary>
        /// Member expression.
        /// </summary>
        protected virtual string GetExpression(VariableName memberOf, VariableName property) => $"${memberOf.Value}->{property.Value}";
        #region Construction

        public InlineValuesResolver (Text.Span position, IAstNode scope)
        {
            _position = position;
            _scope = scope;
            _applicableSpan = Text.Span.Invalid;
            _isCurrentStatement = false;
        }

        #endregion

        void Found (Text.Span span, string expression) => Found (span, expression, expression);

        /// <summary>
        /// A null name falls back to the expression; with no subscribers nothing is reported.
        /// </summary>
        void Found (Text.Span span, string name, string expression) => Callback?.Invoke(new InlineValue() { Span = span, Identifier = name ?? expression, Expression = expression });

        /// <summary>
        /// The label stays the plain $name while the evaluated text comes from the overridable
        /// GetExpression.
        /// </summary>
        void Found (Text.Span span, VariableName variable) => Found(span, $"${variable.Value}", GetExpression(variable));

        void Found (VariableNameRef variable) => Found(variable.Span, variable.Name);

        /// <summary>
        /// Only plain variables are reported, so in foreach ($a as $k =&gt; $v) both $k and $v
        /// appear, while a property target such as $o-&gt;p is ignored; a missing key is null and
        /// skipped.
        /// </summary>
        void Found (ForeachVar variable)
        {
            if (variable != null && variable.Variable is DirectVarUse direct && direct.IsMemberOf is null)
            {
                Found(direct);
            }
        }

        /// <summary>
        /// Returns true when something was reported, telling VisitDirectVarUse not to descend.
        /// $this is never reported. For $a-&gt;b-&gt;c the owner b is itself a member, so false is
        /// returned and the walk descends, where $a-&gt;b can be reported.
        /// </summary>
        bool Found (DirectVarUse dvar)
        {
            if (dvar != null)
            {
                if (dvar.IsMemberOf == null)
                {
                    if (dvar.VarName.IsThisVariableName) { return false; }
                    Found(dvar.NameSpan, dvar.VarName);
                    return true;
                }
                else if (dvar.IsMemberOf is DirectVarUse memberOf && memberOf.IsMemberOf is null && _isCurrentStatement)
                {
                    Found(dvar.Span, GetExpression(memberOf.VarName, dvar.VarName));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Partial overlap is enough; the node need not lie inside the span.
        /// </summary>
        bool IsIn (Text.Span span) => _applicableSpan.IntersectsWith(span);

        static LambdaFunctionExpr[] GetLambdaExpressions (GlobalCode ast)
        {
            // Lambdas come from a property stored on the source unit; when none is stored, an
            // empty array is used.
            return ast.ContainingSourceUnit.GetProperty<LambdaFunctionExpr[]>() ?? EmptyArray<LambdaFunctionExpr>.Instance;
        }

        /// <summary>
        /// Finds the function declaration or code sense node that encapsulates given position.
        /// </summary>
        public static ILangElement ResolveFunctionScope (Nodes.Project.IFileInfo file, Text.Span position)
        {
            // Keeps the shortest intersecting span, so the innermost declaration wins; on equal
            // lengths the first candidate found is kept.
            ILangElement result = null;
            foreach (var method in file.Functions.Concat<IFunctionNode>(file.Types.SelectMany(t => t.Methods)))
            {
                if (method is INodeWithElement functionNode)
                {
                    if (functionNode.Element is ILangElement functionDecl)
                    {
                        if (functionDecl.Span.IntersectsWith(position))
                        {
                            // A 500-character method containing a 40-character matching lambda
                            // yields the lambda, because the later loop replaces the longer
                            // result.
                            if (result != null && result.Span.Length <= functionDecl.Span.Length)
                                continue;
                            result = functionDecl;
                        }
                    }
                }
            }
            foreach (var lambda in GetLambdaExpressions(file.Ast))
            {
                // An arrow function has no body, so its expression span is used instead.
                var span = lambda.Body?.Span ?? lambda.Expression?.Span ?? Text.Span.Invalid;
                if (span.IntersectsWith(position))
                {
                    if (result != null && result.Span.Length <= span.Length)
                        continue;
                    result = lambda;
                }
            }
            // Null when nothing intersects the position.
            return result;
        }

        public override void VisitMethodDecl(MethodDecl x)
        {
            if (x == _scope)
                base.VisitMethodDecl(x);
        }

        public override void VisitFunctionDecl(FunctionDecl x)
        {
            if (x == _scope)
                base.VisitFunctionDecl(x);
        }

        public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
        {
            if (x == _scope)
                base.VisitLambdaFunctionExpr(x);
        }

        /// <summary>
        /// Type declarations are entered only when containing the position, so their methods can
        /// reach the scope check.
        /// </summary>
        public override void VisitTypeDecl(TypeDecl x)
        {
            if (x.Span.Contains(_position))
                base.VisitTypeDecl(x);
        }

        public override void VisitElement(ILangElement element)
        {
            if (element is null) { return; }

            // Compound statements are entered only when they intersect the position, and entering
            // clears the current-statement flag.
            if (element is IBlockStatement || element is ForStmt || element is SwitchStmt || element is WhileStmt || element is ForeachStmt || element is TryStmt || element is LambdaFunctionExpr || element is IfStmt)
            {
                if (element.Span.IntersectsWith(_position)) // when in the statement, dive into
                {
                    _isCurrentStatement = false;
                }
                else return;
            }
            else if (element is IStatement stmt)
            {
                // keep only statements which start at the _position
                // note: statement can be nested in block or statement (if, switch, try), important

                if (element.Span.IntersectsWith(_position))
                {
                    // visit previous statements and apply their variable only
                    if (element.ContainingElement is IBlockStatement containingBlock)
                    {
                        // Collects earlier siblings in the same block, stopping at the current
                        // statement or past the position; only expression, echo and static
                        // statements qualify.
                        var statements = new List<IStatement>(containingBlock.Statements.Count);
                        foreach (IStatement s in containingBlock.Statements)
                        {
                            if (s == element) { break; }
                            if (s.Span.Start > _position.End) { break; }
                            if (s is IExpressionStatement || s is EchoStmt || s is StaticStmt)
                                statements.Add(s);
                        }
                        // Show only last 5 expressions from previous statements.
                        for (int i = Math.Max(0, statements.Count - 5); i < statements.Count; i++)
                        {
                            // With eight qualifying statements, indices three through seven are
                            // harvested, each limited to its own span.
                            var applicable = statements[i];
                            _applicableSpan = applicable.Span;
                            _isCurrentStatement = false;
                            // Visited as non-current, so assignment targets are reported and
                            // property reads are not.
                            base.VisitElement(applicable);
                        }
                    }

                    // visit the current statement
                    _applicableSpan = element.Span;
                    _isCurrentStatement = true;
                    // Returning afterwards keeps the base call below from visiting the statement a
                    // second time.
                    base.VisitElement(element);
                    return;
                }
                else if (element.Span.Start > _position.End)
                {
                    // Statements starting after the position are dropped together with their
                    // children.
                    return;
                }
            }

            // continue
            base.VisitElement(element);
        }

        public override void VisitFormalParam(FormalParam x)
        {
            // Parameters are reported whatever the applicable span is, since this overload skips
            // IsIn.
            Found(x.Name);
        }

        public override void VisitAssignEx(AssignEx x)
        {
            // Earlier statements report both sides of an assignment.
            if (!_isCurrentStatement) VisitElement(x.LValue); // ignore statement $a = $b => $a = 1
            VisitElement(x.RValue);
        }

        public override void VisitDirectVarUse(DirectVarUse x)
        {
            // When nothing is reported, for example for $this, the children are visited so an
            // inner owner may still be reported.
            if (IsIn(x.NameSpan) && Found(x) == false)
                base.VisitDirectVarUse(x);
        }

        public override void VisitItemUse(ItemUse x)
        {
            if (IsIn(x.Span))
            {
                if (x.IsMemberOf == null && x.Index is Literal index && x.Array is DirectVarUse array && array.IsMemberOf == null)
                {
                    var arrayIndex = index.GenerateCode(null);
                    // For $arr indexed by a literal with generated code k, the label is arr[k]
                    // without the dollar sign and the default expression is $arr[k].
                    Found(x.Span, $"{array.VarName.Value}[{arrayIndex}]", GetArrayItemExpression(GetExpression(array.VarName), arrayIndex));
                }
                else
                {
                    base.VisitItemUse(x);
                }
            }
        }

        public override void VisitForStmt(ForStmt x)
        {
            if (x.Span.IntersectsWith(_position))
            {
                // With exactly one init expression and the position in the body, the loop variable
                // is reported without an IsIn check.
                if (x.Body != null && x.Body.Span.IntersectsWith(_position) && x.InitExList != null && x.InitExList.Count == 1)
                {
                    // for ($i = 0; $i < 10; $i++) => show inline value for $i
                    if (x.InitExList[0] is AssignEx assignment && assignment.LValue is DirectVarUse assignedVar)
                    {
                        Found(assignedVar);
                    }
                }
                base.VisitForStmt(x);
            }
        }

        public override void VisitForeachStmt(ForeachStmt x)
        {
            if (x.Span.IntersectsWith(x.Span))
            {
                if (x.Body != null && x.Body.Span.IntersectsWith(_position))
                {
                    // Key and value variables are reported only when the position lies in the loop
                    // body.
                    Found(x.KeyVariable);
                    Found(x.ValueVariable);
                }
                base.VisitForeachStmt(x);
            }
        }

        public override void VisitSwitchStmt(SwitchStmt x)
        {
            if (x.Span.IntersectsWith(_position))
            {
                if (x.SwitchValue is DirectVarUse switchEx)
                {
                    // A plain variable used as the switch subject is reported whenever the
                    // position is inside the switch.
                    Found(switchEx);
                }
                base.VisitSwitchStmt(x);
            }
        }

        public override void VisitConditionalStmt(ConditionalStmt x)
        {
            var span = x.Span;
            if (span.IntersectsWith(_position))
            {
                if (x.Condition != null && x.Condition.Span.IntersectsWith(_position))
                {
                    // The condition becomes the applicable span only when the position is inside
                    // it; the controlled statement is visited either way.
                    _applicableSpan = x.Condition.Span;
                    VisitElement(x.Condition);
                }

                VisitElement(x.Statement);
            }
        }

        public override void VisitCatchItem(CatchItem x)
        {
            // The catch variable is visited only when TargetType is null; the body is always
            // visited.
            if (x.TargetType == null)
            {
                VisitElement(x.Variable);
            }
            VisitElement(x.Body);
        }

        public override void VisitDirectFcnCall(DirectFcnCall x)
        {
            // Only the call arguments are visited, not the called name; a null parameter list ends
            // the visit.
            var parameters = x.CallSignature.Parameters;
            if (parameters is null) { return; }
            for (var i = 0; i < parameters.Length; ++i)
            {
                VisitElement(parameters[i]);
            }
        }
    }
}
