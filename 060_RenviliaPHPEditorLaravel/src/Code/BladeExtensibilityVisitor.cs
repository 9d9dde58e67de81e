/*
 * Walks a project's PHP syntax trees and records custom Blade directives registered through static
 * calls on the Illuminate\Support\Facades\Blade facade. SetProject supplies the project used to
 * resolve handler callables. VisitGlobalCode must run before any directive is added, so
 * AddDirective can build span references against that global code. Global code, functions, methods
 * and lambdas push a routine while their bodies are visited and pop it afterwards, keeping a
 * nesting stack. Each matched call adds a BladeKeywordNode, exposed through Constructs.
 */
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Navigation;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Helpers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Blade.Keywords;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.VisualStudio.Editor.Htmlx;

namespace Renvilia.PHP.Editor.Laravel.Code
{
    class BladeExtensibilityVisitor : ProjectVisitor
    {
        static readonly Name _component = new Name("component");
        static readonly Name _directive = new Name("directive");
        static readonly Name _if = new Name("if");
        public static readonly QualifiedName BladeClass = new QualifiedName(
                new Name("Blade"),
                new[] { new Name("Illuminate"), new Name("Support"), new Name("Facades") });

        /// <summary>
        /// The innermost routine is on top; a lambda takes the current top as its parent routine.
        /// </summary>
        readonly Stack<IRoutine> _routines = new Stack<IRoutine>();
        readonly Stack<TypeDecl> _types = new Stack<TypeDecl>();
        public override IReadOnlyList<INode> Constructs => _constructs.AsReadOnly();
        /// <summary>
        /// Nodes added by AddDirective, in visiting order.
        /// </summary>
        ValueList<INode> _constructs;
        IProject _project;
        GlobalCode _globalCode;

        public override void SetProject(IProject project)
        {
            this._project = project;
        }

        public override void VisitGlobalCode(GlobalCode x)
        {
            // Stored for AddDirective, which ties each directive span to this code unit.
            _globalCode = x;
            _routines.Push(RoutineFactory.CreateRoutine(x));
            base.VisitGlobalCode(x);
            _routines.Pop();
        }

        public override void VisitTypeDecl(TypeDecl x)
        {
            _types.Push(x);
            base.VisitTypeDecl(x);
            _types.Pop();
        }

        public override void VisitFunctionDecl(FunctionDecl x)
        {
            _routines.Push(RoutineFactory.CreateRoutine(x));
            base.VisitFunctionDecl(x);
            _routines.Pop();
        }

        public override void VisitMethodDecl(MethodDecl x)
        {
            // A method with no containing type is still visited, but no routine is pushed for it.
            if (x.ContainingType == null)
            {
                base.VisitMethodDecl(x);
                return;
            }

            _routines.Push(RoutineFactory.CreateRoutine(x));
            base.VisitMethodDecl(x);
            _routines.Pop();
        }

        public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
        {
            // A lambda needs an enclosing routine as its parent. With an empty stack its body is
            // still visited, but no routine is pushed.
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

        public override void VisitDirectStMtdCall(DirectStMtdCall x)
        {
            // Calls without an argument list are not matched here, but their children are still
            // visited below.
            if (x.CallSignature.Parameters != null)
            {
                if (IsComponentCall(x))
                {
                    // For Blade::component the alias is the second argument, and IsComponentCall
                    // has ensured there are at least two. Only a string literal is recorded, and
                    // it gets no summary.
                    if (x.CallSignature.Parameters[1].Expression is StringLiteral name)
                    {
                        AddDirective(x.CallSignature.Parameters[1].Span , name.Value, null);
                    }
                }else if (IsDirectiveCall(x))
                {
                    // Blade::directive and Blade::if take the name first. For example,
                    // Blade::directive('money', $handler) records "money" at the span of the first
                    // argument.
                    if (x.CallSignature.Parameters[0].Expression is StringLiteral name)
                    {
                        string summary = null;
                        // A summary is taken from the handler only when it resolves to exactly one
                        // function node. No resolution, or several matches, leaves it null.
                        if (x.CallSignature.Parameters.Length >= 2)
                        {
                            if (_project.TryResolveCallable(x.CallSignature.Parameters[1].Expression, out var callable))
                            {
                                var nodes = MergedTableNode<MergedFunction, ITableFunction>.Split(callable);
                                if (nodes.Count == 1)
                                {
                                    var node = nodes.Single() as INode;
                                    if (node != null)
                                    {
                                        summary = node.Summary;
                                    }
                                }
                            }
                        }
                        AddDirective(x.CallSignature.Parameters[0].Span, name.Value, summary);
                    }
                }
            }
            // Visiting the children afterwards also catches registrations nested inside this
            // call's arguments.
            base.VisitDirectStMtdCall(x);
        }

        /// <summary>
        /// The description is the summary (empty when null) followed by the BladeKeywords.custom
        /// label in parentheses. The help URL is always empty.
        /// </summary>
        void AddDirective(Span position, string name, string summary)
        {
            _constructs.Add(new BladeKeywordNode(
                name: name,
                helpUrl:string.Empty,
                description:$"{summary??string.Empty} ({BladeKeywords.custom})",
                span:NodeSpanFactory.CreateSpanRef(_globalCode, position)));

        }

        /// <summary>
        /// Both checks compare the method name against the cached Name values and require the
        /// target type's qualified name to equal BladeClass. The argument-count checks here make
        /// the indexed parameter reads in VisitDirectStMtdCall stay in range.
        /// </summary>
        bool IsComponentCall(DirectStMtdCall x) => x is { } && x.TargetType is { } && x.MethodName.Name == _component && x.CallSignature.Parameters is { } && x.CallSignature.Parameters.Length >= 2
            && x.TargetType.QualifiedName == BladeClass;

        bool IsDirectiveCall(DirectStMtdCall x) => x is { } && x.TargetType is { } && (x.MethodName.Name == _directive || x.MethodName.Name == _if) && x.CallSignature.Parameters is { } && x.CallSignature.Parameters.Length >= 1
            && x.TargetType.QualifiedName == BladeClass;
    }
}
