/*
 * Walks a PHP syntax tree while tracking where it is: the current namespace, the enclosing type
 * declaration, the innermost function-like scope (function, method, closure or property hook) and,
 * per scope, which variable names are global. Derived visitors use this context for three things:
 * turning self/static/parent and $this into full type names, asking the ITypeProvider for the
 * types of expressions, and grading how well a known type fits a member's owner as False, Safe or
 * Possible. VisitGlobalCode is the entry point; it sets File, refuses a second concurrent or
 * nested run, and clears File afterwards. It also answers IWellKnownSemanticProvider queries about
 * string literals, first through the project's frameworks and then from the parameter type of the
 * called function.
 */
using ObjectPool = Renvilia.PHP.DocComments.ObjectPool;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Frameworks;

namespace Renvilia.PHP.Refactoring.Visitors
{
    abstract class ContextVisitor : TreeVisitor, IWellKnownSemanticProvider
    {
        /// <summary>
        /// One set per entered function-like scope, holding names made global there by a global
        /// statement or by a closure's use of an outer global. An empty stack means the walker is
        /// in global code. The sets come from HashSetPool and are freed when their scope is left.
        /// </summary>
        readonly Stack<HashSet<VariableName>> _globals = new Stack<HashSet<VariableName>>();

        protected readonly ITypeProvider _types;

        /// <summary>
        /// 0 while idle and 1 while VisitGlobalCode runs; it is flipped with
        /// Interlocked.CompareExchange so that a second entry fails.
        /// </summary>
        int _pending = 0;

        /// <summary>
        /// The innermost function, method, closure or property hook being visited, or null in
        /// global code; LocalsScope and MethodContext read it.
        /// </summary>
        IFunctionDeclaration _current_fn;

        NamespaceDecl _current_ns;

        TypeDecl _current_tdecl;

        public Renvilia.PHP.Nodes.Project.IFileInfo File { get; protected set; }

        /// <summary>
        /// The checks run in order: an empty name gives false, an auto-global gives true, $this
        /// gives false, global code gives true, and otherwise the innermost scope's set decides.
        /// For example, inside a function after global $db;, $db gives true and $x gives false.
        /// Because $this is tested before the empty-stack case, $this in global code also gives
        /// false.
        /// </summary>
        protected bool IsGlobalVariable(VariableName varname)
        {
            if (string.IsNullOrEmpty(varname.Value))
            {
                return false;
            }

            if (varname.IsAutoGlobal)
            {
                return true;
            }

            if (varname.IsThisVariableName)
            {
                // $this
                return false;
            }

            if (_globals.Count == 0)
            {
                // global code
                return true;
            }

            // global $name
            var current = _globals.Peek();
            return current.Contains(varname);
        }

        protected ContextVisitor(ITypeProvider types)
        {
            _types = types;
        }

        /// <summary>
        /// This is null when File is null, that is, outside VisitGlobalCode; NamingContext reads
        /// Ast.ContainingSourceUnit and so needs File to be set.
        /// </summary>
        public GlobalCode Ast => File?.Ast;

        public Nodes.Project.IProject Project => Ast.GetProject();

        /// <summary>
        /// Gets the current type context (Class or interface).
        /// </summary>
        public TypeDecl TypeContext => _current_tdecl;

        /// <summary>
        /// Gets the current method, or null outside a method body (and inside a closure).
        /// </summary>
        public MethodDecl MethodContext => _current_fn as MethodDecl;

        public NamespaceDecl NamespaceContent => _current_ns;

        /// <summary>
        /// Inside a namespace declaration this uses that namespace's naming; otherwise it uses the
        /// source unit's naming.
        /// </summary>
        public NamingContext NamingContext => GetNamingContext(NamespaceContent, Ast.ContainingSourceUnit);

        protected static NamingContext GetNamingContext(NamespaceDecl ns, SourceUnit unit) => ns != null ? ns.Naming : unit?.Naming;

        protected static bool IsLocalScope(ILangElement element) => element is IFunctionDeclaration;

        /// <summary>
        /// Gets currently visited function code or self-including lambda expression.
        /// </summary>
        public ILangElement LocalsScope => _current_fn;

        /// <summary>
        /// The walk starts at the scope's parent, so the scope itself is never returned. The result
        /// is the nearest enclosing function-like element, or null once the root is passed.
        /// </summary>
        protected static ILangElement ParentScope(ILangElement scope)
        {
            for (scope = scope.ContainingElement; scope != null; scope = scope.ContainingElement)
            {
                if (IsLocalScope(scope))
                {
                    return scope;
                }
            }

            return null;
        }

        /// <summary>
        /// Converts <c>self</c>, <c>static</c>, <c>parent</c> to the actual type full name, if this instance is constructed in class context.
        /// </summary>
        public QualifiedName ToFullName(QualifiedName qname)
        {
            // Only simple names can be self, static or parent; qualified names are returned
            // unchanged, and so is everything outside a type declaration.
            if (qname.IsSimpleName)
            {
                var tdecl = TypeContext;
                if (tdecl != null)
                {
                    if (qname.IsSelfClassName)
                    {
                        return tdecl.FullTypeName().WithFullyQualified(true);
                    }
                    else if (qname.IsStaticClassName)
                    {
                        return tdecl.FullTypeName().WithFullyQualified(true);
                    }
                    else if (qname.IsParentClassName && tdecl.BaseClass != null)
                    {
                        return tdecl.BaseClass.ClassName.WithFullyQualified(true);
                    }
                }
            }

            return qname;
        }

        /// <summary>
        /// A named type goes through the self/static/parent mapping. A bare $this used as a class
        /// reference maps to the current type. Anything else is asked of the type provider, in the
        /// local scope or, in global code, in the whole file. If nothing is found, the result is an
        /// empty array.
        /// </summary>
        protected QualifiedName[] ToFullName(TypeRef type)
        {
            if (type != null)
            {
                if (type is INamedTypeRef typeRef)
                {
                    return new[] { ToFullName(typeRef.ClassName) };
                }

                // IsMemberOf == null restricts this to a plain $this, not a property named this on
                // some other object.
                if (type is IndirectTypeRef indirect
                    && indirect.ClassNameVar is DirectVarUse varuse
                    && varuse.IsMemberOf == null
                    && varuse.VarName.IsThisVariableName)
                {
                    var tdecl = TypeContext;
                    if (tdecl != null)
                    {
                        return new[] { tdecl.FullTypeName() };
                    }
                }

                if (_types != null)
                {
                    var qname = _types.GetTypeOf(LocalsScope ?? Ast, type);
                    if (!Helpers.NameUtils.IsEmpty(qname))
                    {
                        return new[] { qname };
                    }
                }
            }

            return AstUtils.EmptyQNameArray;
        }

        /// <summary>
        /// Gets all possible typenames of given expression.
        /// </summary>
        /// <param name="expr"></param>
        /// <returns></returns>
        public QualifiedName[] ToFullName(Expression expr)
        {
            if (expr != null)
            {
                if (expr.IsLocalVarUse(VariableName.ThisVariableName))
                {
                    var tdecl = TypeContext;
                    if (tdecl != null)
                    {
                        return new[] { tdecl.FullTypeName() };
                    }
                }

                if (_types != null)
                {
                    return _types.GetTypeOf(LocalsScope ?? Ast, expr);
                }
            }

            return AstUtils.EmptyQNameArray;    // no type found
        }

        /// <summary>
        /// Gets all possible typenames of given element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected QualifiedName[] ToFullName(ILangElement element)
        {
            if (element == null)
            {
                return null;
            }

            if (element is TypeRef tref)
            {
                // type
                return ToFullName(tref);
            }
            else
            {
                // type name
                if (element is StringLiteral literal && SyntaxFacts.IsValidIdentifier(literal.Value.AsSpan(), true))
                {
                    return new[] { QualifiedName.Parse(literal.Value, true) };
                }

                // class constant
                if (SyntaxFacts.IsClassConstUse(element as IExpression, out var tref2))
                {
                    // For a class-constant use such as Foo::class, the names come from its target
                    // type reference.
                    return ToFullName(tref2);
                }

                // expression
                if (element is Expression expr)
                {
                    return ToFullName(expr);
                }
            }

            return null;
        }

        /// <summary>
        /// Checks whether given literal is the same as expected name.
        /// </summary>
        /// <param name="literal"></param>
        /// <param name="expected"></param>
        /// <returns></returns>
        protected static TypeNameMatch StringMatches(string literal, QualifiedName expected)
        {
            if (!string.IsNullOrEmpty(literal) &&
                literal.EndsWith(expected.Name.Value, StringComparison.CurrentCultureIgnoreCase) &&
                literal.IndexOf(' ') < 0)
            {
                if (literal.IndexOf('\\') >= 0)
                {
                    if (QualifiedName.Parse(literal, true).Equals(expected))
                    {
                        return TypeNameMatch.Possible;
                    }
                }
                else if (expected.IsSimpleName) // no NS specified, compare case insensitively
                {
                    if (expected.Name.Equals(literal))
                    {
                        return TypeNameMatch.Possible;
                    }
                }
            }

            return TypeNameMatch.False;
        }

        /// <summary>
        /// An empty expected name or no known names cannot rule anything out, so the answer is
        /// Possible. An exact member of the list is Safe. Otherwise, unless privateMatch is set,
        /// the result is Safe if _types.IsAssignable(nameExpected, known, true) holds for any known
        /// name; this lets type-hierarchy relations count.
        /// </summary>
        protected TypeNameMatch TypeNameMatches(QualifiedName nameExpected, IList<QualifiedName> nameKnown, bool privateMatch = false)
        {
            if (Helpers.NameUtils.IsEmpty(nameExpected) || nameKnown == null || nameKnown.Count == 0)
            {
                return TypeNameMatch.Possible;
            }

            // simple match
            if (nameKnown.Contains(nameExpected))
            {
                return TypeNameMatch.Safe;
            }

            if (_types != null && !privateMatch)
            {
                // with subclasses
                for (int i = 0; i < nameKnown.Count; i++)
                {
                    if (_types.IsAssignable(nameExpected, nameKnown[i], true))
                    {
                        return TypeNameMatch.Safe;
                    }
                }
            }

            return TypeNameMatch.False;
        }

        /// <summary>
        /// This is the single-name variant, with the same rules: Possible for an empty name, Safe
        /// for equality, then the IsAssignable step, which privateMatch skips.
        /// </summary>
        protected TypeNameMatch TypeNameMatches(QualifiedName nameExpected, QualifiedName nameKnown, bool privateMatch = false)
        {
            if (Helpers.NameUtils.IsEmpty(nameExpected) || Helpers.NameUtils.IsEmpty(nameKnown))
            {
                return TypeNameMatch.Possible;
            }

            // simple match
            if (nameKnown == nameExpected)
            {
                return TypeNameMatch.Safe;
            }

            if (_types != null && !privateMatch)
            {
                // with subclasses
                if (_types.IsAssignable(nameExpected, nameKnown, true))
                {
                    return TypeNameMatch.Safe;
                }
            }

            return TypeNameMatch.False;
        }

        /// <summary>
        /// scope.PrivateMatch and the argument are combined with OR, so either one being set turns
        /// private matching on. Note that methodName and privateMatch swap positions in the
        /// forwarded call.
        /// </summary>
        protected TypeNameMatch TypeNameMatches(MemberSearchContext.MemberScope scope, QualifiedName[] typeHint, Name? methodName = default, bool privateMatch = false)
        {
            return TypeNameMatches(scope.MemberOf, typeHint, scope.PrivateMatch | privateMatch, methodName);
        }

        protected TypeNameMatch TypeNameMatches(MemberSearchContext.MemberScope scope, QualifiedName typeHint, Name? methodName = default, bool privateMatch = false)
        {
            return TypeNameMatches(scope.MemberOf, new[] { typeHint }, scope.PrivateMatch | privateMatch, methodName);
        }

        /// <summary>
        /// An empty owner set or no type hint gives Possible, and any hint found directly in the
        /// set gives Safe. Otherwise every owner-and-hint pair is put to IsSameMemberOf, using a
        /// pooled scratch set that the using block returns to the pool. Here privateMatch does not
        /// skip the step; it is passed in negated form.
        /// </summary>
        protected TypeNameMatch TypeNameMatches(HashSet<QualifiedName> memberOfSet, QualifiedName[] typeHint, bool privateMatch = false, Name? methodName = null)
        {
            if (memberOfSet.Count == 0 || typeHint == null || typeHint.Length == 0)
            {
                return TypeNameMatch.Possible;
            }

            // simple match
            for (int i = 0; i < typeHint.Length; i++)
            {
                if (memberOfSet.Contains(typeHint[i]))
                {
                    return TypeNameMatch.Safe;
                }
            }

            if (_types != null)
            {
                // additional checks
                using (ObjectPool.HashSetPool<QualifiedName>.Scoped(out var memberOfBuffer))
                {
                    foreach (var memberOf in memberOfSet)
                    {
                        for (int i = 0; i < typeHint.Length; i++)
                        {
                            if (_types.IsSameMemberOf(memberOfBuffer, memberOf, typeHint[i], methodName, !privateMatch, true))
                            {
                                return TypeNameMatch.Safe;
                            }
                        }
                    }
                }
            }

            return TypeNameMatch.False;
        }

        /// <summary>
        /// This recognizes the PHPUnit DataProvider attribute by its exact class name. It yields
        /// the first argument, or the argument named methodName, only when that argument is a
        /// string literal; any other argument gives false with a null out value.
        /// </summary>
        protected bool IsDataProviderAttribute(AttributeElement attr, out StringLiteral methodName)
        {
            if (attr != null &&
                attr.ClassRef is INamedTypeRef classRef &&
                classRef.ClassName.Equals(ControlFlow.NameUtils.SpecialNames.PHPUnit_Framework_Attributes_DataProvider))
            {
                // DataProviderAttribute('methodName')
                if (attr.CallSignature.Parameters.GetParamExpr(0, "methodName") is StringLiteral literal)
                {
                    methodName = literal;
                    return true;
                }
            }

            methodName = null;
            return false;
        }

        #region IWellKnownSemanticProvider

        /// <summary>
        /// The interface form always passes STRING_LITERAL_ANY, so every kind of hint is allowed.
        /// </summary>
        bool IWellKnownSemanticProvider.TryResolveSymbol(StringLiteral literal, out NodeKind kind, out ILangElement memberOf) => TryResolveSymbol(literal, out kind, out memberOf, NodeKind.STRING_LITERAL_ANY);

        /// <summary>
        /// Lets Nodes's frameworks determine what constant string represents.
        /// </summary>
        public bool TryResolveSymbol(StringLiteral literal, out NodeKind kind, out ILangElement memberOf, NodeKind hint = NodeKind.STRING_LITERAL_ANY)
        {
            // The outputs are reset first so that a false result reports UNKNOWN and a null owner.
            kind = NodeKind.UNKNOWN;
            memberOf = null;

            if (!string.IsNullOrEmpty(literal.Value))
            {
                // try {framework}
                var fwSet = Project?.Frameworks;
                if (fwSet != null)
                {
                    for (int i = 0; i < fwSet.Count; i++)
                    {
                        // Frameworks are asked in list order, and the first one that resolves the
                        // literal wins.
                        if (fwSet[i] is IWellKnownSemanticProvider provider && provider.TryResolveSymbol(literal, out kind, out memberOf))
                        {
                            return true;
                        }
                    }
                }

                // try signature
                if ((hint & (NodeKind.STRING_LITERAL_TYPE_METHOD_NAME | NodeKind.STRING_LITERAL)) != 0)
                {
                    // Only a literal passed directly as an argument to a global function call (not
                    // a method call) is looked up against the callee's signature.
                    if (literal.ContainingElement is DirectFcnCall caller && caller.IsMemberOf == null)
                    {
                        var callee = PhpMemberResolution.GetFunction(Project, null, caller.FullName, out _);
                        if (callee != null)
                        {
                            // find param at position
                            var index = caller.CallSignature.GetParamByExpression(literal, out var param);
                            // Positional arguments keep their own position. A named argument is
                            // remapped to the callee's declared index, and the lookup is skipped
                            // when the callee has no parameter of that name.
                            if (index < 0 || !param.IsNamedArgument || callee.TryGetParamByName(param.Name.GetValueOrDefault().Name.Value, out index))
                            {
                                var ctx = new ControlFlow.TypeRef.TypeRefContext();
                                var pmask = ctx.WithTypeArgumentsConstraints(callee.GetExpectedParamType(ctx, index, null), false);

                                // special handling for lambda $params
                                if (ctx.IsLambda(pmask))
                                {
                                    kind = NodeKind.GENERIC_METHOD;
                                    return true;
                                }

                                // resolve:
                                var stypes = ctx.GetStringTypes(pmask);
                                // The first string-like type in the expected parameter type
                                // decides the kind.
                                foreach (var t in stypes)
                                {
                                    if (t is ControlFlow.TypeRef.IStringLikeTypeRef tt)
                                    {
                                        kind = tt.NodeKind;
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        #endregion

        #region Enter()

        /// <summary>
        /// With no file given, the overload finds the file from the GlobalCode node itself.
        /// </summary>
        public override void VisitGlobalCode(GlobalCode x)
        {
            VisitGlobalCode(x, null);
        }

        /// <summary>
        /// Visits all elements of given GlobalCode.
        /// Nested calls will throw an <see cref="InvalidOperationException"/>.
        /// </summary>
        public void VisitGlobalCode(GlobalCode x, IFileInfo file)
        {
            if (x != null)
            {
                // The atomic 0-to-1 swap means that any call arriving while another is running
                // throws, including a nested call on the same thread.
                if (Interlocked.CompareExchange(ref _pending, 1, 0) != 0)
                {
                    throw new InvalidOperationException("Another thread is already using this object");
                }

                try
                {
                    File = file ?? GlobalCodeNode.GetNode(x);
                    base.VisitGlobalCode(x);
                }
                finally
                {
                    File = null;
                    _pending = 0;
                }
            }
        }

        /// <summary>
        /// The namespace is cleared to null afterwards rather than restored, since PHP namespace
        /// declarations do not nest.
        /// </summary>
        public override void VisitNamespaceDecl(NamespaceDecl x)
        {
            _current_ns = x;
            base.VisitNamespaceDecl(x);
            _current_ns = null;
        }

        /// <summary>
        /// The order matters: push a fresh set for this scope, make this function current, visit,
        /// then pop and free the set. The set must not be used after it is freed. The lookup starts
        /// from the parent, so the current scope goes back to the enclosing function-like element,
        /// or to null.
        /// </summary>
        public override void VisitFunctionDecl(FunctionDecl x)
        {
            // new scope
            _globals.Push(ObjectPool.HashSetPool<VariableName>.Allocate());

            // signature
            _current_fn = x;

            // sub AST
            base.VisitFunctionDecl(x);

            // pop scope
            ObjectPool.HashSetPool<VariableName>.Free(_globals.Pop());

            _current_fn = x.ContainingElement.LookupContainingElement<IFunctionDeclaration>();
        }

        /// <summary>
        /// After visiting, the current type goes back to the nearest enclosing TypeDecl, or to null
        /// at file level.
        /// </summary>
        public override void VisitTypeDecl(TypeDecl x)
        {
            _current_tdecl = x;
            base.VisitTypeDecl(x);
            _current_tdecl = x.ContainingElement.LookupContainingElement<TypeDecl>();
        }

        /// <summary>
        /// Same scope handling as for functions: a fresh globals set while inside the method, and
        /// the enclosing function-like element restored afterwards.
        /// </summary>
        public override void VisitMethodDecl(MethodDecl x)
        {
            // new scope
            _globals.Push(ObjectPool.HashSetPool<VariableName>.Allocate());

            // signature
            _current_fn = x;

            // sub AST
            base.VisitMethodDecl(x);

            // pop scope
            ObjectPool.HashSetPool<VariableName>.Free(_globals.Pop());

            _current_fn = x.ContainingElement.LookupContainingElement<IFunctionDeclaration>();
        }

        public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
        {
            // The outer scope's set is captured before the new one is pushed, because the use list
            // is judged against the outer scope.
            var globals = _globals.Count != 0 ? _globals.Peek() : null;

            // new scope
            _globals.Push(ObjectPool.HashSetPool<VariableName>.Allocate());
            // signature
            _current_fn = x;

            // A variable captured with use is global inside the closure when the outer scope
            // declared it global, or when the closure sits in global code. For example, after
            // global $db;, function() use ($db) treats $db as global.
            if (x.UseParams != null)
            {
                foreach (var p in x.UseParams)
                {
                    if (p != null &&
                        (globals == null || globals.Contains(p.Name.Name)))
                    {
                        _globals.Peek().Add(p.Name.Name);
                    }
                }
            }

            // sub AST
            var fparams = x.Signature.FormalParams;
            // Formal parameters, skipping nulls, and then the body are visited here directly;
            // base.VisitLambdaFunctionExpr is not called.
            if (fparams != null)
            {
                for (int i = 0; i < fparams.Length; i++)
                {
                    var p = fparams[i];
                    if (p != null)
                    {
                        VisitFormalParam(p);
                    }
                }
            }
            VisitElement(x.Body);

            // pop scope
            ObjectPool.HashSetPool<VariableName>.Free(_globals.Pop());

            _current_fn = x.ContainingElement.LookupContainingElement<IFunctionDeclaration>();
        }

        /// <summary>
        /// Only directly named variables are recorded, so global $$name adds nothing. In global
        /// code nothing is stored, since IsGlobalVariable already answers true there.
        /// </summary>
        public override void VisitGlobalStmt(GlobalStmt x)
        {
            if (_globals.Count != 0)
            {
                var current = _globals.Peek();
                current.UnionWith(x.VarList.OfType<DirectVarUse>().Select(v => v.VarName));
            }
            base.VisitGlobalStmt(x);
        }

        public override void VisitFormalParam(FormalParam x)
        {
            // The parameter's PHPDoc is visited before the parameter itself.
            VisitElement(x.GetPHPDoc());
            base.VisitFormalParam(x);
        }

        /// <summary>
        /// A property hook opens its own local scope, handled the same way as a method.
        /// </summary>
        public override void VisitPropertyHookDecl(PropertyHookDecl x)
        {
            // new scope
            _globals.Push(ObjectPool.HashSetPool<VariableName>.Allocate());

            // signature
            _current_fn = x;

            // sub AST
            base.VisitPropertyHookDecl(x);

            // pop scope
            ObjectPool.HashSetPool<VariableName>.Free(_globals.Pop());

            _current_fn = x.ContainingElement.LookupContainingElement<IFunctionDeclaration>();
        }
        #endregion

        /// <summary>
        /// Safe means the owner is shown to match, and Possible means a match cannot be ruled out.
        /// None is another name for False, the value callers compare against to discard a
        /// candidate.
        /// </summary>
        [Flags]
        protected enum TypeNameMatch
        {
            False = 0,
            None = False,
            Safe = 1,
            Possible = 2,
        }
    }
}
