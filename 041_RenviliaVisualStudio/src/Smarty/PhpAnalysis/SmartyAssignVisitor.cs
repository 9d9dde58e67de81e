/*
 * Walks a project's PHP syntax trees and records each assign method call whose receiver's inferred
 * object type is assignable to the Smarty class. For each call whose first argument is a string
 * literal, it emits a SmartyVariableNode. While descending, stacks track the enclosing routines
 * and types, so the innermost routine's locals table supplies the type context for the receiver.
 * SetProject must run first because it builds the class graph used for the assignability test. The
 * collected nodes are exposed through Constructs.
 */
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.VisualStudio.Editor.Htmlx;
using Renvilia.VisualStudio.Smarty.Classification;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Project;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.VisualStudio.Smarty.PhpAnalysis
{
    internal class SmartyAssignVisitor : ProjectVisitor
    {
        /// <summary>
        /// Compared against the called member's name, so any member call named assign is considered
        /// here.
        /// </summary>
        private static readonly QualifiedName _assign = new QualifiedName(new Name("assign"));

        /// <summary>
        /// Receivers whose class derives from this name also match, through the class graph.
        /// </summary>
        public static readonly QualifiedName SmartyClass = new QualifiedName(new Name("Smarty"));

        /// <summary>
        /// The innermost enclosing routine is on top, and its locals give the types of call
        /// receivers.
        /// </summary>
        private readonly Stack<IRoutine> _routines = new Stack<IRoutine>();

        /// <summary>
        /// Pushed for each type declaration while its body is visited.
        /// </summary>
        private readonly Stack<TypeDecl> _types = new Stack<TypeDecl>();

        private ValueList<INode> _variables;

        private ClassRefGraph _classGraph;
        /// <summary>
        /// The most recently visited global code, used as the base for the span reference of each
        /// recorded name argument.
        /// </summary>
        private GlobalCode _globalCode;

        public override void SetProject(IProject project)
        {
            ICommonProjectContainer commonProjectContainer = project as ICommonProjectContainer;
            // Uses the container's tables when the project is a common project container, and
            // otherwise uses the project itself as the node collection.
            _classGraph = new ClassRefGraph((ITables)((commonProjectContainer != null) ? (INodesCollection)((IProject)commonProjectContainer).Tables : project));
        }

        public override IReadOnlyList<INode> Constructs
        {
            get
            {
                return _variables.AsReadOnly();
            }
        }

        public override void VisitTypeDecl(TypeDecl x)
        {
            _types.Push(x);
            base.VisitTypeDecl(x);
            _types.Pop();
        }

        public override void VisitGlobalCode(GlobalCode x)
        {
            _globalCode = x;
            // Global code acts as a routine, so assign calls at file level also get a type
            // context.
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
            // A method with no containing type gets no routine of its own, so calls inside it use
            // whichever routine is already on the stack.
            if (((LangElement)x).ContainingType != null)
            {
                _routines.Push(RoutineFactory.CreateRoutine(x));
                base.VisitMethodDecl(x);
                _routines.Pop();
            }
            else
            {
                base.VisitMethodDecl(x);
            }
        }

        public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
        {
            // A lambda's routine is created from its parent, so a lambda with no enclosing routine
            // is walked without pushing one.
            if (_routines.Count > 0)
            {
                _routines.Push(RoutineFactory.CreateRoutine(x, _routines.Peek()));
                base.VisitLambdaFunctionExpr(x);
                _routines.Pop();
            }
            else
            {
                base.VisitLambdaFunctionExpr(x);
            }
        }

        private bool IsSmartyAssignCall(DirectFcnCall x)
        {
            // Requires a member call named assign with at least one argument, inside some routine.
            // Otherwise there is no locals table to type the receiver.
            if (x != null && ((VarLikeConstructUse)x).IsMemberOf != null && (QualifiedName)x.FullName.Name == _assign && ((FunctionCall)x).CallSignature.Parameters.Length >= 1 && _routines.Count > 0)
            {
                TypeRefContext typeRefContext = RoutineHelpers.GetLocalsTable(_routines.Peek())?.TypeRefContext;
                TypeRefContext.TypeRefEnumerable typeRefEnumerable;
                if (typeRefContext != null)
                {
                    // Expands the receiver's type mask into object types. A single type assignable
                    // to Smarty is enough to count as a match.
                    typeRefEnumerable = typeRefContext.GetObjectTypes((TypeRefMask)((VarLikeConstructUse)x).IsMemberOf.TypeInfoValue);
                    return typeRefEnumerable.Any() && typeRefEnumerable.Any((ITypeRef tref) => _classGraph.IsAssignableFrom(SmartyClass, tref.QualifiedName));
                }
            }
            return false;
        }

        public override void VisitDirectFcnCall(DirectFcnCall x)
        {
            if (IsSmartyAssignCall(x))
            {
                StringLiteral nameLiteral = ((FunctionCall)x).CallSignature.Parameters[0].Expression as StringLiteral;
                // A name given as a non-literal expression cannot be resolved to a variable, so it
                // is skipped.
                if (nameLiteral != null)
                {
                    // The value text comes from the second argument, or is empty when there is
                    // only one. For example, $s->assign('title', $t) records "$title" with the
                    // text of $t.
                    string vt = ((((FunctionCall)x).CallSignature.Parameters.Length < 2) ? string.Empty : ExpressionExtension.ToString(((FunctionCall)x).CallSignature.Parameters[1].Expression));
                    _variables.Add((INode)new SmartyVariableNode("$" + nameLiteral.Value, vt, ((LangElement)x).Span, NodeSpanFactory.CreateSpanRef(_globalCode, ((FunctionCall)x).CallSignature.Parameters[0].Span)));
                }
            }
            // Always continues into the children, so assign calls nested in arguments are found
            // too.
            base.VisitDirectFcnCall(x);
        }
    }
}
