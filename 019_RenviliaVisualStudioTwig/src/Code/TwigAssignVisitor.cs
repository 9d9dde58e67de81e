/*
 * Walks a PHP syntax tree and gathers Twig-related nodes into one list: the names that addGlobal
 * calls register, the string keys of the array literal passed to render, and the names passed to
 * constructors of Twig_Filter types. Stacks of enclosing type declarations and routines are pushed
 * on entry and popped on exit, so that each call is type-checked against the locals table of the
 * innermost routine. That check asks the class graph whether any possible type of the receiver or
 * new object is assignable to the Twig class. Every collected node is tied to the last GlobalCode
 * visited, and callers read Variables after the walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.ControlFlow.Analysis;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Ast;
using Renvilia.VisualStudio.Twig.Common;
using Renvilia.VisualStudio.Common;
using Renvilia.UI.Classification;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Nodes.MemberSorting;
using Renvilia.VisualStudio.Common.Glyphs;

namespace Renvilia.VisualStudio.Twig.Code
{
    class TwigAssignVisitor : TreeVisitor
    {
        /// <summary>
        /// Built from the project's tables and used only to test whether a resolved object type is
        /// assignable to Twig_Environment or Twig_Filter.
        /// </summary>
        readonly ClassRefGraph/*!*/_classGraph;
        public static readonly QualifiedName TwigClass = new QualifiedName(new Name("Twig_Environment"));
        public static readonly QualifiedName TwigFilter = new QualifiedName(new Name("Twig_Filter"));
        static readonly QualifiedName _render = new QualifiedName(new Name("render"));
        static readonly QualifiedName _addGlobal = new QualifiedName(new Name("addGlobal"));
        /// <summary>
        /// Set on entering global code and handed to every node created afterwards. It stays null
        /// for nodes found before any global code has been visited.
        /// </summary>
        GlobalCode _globalCode;
        readonly List<INode>/*!*/_variables = new List<INode>();
        /// <summary>
        /// The top entry is the innermost routine. Its locals table supplies the type context for
        /// resolving receivers, so calls with an empty stack are never matched.
        /// </summary>
        readonly Stack<IRoutine> _routines = new Stack<IRoutine>();
        readonly Stack<TypeDecl> _types = new Stack<TypeDecl>();

        public TwigAssignVisitor(Renvilia.PHP.Nodes.Project.IProject project)
        {
            var sourceProject = project as ICommonProjectContainer;
            // The project's Tables are used when it is an ICommonProjectContainer; otherwise the
            // project itself is used. Either way, the chosen object must implement ITables for the
            // cast to succeed.
            _classGraph = new ClassRefGraph((ITables)(sourceProject != null ? sourceProject.Tables : (INodesCollection)project));
        }

        public List<INode> Variables
        {
            get
            {
                return _variables;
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
            // A method is given its own routine only inside a type declaration. Outside one, its
            // calls resolve against whatever routine encloses it.
            if (_types.Count > 0)
            {
                _routines.Push(RoutineFactory.CreateRoutine(x, _types.Peek()));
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
            // A lambda's routine is created with the enclosing routine as its parent. A lambda
            // with no enclosing routine gets none, and its calls are not matched.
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

        bool IsTwigAddGlobalCall(DirectFcnCall x)
        {
            if (x != null && x.IsMemberOf != null)
            {
                // A call matches only if it is named addGlobal, has at least one argument, and has
                // a routine to supply type context.
                if (x.FullName.Name == _addGlobal && x.CallSignature.Parameters.Length > 0 && _routines.Count > 0)
                {
                    var context = RoutineHelpers.GetLocalsTable(_routines.Peek())?.TypeRefContext;
                    var isMemberOf = x.IsMemberOf?.TypeInfoValue;
                    var types = context?.GetObjectTypes((TypeRefMask)isMemberOf);
                    // The receiver may have several possible types. One assignable type is enough,
                    // so a variable that may hold a Twig_Environment subclass or some other object
                    // still counts.
                    return types != null && types.Count > 0 && types.Any(tref => _classGraph.IsAssignableFrom(TwigClass, tref.QualifiedName));
                }
            }

            return false;
        }

        bool IsNewTwigFilterCall(NewEx x)
        {
            if (x != null && _routines.Count > 0 && x.CallSignature.Parameters.Length > 0)
            {
                var context = RoutineHelpers.GetLocalsTable(_routines.Peek())?.TypeRefContext;
                // The type of the constructed object is taken from the new expression itself
                // rather than from a receiver.
                var types = context?.GetObjectTypes((TypeRefMask)x.TypeInfoValue);
                return types != null && types.Count > 0 && types.Any(tref => _classGraph.IsAssignableFrom(TwigFilter, tref.QualifiedName));
            }

            return false;
        }

        bool IsTwigRenderCall(DirectFcnCall x)
        {
            if (x != null && x.IsMemberOf != null)
            {
                // render must have at least two arguments, because the template name and the
                // context array are both read later.
                if (x.FullName.Name == _render && x.CallSignature.Parameters.Length > 1 && _routines.Count > 0)
                {
                    var context = RoutineHelpers.GetLocalsTable(_routines.Peek())?.TypeRefContext;
                    var isMemberOf = x.IsMemberOf?.TypeInfoValue;
                    var types = context?.GetObjectTypes((TypeRefMask)isMemberOf);
                    return types != null && types.Count > 0 && types.Any(tref => _classGraph.IsAssignableFrom(TwigClass, tref.QualifiedName));
                }
            }

            return false;
        }

        public override void VisitDirectFcnCall(DirectFcnCall x)
        {
            // Only a literal first argument gives a name. A call like addGlobal($name, $v) is
            // still walked but records nothing.
            if (IsTwigAddGlobalCall(x) && x.CallSignature.Parameters[0].Expression is StringLiteral)
            {
                string variable = ((StringLiteral)x.CallSignature.Parameters[0].Expression).Value;
                _variables.Add(new TwigVariableNode(variable, x.CallSignature.Parameters[0].Expression.Span, _globalCode));
            }
            else if (IsTwigRenderCall(x))
            {
                var arguments = x.CallSignature.Parameters[1].Expression as ArrayEx;
                // Both the template name and the context must be literals. For render('a.twig',
                // ['title' => $t, 0 => $x]), only "title" is recorded, since the key 0 is not a
                // string literal.
                if (x.CallSignature.Parameters[0].Expression is StringLiteral && arguments != null)
                {
                    foreach (var item in arguments.Items.OfType<ValueItem>().Where(i => i.Index is StringLiteral))
                    {
                        var il = (StringLiteral)item.Index;
                        _variables.Add(new TwigVariableNode(il.Value, item.Index.Span, _globalCode));
                    }
                }
            }

            // The base visit runs after the check, so calls and new expressions nested inside the
            // arguments are examined too.
            base.VisitDirectFcnCall(x);
        }

        public override void VisitNewEx(NewEx x)
        {
            if (IsNewTwigFilterCall(x) && x.CallSignature.Parameters[0].Expression is StringLiteral)
            {
                string variable = ((StringLiteral)x.CallSignature.Parameters[0].Expression).Value;
                // The literal's span is kept with the filter name, so the node points at the
                // string in the PHP source.
                _variables.Add(new TwigCustomFilterNode(new NameRef(x.CallSignature.Parameters[0].Expression.Span, variable), _globalCode));
            }

            base.VisitNewEx(x);
        }
    }
}
