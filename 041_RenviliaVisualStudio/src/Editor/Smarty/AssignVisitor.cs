/*
 * Walks a PHP syntax tree and collects template variables from calls named assign whose receiver
 * may hold an instance of the Smarty class. Two stacks track the enclosing type declarations and
 * routines, so the innermost routine's locals table can supply the object types of each call's
 * receiver. For each match whose first argument is a string literal, a SmartyVariableNode is added
 * to Variables, named by that literal with a leading "$". The second argument, rendered as text,
 * becomes the node's initial value.
 */
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.VisualStudio.Editor.Smarty
{
    class SmartyAssignVisitor : TreeVisitor
    {
        /// <summary>
        /// Built from the project's tables; IsSmartyAssignCall uses it to test whether a receiver
        /// type is assignable to SmartyClass.
        /// </summary>
        readonly ClassRefGraph _classGraph;
        /// <summary>
        /// Set by VisitGlobalCode and used to anchor each variable's node span, so a visit must
        /// start at global code for spans to resolve.
        /// </summary>
        GlobalCode _globalCode;
        readonly List<IVariableNode> _variables = new List<IVariableNode>();

        #region local variables tracking

        /// <summary>
        /// The innermost routine is on top; every push is paired with a pop after the base visit,
        /// so the stack mirrors the current nesting.
        /// </summary>
        readonly Stack<IRoutine> _routines = new Stack<IRoutine>();

        /// <summary>
        /// Only needed so that methods can be turned into routines together with their declaring
        /// type.
        /// </summary>
        readonly Stack<TypeDecl> _types = new Stack<TypeDecl>();

        #endregion

        public SmartyAssignVisitor(IProject project)
        {
            var container = project as ICommonProjectContainer;
            // A project container supplies its Tables, otherwise the project itself is used;
            // either way the result is cast to ITables, which throws if that interface is missing.
            _classGraph = new ClassRefGraph((ITables)(container != null ? (INodesCollection)container.Tables : project));
        }

        /// <summary>
        /// Returns the live list, which keeps growing across visits and is never cleared here.
        /// </summary>
        public List<IVariableNode> Variables { get { return _variables; } }

        public override void VisitTypeDecl(TypeDecl x)
        {
            _types.Push(x);
            base.VisitTypeDecl(x);
            _types.Pop();
        }

        public override void VisitGlobalCode(GlobalCode x)
        {
            _globalCode = x;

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
            // A method seen outside any TypeDecl gets no routine of its own, so calls inside it
            // are checked against whatever routine is already on top.
            if (_types.Count > 0)
            {
                _routines.Push(RoutineFactory.CreateRoutine(x, _types.Peek()));
                base.VisitMethodDecl(x);
                _routines.Pop();
            }
            else
                base.VisitMethodDecl(x);
        }

        public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
        {
            // The lambda's routine is created with the enclosing routine; with no enclosing
            // routine none is pushed, and assign calls inside are then never matched.
            if (_routines.Count > 0)
            {
                _routines.Push(RoutineFactory.CreateRoutine(x, _routines.Peek()));
                base.VisitLambdaFunctionExpr(x);
                _routines.Pop();
            }
            else
                base.VisitLambdaFunctionExpr(x);
        }

        bool IsSmartyAssignCall(DirectFcnCall x)
        {
            // A call matches only with a receiver, the name assign, at least one argument and an
            // enclosing routine; then any receiver object type assignable to Smarty suffices, e.g.
            // $s = new Smarty; $s->assign('a', 1) yields true.
            if (x != null && x.IsMemberOf != null)
            {
                if (x.FullName.Name == _assign)
                {
                    if (x.CallSignature.Parameters.Length >= 1
                        && _routines.Count > 0)
                    {
                        // A missing locals table or type context makes objects null, which returns
                        // false.
                        var objects = _routines.Peek().GetLocalsTable()?.TypeRefContext?.GetObjectTypes(x.IsMemberOf.TypeInfoValue);
                        return objects != null && objects.Count > 0 && objects.Any(tref => _classGraph.IsAssignableFrom(SmartyClass, tref.QualifiedName));
                    }
                }
            }

            return false;
        }
        public override void VisitDirectFcnCall(DirectFcnCall x)
        {
            if (IsSmartyAssignCall(x))
            {
                // assign (s4, 'Smarty declared 4');
                // tpl: {$s4}
                if (x.CallSignature.Parameters[0].Expression is StringLiteral)
                {
                    // Only a literal key is recorded; assign($key, ...) with a variable key adds
                    // nothing.
                    var varName = ((StringLiteral)x.CallSignature.Parameters[0].Expression).Value;
                    // A call with just the key gets an empty initial value.
                    var value = x.CallSignature.Parameters.Length >= 2 ? ExpressionExtension.ToString(x.CallSignature.Parameters[1].Expression) : string.Empty;
                    // Example: $s->assign('title', $t) adds "$title"; Span covers the whole call
                    // while NodeSpan points at the 'title' argument inside _globalCode.
                    _variables.Add(new SmartyVariableNode("$" + varName, value, x.Span, NodeSpanFactory.CreateSpanRef(_globalCode, x.CallSignature.Parameters[0].Span)));
                }

                // something->assign(...)
                // it must contain at least key
            }

            // Runs after the check so calls nested in the arguments are visited as well.
            base.VisitDirectFcnCall(x);
        }

        static readonly QualifiedName _assign = new QualifiedName(new Name("assign"));
        /// <summary>
        /// Also used by SmartyFrameworks to detect whether a project declares Smarty.
        /// </summary>
        public static readonly QualifiedName SmartyClass = new QualifiedName(new Name("Smarty"));
    }


    /// <summary>
    /// One assigned template variable, fixed at construction; it reports kind SuperGlobalVarAccess,
    /// type "mixed" and keyword "smarty" whatever the assigned value was.
    /// </summary>
    public class SmartyVariableNode : IVariableNode
    {
        #region IVariableProvider Members

        Span _span;
        INodeSpan _nodeSpan;
        string _name;
        string _initial;

        public SmartyVariableNode(string name, string initial, Span span, INodeSpan nodeSpan)
        {
            _name = name;
            _initial = initial;
            _span = span;
            _nodeSpan = nodeSpan;
        }

        public Span Span { get { return _span; } }

        public INodeSpan NodeSpan { get { return _nodeSpan; } }

        public string InitialValue { get { return _initial; } }

        #endregion

        #region INamedNode Members

        public NodeKind Kind { get { return NodeKind.SuperGlobalVarAccess; } }

        public string KnownType { get { return "mixed"; } }

        public string Name { get { return _name; } }

        public string Summary { get { return string.Empty; } }

        #endregion

        #region IFunctionParameterInfo Members

        public string VariableKeyword { get { return "smarty"; } }

        #endregion

        #region IExpectedTypedRef Members

        public TypeRefMask GetExpectedType(ITypeRefContext ctx)
        {
            // An empty mask, so no expected type is offered for these variables.
            return new TypeRefMask();
        }

        #endregion
    }
}
