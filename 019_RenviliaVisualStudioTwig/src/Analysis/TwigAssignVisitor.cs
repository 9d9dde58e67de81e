/*
 * Walks a PHP project's syntax tree to find where Twig template variables and custom filters are
 * declared, and collects them as nodes exposed through Constructs. Visits of global code,
 * functions, methods and lambdas push a routine on a stack. Each call or new-expression can then
 * ask the innermost routine's local type table for the receiver's inferred class. Calls on a
 * receiver assignable to the Twig Environment class yield variables from addGlobal names or render
 * array keys. Constructing a filter or function class yields a filter node. SetProject must run
 * before visiting, because every type check reads the class graph it builds.
 */
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.Twig.Parser;
using Renvilia.VisualStudio.Editor.Htmlx;
using Renvilia.VisualStudio.Twig.Completion;
using Renvilia.VisualStudio.Twig.Common;
using Microsoft.VisualStudio.Text;

namespace Renvilia.VisualStudio.Twig.Analysis
{
    class TwigAssignVisitor : ProjectVisitor
    {
        /// <summary>
        /// The innermost routine is on top, and its locals table supplies the inferred types for
        /// the Is...Call checks. Those checks return false when the stack is empty.
        /// </summary>
        readonly Stack<IRoutine> _routines = new Stack<IRoutine>();
        readonly Stack<TypeDecl> _types = new Stack<TypeDecl>();

        private ValueList<INode> _variables;
        private ICommonProjectContainer _project;
        private ClassRefGraph _classGraph;
        /// <summary>
        /// The last global code visited. Every node created here is attached to it, even one found
        /// inside a function or method.
        /// </summary>
        private GlobalCode _globalCode;

        private static readonly QualifiedName _render = new QualifiedName(new Name("render"));
        private static readonly QualifiedName _addGlobal = new QualifiedName(new Name("addGlobal"));

        public static readonly QualifiedName TwigClass = new QualifiedName(new Name("Environment"), TwigParser.Twig_Namespace);
        public static readonly QualifiedName TwigFilter = new QualifiedName(new Name("TwigFilter"), TwigParser.Twig_Namespace);
        /// <summary>
        /// Unlike the namespaced names above, the simple filter and function names carry no
        /// namespace.
        /// </summary>
        public static readonly QualifiedName TwigSimpleFilter = new QualifiedName(new Name("SimpleFilter"));
        public static readonly QualifiedName TwigFunction = new QualifiedName(new Name("TwigFunction"), TwigParser.Twig_Namespace);
        public static readonly QualifiedName TwigSimpleFunction = new QualifiedName(new Name("SimpleFunction"));

        public override void SetProject(IProject project)
        {
            _project = project as ICommonProjectContainer;
            // The graph built from the project's tables answers every assignability test in the
            // checks below.
            _classGraph = new ClassRefGraph(_project.Tables);
        }

        public override IReadOnlyList<INode> Constructs => _variables.AsReadOnly();

        public override void VisitTypeDecl(TypeDecl x)
        {
            _types.Push(x);
            base.VisitTypeDecl(x);
            _types.Pop();
        }

        public override void VisitGlobalCode(GlobalCode x)
        {
            _globalCode = x;
            // Global code counts as a routine, so calls at file top level still have a locals
            // table to read types from.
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
            // A method without a containing type gets no routine of its own, so calls in it are
            // typed against the enclosing routine, if any.
            if (x.ContainingType != null)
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
            // A lambda's routine is created with its enclosing routine as parent. A lambda outside
            // any routine is visited without one, so its calls fail the Twig checks.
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

        /// <summary>
        /// True for a member call named addGlobal with at least one argument whose receiver's
        /// inferred types include a class assignable to Environment. For example,
        /// $twig-&gt;addGlobal('user', $u) counts when $twig is typed as Environment.
        /// </summary>
        private bool IsTwigAddGlobalCall(DirectFcnCall x)
        {
            if (x != null)
            {
                if (x.IsMemberOf != null)
                {
                    if (x.FullName.Name == _addGlobal)
                    {
                        if (x.CallSignature.Parameters.Length != 0)
                        {
                            if (_routines.Count > 0)
                            {
                                var localTypes = RoutineHelpers.GetLocalsTable(_routines.Peek())?.TypeRefContext;
                                if (localTypes != null)
                                {
                                    var objectTypes = localTypes.GetObjectTypes(x.IsMemberOf.TypeInfoValue);
                                    if (!objectTypes.IsEmpty)
                                    {
                                        return objectTypes.Any() && objectTypes.Any(tref => _classGraph.IsAssignableFrom(TwigClass, tref.QualifiedName));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True for a new-expression with at least one argument whose class is assignable to any of
        /// the four filter or function classes.
        /// </summary>
        private bool IsNewTwigFilterCall(NewEx x)
        {
            if (x != null)
            {
                if (_routines.Count > 0)
                {
                    if (x.CallSignature.Parameters.Length != 0)
                    {
                        var localTypes = RoutineHelpers.GetLocalsTable(_routines.Peek())?.TypeRefContext;
                        if (localTypes != null)
                        {
                            var objectTypes = localTypes.GetObjectTypes(x.TypeInfoValue);
                            return objectTypes.Any(tref =>
                                _classGraph.IsAssignableFrom(TwigFilter, tref.QualifiedName) ||
                                _classGraph.IsAssignableFrom(TwigSimpleFilter, tref.QualifiedName) ||
                                _classGraph.IsAssignableFrom(TwigFunction, tref.QualifiedName) ||
                                _classGraph.IsAssignableFrom(TwigSimpleFunction, tref.QualifiedName));
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same test as IsTwigAddGlobalCall, but for render, and it needs at least two arguments
        /// because the variables come from the second.
        /// </summary>
        private bool IsTwigRenderCall(DirectFcnCall x)
        {
            if (x != null)
            {
                if (x.IsMemberOf != null)
                {
                    if (x.FullName.Name == _render)
                    {
                        if (x.CallSignature.Parameters.Length > 1)
                        {
                            if (_routines.Count > 0)
                            {
                                var localTypes = RoutineHelpers.GetLocalsTable(_routines.Peek())?.TypeRefContext;
                                if (localTypes != null)
                                {
                                    var objectTypes = localTypes.GetObjectTypes(x.IsMemberOf.TypeInfoValue);
                                    return objectTypes.Any() && objectTypes.Any(tref => _classGraph.IsAssignableFrom(TwigClass, tref.QualifiedName));
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Walks a chain such as $a-&gt;b()-&gt;c() from the outermost call inward through
        /// IsMemberOf. It checks and visits each call's arguments in a loop instead of calling the
        /// base visitor, then visits the innermost receiver that is not a direct call.
        /// </summary>
        public override void VisitDirectFcnCall(DirectFcnCall x)
        {
            Expression memberOf;

            do
            {
                var args = x.CallSignature.Parameters;
                if (args.Length != 0)
                {
                    // Both Twig calls take a string literal first: the global's name for
                    // addGlobal, the template name for render. Calls whose first argument is
                    // computed are skipped.
                    if (args[0].Expression is StringLiteral name)
                    {
                        if (IsTwigAddGlobalCall(x) && (name != null))
                        {
                            string varName = name.Value;

                            _variables.Add(new TwigVariableNode(varName, name.Span, this._globalCode));
                        }
                        else if (IsTwigRenderCall(x) && (name != null))
                        {
                            // Only an array literal second argument is read. For
                            // $twig->render('page.twig', ['title' => $t, 'items' => $i]) this adds
                            // the variables title and items. By-reference items and non-literal
                            // keys are skipped.
                            if (args[1].Expression is ArrayEx ary)
                            {
                                foreach (var p in ary.Items)
                                {
                                    if (!p.IsByRef && p.Index is StringLiteral nm)
                                    {
                                        _variables.Add(new TwigVariableNode(nm.Value, nm.Span, this._globalCode));
                                    }
                                }
                            }
                        }
                    }
                }

                VisitList(args);

                // Stepping to the receiver means every call in the chain gets the same addGlobal
                // and render checks.
                memberOf = x.IsMemberOf;
                x = memberOf as DirectFcnCall;

            } while (x != null);

            this.VisitElement(memberOf);
        }

        public override void VisitNewEx(NewEx x)
        {
            // IsNewTwigFilterCall guarantees at least one argument, so Parameters[0] below is in
            // range.
            if (IsNewTwigFilterCall(x))
            {
                // new TwigFilter(...)
                var name = x.CallSignature.Parameters[0].Expression as StringLiteral;
                // A non-literal name adds nothing. An unresolved callable, one with several
                // overloads, or a missing second argument falls back to an empty description.
                if (name != null)
                {
                    if (x.CallSignature.Parameters.Length >= 2)
                    {
                        // When the second argument resolves to exactly one callable node, that
                        // node's Summary becomes the filter's description.
                        if (_project.TryResolveCallable(x.CallSignature.Parameters[1].Expression, out var function))
                        {
                            // {Name}Extension::{Method}
                            var overloadedMethods = MergedFunction.Split(function);
                            if (overloadedMethods.Count == 1)
                            {
                                if (overloadedMethods.Single() is INode method)
                                {
                                    this._variables.Add(new TwigCustomFilterNode(new NameRef(x.CallSignature.Parameters[0].Expression.Span, name.Value), this._globalCode, method.Summary));
                                    base.VisitNewEx(x);
                                    // Returning here keeps base.VisitNewEx from running a second
                                    // time for the same expression.
                                    return;
                                }
                            }
                        }
                    }

                    // {name}(...)
                    this._variables.Add(new TwigCustomFilterNode(new NameRef(x.CallSignature.Parameters[0].Expression.Span, name.Value), this._globalCode, string.Empty));
                }
            }

            base.VisitNewEx(x);
        }

    }
}
