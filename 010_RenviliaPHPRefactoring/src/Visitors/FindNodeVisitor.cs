/*
 * Finds the syntax element under a caret offset in a PHP file and describes it as an INodeInfo:
 * its name, span, kind flags, the scope element it belongs to and, for members, the containing
 * type name. FindNodeAt creates a visitor for one offset, walks the file's AST from the root, and
 * returns whatever an override stored in _result. Most overrides first return when _result is
 * already set, then test the offset against a name or keyword span with IsIn, and otherwise
 * descend through the base visitor. PHPDoc blocks are searched by VisitPHPDoc. Type expressions
 * inside tags go to TypeNameParser with this object as the ITypeNameFactory callback, after
 * _current_phpdoc_scope has been set. The translateAliases flag decides throughout whether an
 * aliased name is reported under its resolved name or kept as the alias, flagged NameIsAlias, with
 * its namespace or the file root as container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Ast;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Refactoring.Implementation;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Project;
using NameUtils = Renvilia.PHP.Refactoring.Helpers.NameUtils;

namespace Renvilia.PHP.Refactoring.Visitors
{
    /// <summary>
    /// Gets information about the AST node at specified offset.
    /// </summary>
    sealed class FindNodeVisitor : ContextVisitor, ITypeNameFactory<int, Span>
    {
        /// <summary>
        /// Project-wide symbol tables, null when the file has no project; VisitActualParam checks
        /// for that before resolving a declaration.
        /// </summary>
        INodesCollection Tables => this._file?.Project?.Tables;

        /// <summary>
        /// Optional logger taken from the project's services; it can be null, so its single use
        /// goes through the null-conditional operator.
        /// </summary>
        IProjectLogger Logger => this._file?.Project?.GetService<IProjectLogger>();

        /// <summary>
        /// Checks if position is in specified span.
        /// </summary>
        bool IsIn(Span span) => this._position >= span.Start && this._position <= span.End;

        /// <summary>
        /// True for a non-HTML echo with a valid span whose first argument starts at least four
        /// characters after the statement start, so the statement text begins with the keyword
        /// itself. Example: "echo $a;" at offset 10 has its argument at 15, and 15 is at least 10 +
        /// 4, so it qualifies. An echo whose argument begins closer to the start cannot contain the
        /// keyword and is not treated as having one.
        /// </summary>
        internal static bool IsEchoKeyword(EchoStmt x)
        {
            // avoid finding even "echo" keyword
            return !x.IsHtmlCode && x.Span.IsValid && x.Parameters.Length > 0 && null != x.Parameters[0] &&
                   x.Parameters[0].Span.Start >= x.Span.Start + "echo".Length;
        }

        /// <summary>
        /// Walks from the given element up its ContainingElement chain, testing the element itself
        /// first, and returns the first element the predicate accepts. It returns null once it
        /// passes the root or when it is given null. VisitJumpStmt uses it to hop from one
        /// enclosing loop to the next.
        /// </summary>
        static ILangElement FindContainingElement(ILangElement element, Func<ILangElement, bool> predicate)
        {
            for (; element != null; element = element.ContainingElement)
            {
                if (predicate(element))
                {
                    return element;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds element at specified position in specified file.
        /// </summary>
        /// <param name="file">Referenced file. Cannot be <c>null</c>.</param>
        /// <param name="position">Offset in file.</param>
        /// <param name="types">Type provider.</param>
        /// <param name="translateAliases">Whether to translate alias usage to actual name declarations.</param>
        /// <returns>Information about AST node at specified offset.</returns>
        public static INodeInfo FindNodeAt(IFileInfo file, int position, ITypeProvider types, bool translateAliases)
        {
            // One visitor serves a single lookup: the offset and the alias mode are fixed for its
            // lifetime, and the match found is kept in _result.
            FindNodeVisitor visitor = new FindNodeVisitor(file, position, types, translateAliases);

            // The traversal is not stopped when a match is found; most overrides simply skip their
            // work once _result is set, so the first match usually wins.
            visitor.VisitElement(file.Ast);

            // Null when nothing at the offset produced a match.
            return visitor._result;
        }

        /// <summary>
        /// Caret offset. IsIn treats both ends of a span as inclusive, so a caret placed just after
        /// the last character of a name still hits it.
        /// </summary>
        readonly int _position;
        /// <summary>
        /// When true, aliased names are reported under their resolved name. When false, they keep
        /// the alias text, get NodeKind.NameIsAlias, and carry the namespace or file root where the
        /// alias is visible.
        /// </summary>
        readonly bool _translateAliases;
        readonly IFileInfo _file;
        INodeInfo _result;
        /// <summary>
        /// Scope set by VisitTypeNames just before TypeNameParser runs. The factory callbacks
        /// (VisitTypeName, VisitIdentifier) use it to resolve template variables and $parameters
        /// relative to the doc block's owner instead of the visitor's current context.
        /// </summary>
        ILangElement _current_phpdoc_scope;

        /// <summary>
        /// Initializes visitors.
        /// </summary>
        /// <param name="file">
        /// The file to find node in. Cannot be <c>null</c>.
        /// </param>
        /// <param name="position">Position in file where to look for node.</param>
        /// <param name="types">Optional type provider instance.</param>
        /// <param name="translateAliases">Whether to translate alias usage to actual name declarations.</param>
        private FindNodeVisitor(IFileInfo file, int position, ITypeProvider types, bool translateAliases)
            : base(types)
        {
            // Every lookup dereferences _file, for the AST, the project and the node results, so a
            // null file is rejected here.
            Contract.ThrowIfNull(file);

            _file = file;
            _position = position;
            _translateAliases = translateAliases;
        }

        /// <summary>
        /// Pure pass-through to the base visit; it adds no lookup of its own.
        /// </summary>
        public override void VisitGlobalCode(GlobalCode x)
        {
            base.VisitGlobalCode(x);
        }

        public override void VisitTypeDecl(TypeDecl x)
        {
            // A declaration that ends at or before the offset cannot contain it, so its members
            // are not walked at all.
            if (_result != null || _position >= x.Span.End)
            {
                return;
            }

            // The type's doc block is checked before its name, base class and interfaces. When the
            // offset lies in the doc block, the else-if chain skips those other checks.
            var phpdoc = x.PHPDoc;
            if (phpdoc != null && IsIn(phpdoc.Span))
            {
                // find vatiables and property typehints in the phpdoc
                foreach (var entry in phpdoc)
                {
                    // A @property tag whose variable name holds the caret becomes a property of
                    // this type, qualified with the type's full name. Returning here means
                    // VisitPHPDoc never reaches its own PropertyTag branch for the same tag.
                    if (entry is Renvilia.PHP.DocComments.Tags.PropertyTag propertyTag)
                    {
                        if (IsIn(propertyTag.VariableNameSpan))
                        {
                            _result = new NodeInfo(_file, null, propertyTag.Variable.Name.Value, propertyTag.VariableNameSpan, NodeKind.Property | NodeKind.ReadOnlyField, NameUtils.FullTypeName(x));
                            return;
                        }
                    }
                }

                // Other tags, including @method, go through the shared doc handler with the type
                // as scope; the type scope also limits which variable tags can match there.
                VisitPHPDoc(phpdoc, x);
            }
            else if (IsIn(x.Name.Span))
            {
                // A caret on the declared name is described directly from the TypeDecl node.
                _result = new NodeInfo(_file, x);
            }
            else if (x.BaseClass != null && IsIn(x.BaseClass.Span))
            {
                // The extends clause is reported as a class reference under its written class
                // name, with no container.
                _result = new NodeInfo(_file, null, x.BaseClass.ClassName.ToString(), x.BaseClass.Span, NodeKind.Class);
            }
            else
            {
                // Each implemented interface is tested in source order; the first one holding the
                // caret is reported as a class and the method returns.
                foreach (var implementation in x.ImplementsList)
                {
                    if (IsIn(implementation.Span))
                    {
                        _result = new NodeInfo(_file, null, implementation.ClassName.ToString(), implementation.Span, NodeKind.Class);
                        return;
                    }
                }

                // The enum backing type is visited explicitly before the base visit walks the
                // remaining parts of the declaration.
                VisitElement(x.GetEnumBackingType());
                base.VisitTypeDecl(x);
            }
        }

        /// <summary>
        /// Primitive type hints such as int or string are reported as class-kind names by their
        /// simple name. There is no _result check here, so a hit replaces any earlier value.
        /// </summary>
        public override void VisitPrimitiveTypeRef(PrimitiveTypeRef x)
        {
            if (IsIn(x.Span))
            {
                _result = new NodeInfo(_file, null, x.SimpleName.Value, x.Span, NodeKind.Class);
            }
        }

        public override void VisitTranslatedTypeRef(TranslatedTypeRef x)
        {
            // Reports the translated full name when aliases are translated, when the written type
            // is not a ClassTypeRef, or when it is a qualified name or a simple name equal to the
            // translated last segment. Otherwise the written reference is visited, so
            // VisitClassTypeRef can keep the alias. Example: with "use Foo\Bar as Baz;" the
            // written Baz differs from Bar, so in non-translating mode the original ClassTypeRef
            // is visited.
            if (_result == null && IsIn(x.Span))
            {
                var classTypeRef = x.OriginalType as ClassTypeRef;
                if (_translateAliases || classTypeRef == null || (!classTypeRef.ClassName.IsSimpleName || classTypeRef.ClassName.Name.Value == x.ClassName.Name.Value))
                {
                    _result = new NodeInfo(_file, null, x.ClassName.ToString(), x.Span, NodeKind.Class);
                }
                else
                {
                    VisitElement(x.OriginalType);
                }
            }
        }

        public override void VisitClassTypeRef(ClassTypeRef x)
        {
            if (_result != null || !IsIn(x.Span))
            {
                return;
            }

            var kind = NodeKind.Class;
            ILangElement translatedin = null;

            // self, parent and static produce no result here, so a caret on those keywords finds
            // nothing at this node.
            if (x.ClassName.IsReservedClassName)
            {
                // ignore self, parent or static keyword
                return;
            }

            if (x.ClassName.IsSimpleName)
            {
                // we can retain alias name or type name
                if (x.ContainingElement is TranslatedTypeRef ttref && ttref.ClassName.Name.Value != x.ClassName.Name.Value)
                {
                    if (x.ClassName.IsSimpleName && ttref.GetNamingContext()?.TryGetAlias(x.ClassName.Name, AliasKind.Type, out _) == true)
                    {
                        kind |= NodeKind.NameIsAlias;
                        // The alias is scoped to the namespace holding the reference, or to the
                        // whole file when there is no namespace, because that is where the use
                        // statement applies.
                        translatedin = (ILangElement)ttref.ContainingNamespace ?? _file.Ast;
                    }
                }
            }

            _result = new NodeInfo(_file, translatedin, x.ClassName.ToString(), x.Span, kind);
        }

        public override void VisitFunctionDecl(FunctionDecl x)
        {
            // The doc block is searched before the span check, so a caret in the function's doc
            // comment is found even when it lies outside x.Span.
            VisitPHPDoc(x.PHPDoc, x);

            if (_result != null || !IsIn(x.Span))
            {
                return;
            }

            if (IsIn(x.Name.Span))
            {
                // The declared name is qualified with the containing namespace; for example,
                // function f inside namespace A\B is reported as A\B\f.
                var name = NameUtils.MakeQualifiedName(x.Name.Name, x.ContainingNamespace);
                _result = new NodeInfo(_file, null, name.ToString(), x.Name.Span, NodeKind.Function);
            }
            else
            {
                // Only the function's name is handled here; parameters, attributes and the body
                // are reached through the base visit.
                base.VisitFunctionDecl(x);
            }
        }

        public override void VisitFormalParam(FormalParam x)
        {
            if (_result != null)
            {
                return;
            }

            if (IsIn(x.Name.Span))
            {
                // A promoted constructor parameter declares a property, so it is reported as a
                // property of the enclosing type. A private one also gets
                // PrivateFieldNotMarkedReadOnly, matching how private properties are flagged in
                // VisitPropertyDecl.
                if (x.IsConstructorProperty)
                {
                    var visibility = x.ConstructorPropertyFlags.Visibility() == PhpMemberAttributes.Private ? NodeKind.PrivateFieldNotMarkedReadOnly : NodeKind.None;
                    _result = new NodeInfo(_file, null, x.Name.Name.Value, x.Name.Span, NodeKind.Property | NodeKind.ReadOnlyField | visibility, NameUtils.FullTypeName(TypeContext));
                }
                else
                {
                    // An ordinary parameter is a local of the function scope the base visitor is
                    // currently in, which is also the scope FindVariableNode yields for uses of
                    // the same name in the body.
                    var scope = LocalsScope;
                    _result = new NodeInfo(_file, scope, x.Name.Name.Value, x.Name.Span, NodeKind.Local);
                }
            }
            else if (x.TypeHint != null && IsIn(x.TypeHint.Span) && x.TypeHint.QualifiedName.HasValue)
            {
                // Only hints that carry a single qualified name are reported directly. A hint with
                // no such name falls to the base visit below, which can descend into its parts.
                _result = new NodeInfo(_file, null, x.TypeHint.QualifiedName.Value.ToString(), x.TypeHint.Span, NodeKind.Class);
            }
            else
            {
                base.VisitFormalParam(x);
            }
        }

        public override void VisitMethodDecl(MethodDecl x)
        {
            if (_result == null)
            {
                // An offset before the method's own span can only lie in its attributes or its doc
                // block, so both are searched here without entering the body.
                if (_position < x.Span.Start)
                {
                    // we are inside an attribute
                    VisitAttributes(x);
                    VisitPHPDoc(x.PHPDoc, x);
                }
                else if (IsIn(x.Name.Span))
                {
                    _result = new NodeInfo(_file, null, x.Name.Name.Value, x.Name.Span, NodeKind.Method, NameUtils.FullTypeName(TypeContext));
                }
                else if (IsIn(x.Span))
                {
                    // Parameters and body are walked only when the offset lies inside the method;
                    // methods entirely before or after the caret are skipped.
                    base.VisitMethodDecl(x);
                }
            }
        }

        public override void VisitActualParam(ActualParam x)
        {
            // Handles a named argument such as f(name: $v) when the caret is on name. The argument
            // name resolves to the parameter of the called function's declaration, so renaming it
            // can follow the declaration. In every other case, including a caret on the value, the
            // argument is visited normally.
            if (x.Name != null && IsIn(x.Name.Value.Span) && _result == null)
            {
                var call = x.Expression?.LookupContainingElement<FunctionCall>();
                if (call != null && Tables != null)
                {
                    // find function declaration declaring this parameter
                    ITableFunction fx = null;
                    // Only direct calls are resolved. Other call forms, such as static method
                    // calls, leave fx null, and then no result is produced.
                    if (call is DirectFcnCall fc)
                    {
                        if (fc.IsMemberOf == null)
                        {
                            // module functions
                            fx = PhpMemberResolution.GetFunction(Tables, null, fc.FullName, out bool ambiguous);
                        }
                        else
                        {
                            // method calls (skip static resolution)
                            var resolver = Project.GetClassRefGraph();
                            // A method call can target several receiver types inferred for the
                            // object expression. Every type whose method (found through the class
                            // reference graph) declares a parameter with this name is merged into
                            // one candidate set.
                            foreach (var cl in _types.GetTypeOf(LocalsScope ?? this.Ast, fc.IsMemberOf))
                            {
                                var method = resolver[cl].GetMethod(fc.FullName.OriginalName.Name, true, resolver);
                                if (method.HasValue && method.Member.TryGetParamByName(x.Name.Value.Name.Value, out _))
                                {
                                    fx = MergedTableNode<MergedFunction, ITableFunction>.Merge(fx, method.Member);
                                }
                            }
                        }
                    }

                    // The merged set is split back into its members, and the first one backed by
                    // an AST node supplies the declaration. The argument name becomes a local of
                    // that function, like its FormalParam. The span covers only the identifier;
                    // for name at offset 40 it is 40 to 44.
                    var fd = MergedTableNode<MergedFunction, ITableFunction>.Split(fx).OfType<BaseAstNode>().FirstOrDefault()?.Element as IFunctionDeclaration;

                    // declaration of the parameter found, find the node
                    if (fd != null)
                    {
                        _result = new NodeInfo(_file, fd, x.Name.Value.Name.Value, new Span(x.Name.Value.Span.Start, x.Name.Value.Name.Value.Length), NodeKind.Local);
                    }
                }
            }
            else
            {
                base.VisitActualParam(x);
            }
        }

        public sealed override void VisitDirectFcnCall(DirectFcnCall x)
        {
            // The loop walks a call chain iteratively instead of recursing. For $o->f()->g(), the
            // outer call g is examined with its arguments, then f with its arguments, and finally
            // the non-call receiver $o.
            for (; ;)
            {
                if (this._result != null)
                {
                    return;
                }
                VisitDirectFcnCallNoRecursion(x);

                // actual params:
                if (!x.CallSignature.IsEmpty)
                    foreach (var p in x.CallSignature.Parameters) VisitActualParam(p);

                // The chain ends at the first receiver that is not a direct call, and that
                // receiver is visited after the loop.
                if (x.IsMemberOf is not DirectFcnCall parentFCall)
                    break;

                x = parentFCall;
            }

            // Visited last, so a caret on $o in $o->f() is found only after every call name and
            // argument in the chain has been checked.
            VisitElement(x.IsMemberOf);
        }

        private void VisitDirectFcnCallNoRecursion(DirectFcnCall x)
        {
            if (IsIn(x.NameSpan))
            {
                ILangElement alias_container = null;
                var kind = NodeKind.Function;
                IList<QualifiedName> membername = null;

                var names = x.FullName;
                var name = names.Name.QualifiedName;

                // A function called without a receiver. Only simple, not fully qualified names are
                // reconsidered, since qualified names already name the declaration.
                if (x.IsMemberOf == null)
                {
                    if (names.OriginalName.IsSimpleName && !names.OriginalName.IsFullyQualifiedName)
                    {
                        // A written name that differs from the resolved last segment came through
                        // a "use function" alias. In non-translating mode the written name is
                        // kept, with the namespace or file root as the alias scope.
                        if (names.OriginalName.Name.Value != names.Name.QualifiedName.Name.Value)
                        {
                            if (!_translateAliases)
                            {
                                kind |= NodeKind.NameIsAlias;

                                // keep original (with original alias)
                                alias_container = (ILangElement)x.ContainingNamespace ?? this._file.Ast;
                                name = names.OriginalName;
                            }
                        }
                        else if (names.FallbackName != null)
                        {
                            // the name is actually not named ambiguosly, rename without namespace prefix
                            kind |= NodeKind.LocalIsUnqualified;
                        }
                    }
                }
                else
                {
                    // method
                    kind = NodeKind.Method;
                    // For method calls the candidate containing type names are computed from the
                    // receiver expression, so the method can be matched on each possible class.
                    membername = ToFullName(x.IsMemberOf);
                }

                _result = new NodeInfo(_file, alias_container, name.ToString(), x.NameSpan, kind, membername);
                return;
            }

            // When the caret is not on the call's name, the GetConstInfo helper may expose a
            // constant carried by the call; its span, kind and class names are reported as given.
            var constInfo = x.GetConstInfo();
            if (constInfo != null && IsIn(constInfo.Span))
            {
                _result = new NodeInfo(_file, null, constInfo.Name, constInfo.Span, constInfo.NodeType, constInfo.ClassNames);
                return;
            }

            // The GetTypeInfo helper may likewise expose a class name carried by the call, which
            // is reported as a class reference.
            var typeinfo = x.GetTypeInfo();
            if (typeinfo != null && IsIn(typeinfo.Span))
            {
                _result = new NodeInfo(_file, null, typeinfo.QualifiedName.ToString(), typeinfo.Span, NodeKind.Class);
            }
        }

        public override void VisitDirectStMtdCall(DirectStMtdCall x)
        {
            if (_result != null)
            {
                return;
            }

            // The hit test uses NameSpan, while the reported span is MethodName.Span. The method
            // is qualified with the type names derived from the target type, as in A::m().
            if (IsIn(x.NameSpan))
            {
                var names = ToFullName(x.TargetType);
                _result = new NodeInfo(_file, null, x.MethodName.Name.Value, x.MethodName.Span, NodeKind.Method, names);
                return;
            }

            base.VisitDirectStMtdCall(x);
        }

        public override void VisitAttribute(AttributeElement x)
        {
            // For an attribute recognised by IsDataProviderAttribute, the extracted name is
            // reported as a method of the current type. The attribute must sit inside a type,
            // because the name is qualified with TypeContext's name.
            if (_result == null && IsDataProviderAttribute(x, out var name) && IsIn(name.Span) && TypeContext != null)
            {
                _result = new NodeInfo(_file, null, name.Value, name.Span, NodeKind.Method, TypeContext.QualifiedName);
            }
            else
            {
                base.VisitAttribute(x);
            }
        }

        public override void VisitEchoStmt(EchoStmt x)
        {
            if (_result != null)
            {
                return;
            }

            // Only a real echo keyword gets a keyword hit; the arguments are still visited
            // afterwards, and later overrides return early if the keyword already matched.
            if (IsEchoKeyword(x))
            {
                var span = new Span(x.Span.Start, "echo".Length);
                if (IsIn(span))
                {
                    _result = new NodeInfo(_file, null, "echo", span, NodeKind.Statement);
                }

                base.VisitEchoStmt(x);
            }
            else
            {
                // HTML output blocks are not searched at all.
                if (!x.IsHtmlCode)
                {
                    base.VisitEchoStmt(x);
                }
            }
        }

        public override void VisitItemUse(ItemUse x)
        {
            // A caret in the index of an array access: a string key on $GLOBALS names a global
            // variable. For $GLOBALS['count'], the caret on the key yields Global "count" with the
            // literal's span.
            if (x.Index != null && IsIn(x.Index.Span))
            {
                // Requiring no IsMemberOf excludes a property access such as $o->GLOBALS['x'],
                // which is not the superglobal.
                if (x.Array is VarLikeConstructUse v2 && v2.IsMemberOf == null)
                {
                    if (x.Index is StringLiteral && x.Array is DirectVarUse && ((DirectVarUse)x.Array).VarName.Value == "GLOBALS")
                    {
                        var key = (StringLiteral)x.Index;

                        _result = new NodeInfo(_file, null, key.Value, key.Span, NodeKind.Global);
                        return;
                    }
                }

                // Any other index expression is searched normally; when the caret is outside the
                // index, only the array part is visited.
                x.Index.VisitMe(this);
            }
            else
            {
                x.Array.VisitMe(this);
            }
        }

        INodeInfo FindVariableNode(VariableName name, Span nameSpan)
        {
            // The search starts from the base visitor's current scope, unless IsGlobalVariable
            // already says the name refers to a global.
            var variableIsGlobal = this.IsGlobalVariable(name);
            var scope = this.LocalsScope;

            // need to find in which scope is the variable declared
            while (!variableIsGlobal)
            {
                // A closure that declares the name as a formal parameter owns it, and the result
                // is a local of that closure.
                if (scope is LambdaFunctionExpr closureScope)
                {
                    var actualParams = closureScope.Signature.FormalParams;
                    if (actualParams != null)
                    {
                        for (int i = 0; i < actualParams.Length; i++)
                        {
                            if (actualParams[i] != null && actualParams[i].Name.Name.Equals(name))
                            {
                                //we find actual param
                                return new NodeInfo(_file, scope, name.Value, nameSpan, NodeKind.Local);
                            }
                        }
                    }

                    // An arrow function sees its parent's variables automatically, so the walk
                    // always continues outward past it.
                    if (scope is ArrowFunctionExpr)
                    {
                        // skip use clause
                    }
                    else if (closureScope.UseParams == null || !closureScope.UseParams.Any(p => p != null && p.Name.Name == name))
                    {
                        // Not defined in the use clause and we reached a closure: it is a global variable
                        break;
                    }
                }
                else
                {
                    break;
                }

                // Example: in function f() { $x = 1; $g = function () use ($x) { return $x; }; },
                // the inner $x is found in the use clause. The walk moves to f, which is not a
                // closure, so it stops and reports a local of f.
                scope = ContextVisitor.ParentScope(scope);

                // reached without closure
                if (scope == null)
                {
                    // Running out of parents without stopping means the variable lives at file
                    // level, so it is reported as global.
                    variableIsGlobal = true;
                }
            }

            // in scope of a TypeDecl, it could be a FormalParam
            if (TypeContext != null && scope is INamedFunctionDeclaration fn)
            {
                // Inside a type, a name that matches a promoted constructor parameter of the final
                // function scope is reported as that property, not as a local.
                var ctorp = AstUtils.IndexOfConstructorProperty(fn, name);
                if (ctorp >= 0)
                {
                    var p = fn.Signature.FormalParams[ctorp];
                    var visibility = p.ConstructorPropertyFlags.Visibility() == PhpMemberAttributes.Private ? NodeKind.PrivateFieldNotMarkedReadOnly : NodeKind.None;
                    return new NodeInfo(_file, null, name.Value, nameSpan, NodeKind.Property | NodeKind.ReadOnlyField | visibility, NameUtils.FullTypeName(TypeContext));
                }
            }

            // Global results still carry the scope that was reached, which is null when the walk
            // ran off the top.
            var kind = variableIsGlobal ? NodeKind.Global : NodeKind.Local;
            return new NodeInfo(_file, scope, name.Value, nameSpan, kind);
        }

        public override void VisitDirectVarUse(DirectVarUse x)
        {
            if (_result != null)
            {
                return;
            }

            if (IsIn(x.NameSpan))
            {
                if (x.IsMemberOf == null)
                {
                    // $this is scoped to the enclosing type rather than to a function, so all its
                    // uses in one class group together.
                    if (x.VarName.IsThisVariableName)
                    {
                        _result = new NodeInfo(_file, TypeContext, x.VarName.Value, x.NameSpan, NodeKind.ThisVariable);
                    }
                    else if (x.VarName.IsAutoGlobal)
                    {
                        // super globals are in global scope
                        _result = new NodeInfo(_file, null, x.VarName.Value, x.NameSpan, NodeKind.Global);
                    }
                    else
                    {
                        // Any other variable without a receiver has its declaring scope worked out
                        // by FindVariableNode.
                        _result = FindVariableNode(x.VarName, x.NameSpan);
                        return;

                    }
                }
                else
                {
                    // $o->name is a property whose candidate owners are derived from the receiver
                    // expression.
                    _result = new NodeInfo(_file, null, x.VarName.Value, x.NameSpan, NodeKind.Property | NodeKind.ReadOnlyField, ToFullName(x.IsMemberOf));
                }
            }
            else
            {
                base.VisitDirectVarUse(x);
            }
        }

        public override void VisitIndirectVarUse(IndirectVarUse x)
        {
            // $$var*2 => could be $var
            if (x.VarNameEx is StringLiteral)
            {
                // ${'name'} with a constant string is treated as $name. A synthetic DirectVarUse
                // covering the whole indirect expression is built and run through the
                // direct-variable logic.
                VisitDirectVarUse(DirectVarUse.Create(x.Span, new VariableName(((StringLiteral)x.VarNameEx).Value)));
                return;
            }

            base.VisitIndirectVarUse(x);
        }

        public override void VisitStaticVarDecl(StaticVarDecl x)
        {
            // static $n declarations resolve through the same scope walk as uses of $n, so both
            // report the same scope.
            if (IsIn(x.NameSpan))
            {
                _result = FindVariableNode(x.Variable, x.NameSpan);
            }
            else
            {
                base.VisitStaticVarDecl(x);
            }
        }

        public override void VisitDirectStFldUse(DirectStFldUse x)
        {
            if (_result != null)
            {
                return;
            }

            if (IsIn(x.NameSpan))
            {
                // static field: writable if scope matches obviously.
                _result = new NodeInfo(_file, null, x.PropertyName.Value, x.NameSpan, NodeKind.Property | NodeKind.ReadOnlyField, ToFullName(x.TargetType));
            }
            else
            {
                base.VisitDirectStFldUse(x);
            }
        }

        public override void VisitPropertyDecl(PropertyDecl x)
        {
            if (_result != null)
            {
                return;
            }

            if (IsIn(x.Name.Span))
            {
                // Properties declared with a private modifier get the extra
                // PrivateFieldNotMarkedReadOnly flag.
                var isprivate = x.Modifiers.Visibility() == PhpMemberAttributes.Private;
                var visibility = isprivate ? NodeKind.PrivateFieldNotMarkedReadOnly : NodeKind.None;
                _result = new NodeInfo(_file, null, x.Name.Name.Value, x.Name.Span, NodeKind.Property | NodeKind.ReadOnlyField | visibility, NameUtils.FullTypeName(TypeContext));
            }
            else
            {
                base.VisitPropertyDecl(x);
            }
        }

        public override void VisitPropertyHookDecl(PropertyHookDecl x)
        {
            // Property hooks have their own doc blocks, searched with the hook as scope before the
            // hook body is visited.
            VisitPHPDoc(x.PHPDoc, x);

            base.VisitPropertyHookDecl(x);
        }

        public override void VisitFieldDecl(FieldDecl x)
        {
            if (_result != null)
            {
                return;
            }

            if (IsIn(x.NameSpan))
            {
                // Visibility comes from the enclosing field list's modifiers; a field not inside a
                // FieldDeclList is treated as non-private.
                var fieldList = x.ContainingElement as FieldDeclList;
                bool @private = fieldList != null && fieldList.Modifiers.Visibility() == PhpMemberAttributes.Private;
                var visibility = @private ? NodeKind.PrivateFieldNotMarkedReadOnly : NodeKind.None;
                _result = new NodeInfo(_file, null, x.Name.Value, x.NameSpan, NodeKind.Property | NodeKind.ReadOnlyField | visibility, NameUtils.FullTypeName(TypeContext));
            }
            else
            {
                base.VisitFieldDecl(x);
            }
        }

        public override void VisitFieldDeclList(FieldDeclList x)
        {
            // The list's doc block is searched with the containing type as scope. VisitPHPDoc then
            // treats it like a class doc: variable names match only @property tags, and @method
            // tags are also searched.
            VisitPHPDoc(x.PHPDoc, x.ContainingType);
            base.VisitFieldDeclList(x);
        }

        public override void VisitConstDeclList(ConstDeclList x)
        {
            // Constant lists follow the same rule as field lists, searching their doc block with
            // the containing type as scope.
            VisitPHPDoc(x.PHPDoc, x.ContainingType);
            base.VisitConstDeclList(x);
        }

        public override void VisitTraitsUse(TraitsUse x)
        {
            if (_result != null)
            {
                return;
            }

            // Handles adaptation blocks such as use T { T::m insteadof U; m as n; }, where each
            // adaptation is tested for member names, ignored types and alias names.
            if (x.TraitAdaptationBlock != null)
            {
                foreach (var adaptation in x.TraitAdaptationBlock.Adaptations)
                {
                    var typeref = adaptation.TraitMemberName.Item1;
                    var member = adaptation.TraitMemberName.Item2;

                    // TraitUse::Member
                    if (member.HasValue && IsIn(member.Span) && x.TraitsList.Length == 1)
                    {
                        // Trait member names are resolved only when exactly one trait is listed.
                        // The owner is the explicitly written trait, or otherwise that single
                        // trait, as in use T { m as n; }.
                        _result = new NodeInfo(_file, null, member.Name.Value, member.Span, NodeKind.Method, (typeref != null ? typeref.QualifiedName : x.TraitsList[0].QualifiedName).Value);
                        return;
                    }

                    // TraitUse::... insteadof Type
                    if (adaptation is TraitsUse.TraitAdaptationPrecedence precedence && precedence.IgnoredTypes != null)
                    {
                        // Each type after insteadof is reported as a class when the caret is on it
                        // and it carries a qualified name.
                        foreach (var type in precedence.IgnoredTypes)
                        {
                            if (IsIn(type.Span))
                            {
                                if (type.QualifiedName.HasValue)
                                {
                                    _result = new NodeInfo(_file, null, type.QualifiedName.Value.ToString(), type.Span, NodeKind.Class, NameUtils.FullTypeName(TypeContext));
                                    return;
                                }
                            }
                        }
                    }

                    // ... as [modifier] name
                    if (adaptation is TraitsUse.TraitAdaptationAlias alias)
                    {
                        if (IsIn(alias.NewName.Span))
                        {
                            // The new name introduced by "as" becomes a method of the using type,
                            // not of the trait.
                            _result = new NodeInfo(_file, null, alias.NewName.Name.Value, alias.NewName.Span, NodeKind.Method, NameUtils.FullTypeName(TypeContext));
                            return;
                        }
                    }
                }
            }

            base.VisitTraitsUse(x);

            // The trait-use doc block is searched only after the base visit.
            VisitPHPDoc(x.GetPHPDoc(), x);
        }

        public override void VisitGlobalConstDeclList(GlobalConstDeclList x)
        {
            // The doc block for global constants is searched with the declaration list as scope
            // before the constants themselves.
            VisitPHPDoc(x.PHPDoc, x);

            base.VisitGlobalConstDeclList(x);
        }

        public override void VisitForeachStmt(ForeachStmt x)
        {
            if (_result == null)
            {
                // The keyword is assumed to occupy the first seven characters of the statement
                // span.
                if (IsIn(new Span(x.Span.Start, "foreach".Length)))
                {
                    _result = new NodeInfo(_file, x, "foreach", new Span(x.Span.Start, "foreach".Length), NodeKind.Statement);
                    return;
                }
                else if (x.Body.IsColonBlock(Tokens.T_ENDFOREACH, out var span) && IsIn(span))
                {
                    _result = new NodeInfo(_file, x, "endforeach", span, NodeKind.Statement);
                    return;
                }
            }

            if (x.KeyVariable != null)
            {
                // Key and value targets are visited explicitly, either as a plain variable or as
                // list() destructuring, before the base visit.
                VisitElement(x.KeyVariable.Variable ?? (ILangElement)x.KeyVariable.List);
            }

            if (x.ValueVariable != null)
            {
                VisitElement(x.ValueVariable.Variable ?? (ILangElement)x.ValueVariable.List);
            }

            base.VisitForeachStmt(x);
        }

        public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
        {
            // search in use params
            if (x.UseParams != null && x.UseParams.Count != 0)
            {
                // A caret on a use-clause variable refers to the outer variable. It is resolved by
                // FindVariableNode with the visitor's scope as it is before the base visit enters
                // the closure.
                foreach (var p in x.UseParams)
                {
                    if (p != null)
                    {
                        if (IsIn(p.Name.Span))
                        {
                            _result = FindVariableNode(p.Name.Name, p.Name.Span);
                            return;
                        }
                    }
                }
            }

            // search in formal params
            // and inside the function
            base.VisitLambdaFunctionExpr(x);
        }

        public override void VisitUseStatement(UseStatement x)
        {
            if (IsIn(x.Span))
            {
                // Uses are only searched when the caret lies in the statement. The statement kind
                // decides the reported kind for every imported name, including each item of a
                // group use.
                var kind = this.AliasKindToNodeKind(x.Kind);
                foreach (var u in x.Uses)
                {
                    if (u is GroupUse groupUse)
                    {
                        foreach (var gitem in groupUse.Uses)
                        {
                            VisitSimpleUse(x, gitem, kind);
                        }
                    }
                    else
                    {
                        VisitSimpleUse(x, (SimpleUse)u, kind);
                    }
                }
            }

            // The base visit still runs after the names were checked.
            base.VisitUseStatement(x);
        }

        NodeKind AliasKindToNodeKind(AliasKind aliasKind)
        {
            switch (aliasKind)
            {
                case AliasKind.Type: return NodeKind.Class;
                case AliasKind.Function: return NodeKind.Function;
                case AliasKind.Constant: return NodeKind.Constant;
                // Only type, function and constant aliases map to node kinds; any other value
                // throws.
                default: throw new ArgumentException(null, nameof(aliasKind));
            }
        }

        void VisitSimpleUse(UseStatement stmt, SimpleUse use, NodeKind nodeKind)
        {
            // namespace's name
            if (IsIn(use.NameSpan))
            {
                // A caret on the imported name reports its full qualified name.
                _result = new NodeInfo(_file, null, use.QualifiedName.ToString(), use.NameSpan, nodeKind);
            }
            // optional alias
            if (IsIn(use.AliasSpan))
            {
                // Translating mode reports the imported declaration's name at the alias position;
                // otherwise the alias text itself is reported, scoped to the statement's namespace
                // or the file.
                if (_translateAliases)
                {
                    _result = new NodeInfo(_file, null, use.QualifiedName.ToString(), use.AliasSpan, nodeKind);
                }
                else
                {
                    //  retain the alias name in corresponding (staement's containing element) namespace
                    var alias_container = (ILangElement)stmt.ContainingNamespace ?? this._file.Ast;
                    _result = new NodeInfo(_file, alias_container, use.Alias.Name.Value, use.AliasSpan, nodeKind | NodeKind.NameIsAlias);
                }
            }
        }

        public override void VisitClassConstantDecl(ClassConstantDecl x)
        {
            if (_result != null)
            {
                return;
            }

            // Nothing inside a constant declaration outside the caret span is visited.
            if (IsIn(x.Span))
            {
                if (IsIn(x.NameSpan))
                {
                    var t = TypeContext;
                    // A class constant's declared name is qualified with the enclosing type's full
                    // name.
                    _result = new NodeInfo(_file, null, x.Name.Value, x.NameSpan, NodeKind.ClassConstant, NameUtils.FullTypeName(t));
                }
                else
                {
                    base.VisitClassConstantDecl(x);
                }
            }
        }

        public override void VisitEnumCaseDecl(EnumCaseDecl x)
        {
            if (_result != null)
            {
                return;
            }

            if (IsIn(x.Name.Span))
            {
                var t = TypeContext;
                // Enum cases are reported with the same kind as class constants, qualified with
                // the enum's full name.
                _result = new NodeInfo(_file, null, x.Name.Name.Value, x.Name.Span, NodeKind.ClassConstant, NameUtils.FullTypeName(t));
            }
            else
            {
                base.VisitEnumCaseDecl(x);
            }
        }

        public override void VisitDirectClassConstUse(DirectClassConstUse x)
        {
            if (_result != null)
            {
                return;
            }

            if (IsIn(x.NamePosition))
            {
                // A::C uses NamePosition for both the hit test and the result span, with the owner
                // derived from the target type.
                _result = new NodeInfo(_file, null, x.Name.Value, x.NamePosition, NodeKind.ClassConstant, ToFullName(x.TargetType));
            }
            else
            {
                base.VisitDirectClassConstUse(x);
            }
        }

        public override void VisitGlobalConstUse(GlobalConstUse x)
        {
            if (_result != null)
            {
                return;
            }

            // The whole use span is the hit area, since a constant use consists only of its name.
            if (IsIn(x.Span))
            {
                var qname = x.FullName.Name.QualifiedName;
                var kind = NodeKind.Constant;
                ILangElement alias_container = null;

                if (x.FullName.OriginalName.IsSimpleName)
                {
                    // Mirrors the function-call logic: a simple name differing from the resolved
                    // last segment came from a "use const" alias.
                    if (x.FullName.OriginalName.Name.Value != x.FullName.Name.QualifiedName.Name.Value)
                    {
                        if (!_translateAliases)
                        {
                            kind |= NodeKind.NameIsAlias;

                            // convert back to the original (in source code) name with its original alias
                            qname = x.FullName.OriginalName;
                            alias_container = (ILangElement)x.ContainingNamespace ?? this._file.Ast;
                        }
                    }
                    else if (x.FullName.FallbackName != null)
                    {
                        // the name is actually not named ambiguosly, rename without namespace prefix
                        if (!x.FullName.OriginalName.IsFullyQualifiedName)
                        {
                            kind |= NodeKind.LocalIsUnqualified;
                        }
                    }
                }

                _result = new NodeInfo(_file, alias_container, qname.ToString(), x.Span, kind);
            }
            else
            {
                base.VisitGlobalConstUse(x);
            }
        }

        public override void VisitPseudoConstUse(PseudoConstUse x)
        {
            if (_result == null && IsIn(x.Span))
            {
                // The reported name is rebuilt from the enum member name, upper-cased and wrapped
                // in double underscores; a member named Dir yields __DIR__.
                _result = new NodeInfo(_file, null, "__" + x.Type.ToString().ToUpperInvariant() + "__", x.Span, NodeKind.Constant);
            }
        }

        public override void VisitGlobalConstantDecl(GlobalConstantDecl x)
        {
            if (_result != null)
            {
                return;
            }

            if (IsIn(x.NameSpan))
            {
                // Global constant declarations are qualified with their namespace, like function
                // declarations.
                var name = NameUtils.MakeQualifiedName(new Name(x.Name.Value), x.ContainingNamespace);
                _result = new NodeInfo(_file, null, name.ToString(), x.NameSpan, NodeKind.Constant);
            }
            else
            {
                base.VisitGlobalConstantDecl(x);
            }
        }

        public override void VisitTryStmt(TryStmt x)
        {
            if (_result == null && IsIn(x.Span))
            {
                // Only the keyword itself is a hit; the rest of the try block is searched through
                // the base visit.
                if (IsIn(new Span(x.Span.Start, "try".Length)))
                {
                    _result = new NodeInfo(_file, x, "try", new Span(x.Span.Start, "try".Length), NodeKind.Statement);
                }
                else
                {
                    base.VisitTryStmt(x);
                }
            }
        }

        public override void VisitCatchItem(CatchItem x)
        {
            if (_result != null)
            {
                return;
            }

            if (IsIn(x.Span))
            {
                if (IsIn(new Span(x.Span.Start, "catch".Length)))
                {
                    // The catch keyword is reported with the containing element as its node, so
                    // catch and its try statement share an element.
                    _result = new NodeInfo(_file, x.ContainingElement, "catch", new Span(x.Span.Start, "catch".Length), NodeKind.Statement);
                }
                else
                {
                    base.VisitCatchItem(x);
                }
            }
        }

        public override void VisitFinallyItem(FinallyItem x)
        {
            if (_result != null)
            {
                return;
            }

            if (IsIn(x.Span))
            {
                if (IsIn(new Span(x.Span.Start, "finally".Length)))
                {
                    // finally is handled the same way, reported with the containing element as its
                    // node.
                    _result = new NodeInfo(_file, x.ContainingElement, "finally", new Span(x.Span.Start, "finally".Length), NodeKind.Statement);
                }
                else
                {
                    base.VisitFinallyItem(x);
                }
            }
        }

        public override void VisitLabelStmt(LabelStmt x)
        {
            if (_result != null)
            {
                return;
            }

            if (IsIn(x.LabelSpan))
            {
                // Labels are scoped to the current function or file scope, matching the goto
                // targets found in VisitGotoStmt.
                _result = new NodeInfo(_file, LocalsScope, x.Label, x.LabelSpan, NodeKind.Label);
            }
        }

        public override void VisitForStmt(ForStmt x)
        {
            if (_result == null)
            {
                // The value 3 is the length of "for".
                if (IsIn(new Span(x.Span.Start, 3)))
                {
                    _result = new NodeInfo(_file, x, "for", new Span(x.Span.Start, 3), NodeKind.Statement);
                }
                else if (x.Body.IsColonBlock(Tokens.T_ENDFOR, out var span) && IsIn(span))
                {
                    _result = new NodeInfo(_file, x, "endfor", span, NodeKind.Statement);
                }
            }

            base.VisitForStmt(x);
        }

        public override void VisitWhileStmt(WhileStmt x)
        {
            if (_result == null)
            {
                // WhileSpan gives the while keyword's position; for do-while loops it does not sit
                // at the start of the statement.
                if (IsIn(x.WhileSpan))
                {
                    _result = new NodeInfo(_file, x, "while", x.WhileSpan, NodeKind.Statement);
                }
                else if (x.Body.IsColonBlock(Tokens.T_ENDWHILE, out var span) && IsIn(span))
                {
                    _result = new NodeInfo(_file, x, "endwhile", span, NodeKind.Statement);
                }
                else if (x.LoopType == WhileStmt.Type.DoWhile)
                {
                    // A do-while loop's statement begins with "do", so that prefix is tested last.
                    if (IsIn(new Span(x.Span.Start, "do".Length)))
                    {
                        _result = new NodeInfo(_file, x, "do", new Span(x.Span.Start, "do".Length), NodeKind.Statement);
                    }
                }
            }

            base.VisitWhileStmt(x);
        }

        public override void VisitSwitchStmt(SwitchStmt x)
        {
            if (_result == null)
            {
                if (IsIn(new Span(x.Span.Start, "switch".Length)))
                {
                    _result = new NodeInfo(_file, x, "switch", new Span(x.Span.Start, "switch".Length), NodeKind.Statement);
                }
                else if (x.IsColonBlock(out var span) && IsIn(span))
                {
                    _result = new NodeInfo(_file, x, "endswitch", span, NodeKind.Statement);
                }
            }

            base.VisitSwitchStmt(x);
        }

        public override void VisitCaseItem(CaseItem x)
        {
            if (_result == null)
            {
                if (IsIn(new Span(x.Span.Start, "case".Length)))
                {
                    // case and default are reported with their containing element as the node, so
                    // all of a switch's keywords share an element.
                    _result = new NodeInfo(_file, x.ContainingElement, "case", new Span(x.Span.Start, "case".Length), NodeKind.Statement);
                }
            }

            base.VisitCaseItem(x);
        }

        public override void VisitDefaultItem(DefaultItem x)
        {
            if (_result == null)
            {
                if (IsIn(new Span(x.Span.Start, "default".Length)))
                {
                    _result = new NodeInfo(_file, x.ContainingElement, "default", new Span(x.Span.Start, "default".Length), NodeKind.Statement);
                }
            }

            base.VisitDefaultItem(x);
        }

        public override void VisitIfStmt(IfStmt x)
        {
            if (_result != null)
            {
                return;
            }

            foreach (var cond in x.Conditions)
            {
                // The first condition of the list is matched by reference against the first of the list
                // to choose "if"; later conditions with a condition are "elseif", and one
                // without is "else".
                string keyword = (object)cond == (object)x.Conditions[0] ? "if" : (cond.Condition != null ? "elseif" : "else");
                if (IsIn(new Span(cond.Span.Start, keyword.Length)))
                {
                    // find the whole elseif (it is a else { if {} } construct):
                    var transparent_if = x;
                    // else if is parsed as an else branch holding a nested IfStmt. The walk climbs
                    // to the outermost statement of that chain, so every keyword of the chain
                    // reports the same element. In if (a) {} else if (b) {}, the inner "if"
                    // reports the outer IfStmt.
                    while (transparent_if.ContainingElement is IfStmt parent_if && parent_if.HasElseBranch(out var parent_cond) && parent_cond.Statement == transparent_if)
                    {
                        transparent_if = parent_if;
                    }

                    _result = new NodeInfo(_file, transparent_if, keyword, new Span(cond.Span.Start, keyword.Length), NodeKind.Statement);
                    return;
                }

                // The alternative syntax closes with endif on the last branch, the one without a
                // further Else.
                if (cond.Else == null && cond.Statement.IsColonBlock(Tokens.T_ENDIF, out var span) && IsIn(span))
                {
                    _result = new NodeInfo(_file, x, "endif", span, NodeKind.Statement);
                    return;
                }
            }

            base.VisitIfStmt(x);
        }

        public override void VisitJumpStmt(JumpStmt x)
        {
            if (_result != null)
            {
                return;
            }

            if (IsIn(x.Span))
            {
                Span tspan;
                if (x.Type == JumpStmt.Types.Return)
                {
                    tspan = new Span(x.Span.Start, "return".Length);
                    if (IsIn(tspan))
                    {
                        // return is scoped to the current function, or the file root at top level.
                        _result = new NodeInfo(_file, LocalsScope ?? this.Ast, "return", tspan, NodeKind.Statement);
                    }
                }

                // The level comes from a literal argument such as break 2; without one it is 1,
                // and a level of 0 or less produces no break or continue result.
                var breakContinueLevels = x.Expression is LongIntLiteral li ? li.Value : 1;

                if (breakContinueLevels > 0)
                {
                    ILangElement targetLangElement = x;

                    if (x.Type == JumpStmt.Types.Break)
                    {
                        tspan = new Span(x.Span.Start, "break".Length);
                        if (IsIn(tspan))
                        {
                            // Each loop pass climbs to the next enclosing loop, switch or local
                            // scope. For break 2 inside a foreach inside a while: the counter goes
                            // 2 to 1 and the target becomes the foreach, then 1 to 0 and it
                            // becomes the while, and then the test fails.
                            for (; targetLangElement != null && breakContinueLevels-- > 0;
                                targetLangElement = FindContainingElement(targetLangElement.ContainingElement, e => e is ForStmt || e is WhileStmt || e is ForeachStmt || e is SwitchStmt || IsLocalScope(e))) ;
                            _result = new NodeInfo(_file, targetLangElement, "break", tspan, NodeKind.Statement);
                        }
                    }

                    if (x.Type == JumpStmt.Types.Continue)
                    {
                        tspan = new Span(x.Span.Start, "continue".Length);
                        if (IsIn(tspan))
                        {
                            // continue skips switch when counting levels.
                            for (; targetLangElement != null && breakContinueLevels-- > 0;
                                targetLangElement = FindContainingElement(targetLangElement.ContainingElement, e => e is ForStmt || e is WhileStmt || e is ForeachStmt || IsLocalScope(e))) ;
                            // A walk that ended on a function or other local scope has no loop
                            // target, so no result is set.
                            if (!IsLocalScope(targetLangElement))    // Continue should only refer to loops, not to any local scopes.
                            {
                                _result = new NodeInfo(_file, targetLangElement, "continue", tspan, NodeKind.Statement);
                            }
                        }
                    }
                }

                // Nested expressions of the jump are still searched.
                base.VisitJumpStmt(x);
            }
        }

        public override void VisitGotoStmt(GotoStmt x)
        {
            if (_result != null)
            {
                return;
            }

            if (IsIn(x.LabelName.Span))
            {
                // The span covers only the label's characters.
                var span = new Span(x.LabelName.Span.Start, x.LabelName.Name.Value.Length);
                _result = new NodeInfo(_file, LocalsScope, x.LabelName.Name.Value, span, NodeKind.Label);
            }
        }

        void VisitYieldEx(int position)
        {
            // Both yield and yield from are matched only on the five-character yield prefix at the
            // expression start.
            var span = new Span(position, "yield".Length);
            if (_result == null && IsIn(span))
            {
                _result = new NodeInfo(_file, LocalsScope, "yield", span, NodeKind.Statement);
            }
        }

        public override void VisitYieldEx(YieldEx x)
        {
            VisitYieldEx(x.Span.Start);
            base.VisitYieldEx(x);
        }

        public override void VisitYieldFromEx(YieldFromEx x)
        {
            VisitYieldEx(x.Span.Start);
            base.VisitYieldFromEx(x);
        }

        public override void VisitFunctionCall(FunctionCall x)
        {
            // Pure pass-through to the base visit.
            base.VisitFunctionCall(x);
        }

        public override void VisitPHPDocBlock(IDocBlock x)
        {
            if (x == null)
            {
                return;
            }

            // Doc blocks owned by type declarations or local scopes are searched by their owners'
            // overrides, so they are skipped here to avoid a second pass.
            if (x.ContainingElement.GetPHPDoc() == x && (x.ContainingElement is TypeDecl || IsLocalScope(x.ContainingElement)))
            {
                // phpdoc are visited during each parent element visit
                return;
            }

            // Any other doc block is searched with the current function or file scope as its
            // element.
            this.VisitPHPDoc(x, this.LocalsScope);
        }

        private void VisitPHPDoc(IDocBlock phpdoc, ILangElement element)
        {
            // Doc blocks outside the caret are skipped whole, and so are all blocks once a match
            // exists.
            if (_result != null || phpdoc == null || !IsIn(phpdoc.Span))
            {
                return;
            }

            foreach (var entry in phpdoc)
            {
                switch (entry)
                {
                    // Tags that pair a type with a $variable, excluding alias tags. The variable
                    // name is tested before the type names.
                    case TypeVarDescTag typeVarDescTag when typeVarDescTag is not TypeAliasTag:
                        {
                            // [?Type ]$variable
                            var varTag = typeVarDescTag.Variable;
                            var varSpan = varTag.Span;

                            // find in var name
                            if (IsIn(varSpan))
                            {
                                // @global names a global variable, regardless of the doc's owner.
                                if (entry is Renvilia.PHP.DocComments.Tags.GlobalTag)
                                {
                                    _result = new NodeInfo(_file, null, varTag.Name.Value, varSpan, NodeKind.Global);
                                    return;
                                }
                                else if (element is TypeDecl)
                                {
                                    if (entry is Renvilia.PHP.DocComments.Tags.PropertyTag)
                                    {
                                        // resolved earlier
                                        _result = new NodeInfo(_file, element, varTag.Name.Value, varSpan, NodeKind.Property | NodeKind.ReadOnlyField);
                                    }
                                }
                                else
                                {
                                    // find member is parameter, which is declared by PHPDoc instead of constructor signature,
                                    //  they are accessed the same, in tools as well
                                    if (this.TypeContext != null && element is INamedFunctionDeclaration fndecl && AstUtils.IndexOfConstructorProperty(fndecl, varTag.Name) >= 0 && entry is Renvilia.PHP.DocComments.Tags.ParamTag)
                                    {
                                        _result = new NodeInfo(_file, null, varTag.Name.Value, varSpan, NodeKind.Property | NodeKind.ReadOnlyField, NameUtils.FullTypeName(this.TypeContext));
                                        return;
                                    }

                                    // other doc variable is local scope variable:
                                    _result = new NodeInfo(_file, element, varTag.Name.Value, varSpan, element == null ? NodeKind.Global : NodeKind.Local);
                                }

                                return;
                            }

                            // find in type name
                            VisitTypeNames(typeVarDescTag.TypeName, typeVarDescTag.TypeNameSpan, element);
                        }
                        break;
                    case TypeAliasTag aliasTag:
                        {
                            // The alias identifier declares a type alias scoped to the owning
                            // element, or to the file when there is none.
                            if (IsIn(aliasTag.Identifier.Span))
                            {
                                _result = new NodeInfo(this._file, element ?? this._file.Ast, aliasTag.Identifier.Name.Value, aliasTag.Identifier.Span, NodeKind.Class | NodeKind.TypeAlias);
                                return;
                            }
                            else if (aliasTag is TypeImportTag importTag)
                            {
                                if (IsIn(importTag.ImportedFromSpan))
                                {
                                    VisitTypeNames(importTag.ImportedFrom, importTag.ImportedFromSpan, element);
                                    return;
                                }
                                else if (IsIn(importTag.ImportedTypeSpan))
                                {
                                    // The imported type is resolved by translating the source
                                    // class name through the current aliases and looking it up in
                                    // the project. The reported element is that class's
                                    // declaration.
                                    if (!string.IsNullOrEmpty(importTag.ImportedFrom))
                                    {
                                        NameUtils.TryTranslateAlias(NamingContext, QualifiedName.Parse(importTag.ImportedFrom, false), AliasKind.Type, out var from);

                                        var tclazz = Tables.GetClass(from);
                                        if (tclazz is ITypeNode tnode && tnode is INodeWithElement nwe)
                                        {
                                            _result = new NodeInfo(this._file, nwe.Element, importTag.ImportedType, importTag.ImportedTypeSpan, NodeKind.Class | NodeKind.TypeAlias);
                                            return;
                                        }

                                        // report, could not find @type-imported class
                                        if (!MergedTableNode<MergedClass, ITableType>.IsMerged(tclazz, out _) && !(tclazz is ITypeNode))
                                        {
                                            this.Logger?.Log(false, "Refactoring: '" + importTag.ImportedFrom + "' class could not be found.");
                                        }
                                    }

                                    return;
                                }
                            }

                        }
                        break;

                    case MethodRefTag methRef:
                        // A function name containing a colon is skipped, and the next tag is
                        // examined.
                        if (methRef.FunctionName.Name.Value.IndexOf(':') >= 0)
                        {
                            continue;    // syntax error
                        }

                        var ctx = element.LookupContainingElement<TypeDecl>();
                        // The method name is qualified with the enclosing type, and a hit needs
                        // such a type.
                        if (IsIn(methRef.FunctionName.Span) && ctx != null)
                        {
                            _result = new NodeInfo(_file, null, methRef.FunctionName.Name.Value, methRef.FunctionName.Span, NodeKind.Method, NameUtils.FullTypeName(ctx));
                            return;
                        }
                        break;

                    case SeeTag see:
                        // @see[<QualifiedName>][::[<variable or method>[()]]]

                        if (IsIn(see.TextSpan) && NameUtils.ResolveSymbolName(see, out var typename, out var membername, out var variable))
                        {
                            if (typename.HasValue && IsIn(typename.Span))
                            {
                                var tctx = TypeContext;
                                // A lone simple name in @see that matches a method of the current
                                // type is that method, not a class.
                                if (tctx != null && typename.QualifiedName.IsSimpleName && !membername.HasValue && variable.Name.Value == null)
                                {
                                    var m = tctx.Members.OfType<MethodDecl>().FirstOrDefault(x => x.Name.Name.Equals(typename.QualifiedName.Name));
                                    if (m != null)
                                    {
                                        _result = new NodeInfo(_file, null, typename.QualifiedName.ToString(), typename.Span, NodeKind.Method, tctx.QualifiedName);
                                        return;
                                    }
                                }

                                // Any other type part of @see goes through the normal type-name
                                // resolution.
                                VisitTypeName(typename);
                                return;
                            }

                            if (membername.HasValue && IsIn(membername.Span))
                            {
                                var naming = NamingContext;
                                var totype = ToFullName(typename.QualifiedName);
                                // The owner type is alias-translated against the current naming
                                // context before it is attached. A member with a type part may be
                                // a constant or a method; without a type part it is a function.
                                totype = totype.IsEmpty() ? totype : QualifiedName.TranslateAlias(totype, AliasKind.Type, naming.Aliases, naming.CurrentNamespace);

                                _result = new NodeInfo(_file, null, membername.QualifiedName.ToString(), membername.Span, typename.HasValue ? NodeKind.ClassConstant | NodeKind.Method : NodeKind.Function, totype);
                                return;
                            }

                            if (variable.Name.Value != null && IsIn(variable.Span) && typename.HasValue)
                            {
                                // A $variable after a type in @see is a property of that type.
                                _result = new NodeInfo(_file, null, variable.Name.Value, variable.Span, NodeKind.Property | NodeKind.ReadOnlyField, typename.QualifiedName);
                                return;
                            }
                        }
                        break;

                    case TraceTag trace:
                        if (trace.Expression != null)
                        {
                            // resolve "fn_parent::" in project:
                            trace.Expression.ContainingElement = phpdoc;
                            VisitElement(trace.Expression);
                        }
                        break;
                }
            }

            // @method tags are searched only in type-level docs, after all other tags.
            if (element is TypeDecl)
            {
                foreach (var entry in phpdoc)
                {
                    if (entry is MethodTag methodTag)
                    {
                        if (IsIn(methodTag.Span))
                        {
                            if (IsIn(methodTag.MethodNameSpan))
                            {
                                // A caret on the method name reports a method of the documented
                                // type.
                                _result = new NodeInfo(_file, null, methodTag.MethodName, methodTag.MethodNameSpan, NodeKind.Method, NameUtils.FullTypeName((TypeDecl)element));
                                return;
                            }
                            else
                            {
                                // Otherwise the return type and each parameter's type hint are
                                // searched.
                                VisitTypeNames(methodTag.TypeName, methodTag.TypeNameSpan, element);
                                foreach (var p in methodTag.Parameters)
                                {
                                    if (p != null && p.TypeHint != null && IsIn(p.TypeHint.Span))
                                    {
                                        this.VisitElement(p.TypeHint);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        bool VisitTypeNames(string tname, Span tspan, ILangElement scope)
        {
            // An empty name or an empty span gives nothing to parse.
            if (string.IsNullOrEmpty(tname) || tspan.Length <= 0)
                return false;

            if (IsIn(tspan))
            {
                // The scope must be set before parsing, because the parser calls back into
                // VisitTypeName and VisitIdentifier synchronously.
                this._current_phpdoc_scope = scope ?? this._file.Ast;

                // The parser builds nothing useful here; its return values are discarded, and hits
                // surface only through _result. The span passed in comes back as the offset
                // argument of each callback, to which relative positions are added.
                TypeNameParser.Parse<int, Span>(tname.AsSpan(), this, tspan, out var _);
                return true;
            }

            return false;
        }

        public override void VisitStringLiteral(StringLiteral x)
        {
            // Empty strings and literals away from the caret are ignored.
            if (_result != null || !IsIn(x.Span) || string.IsNullOrEmpty(x.Value))
            {
                return;
            }

            // TryResolveSymbol decides whether the string names a symbol of one of the listed
            // kinds; on success the owner names are derived from the resolved element.
            if (this.TryResolveSymbol(x, out var kind, out var element, NodeKind.Global | NodeKind.Local | NodeKind.ThisVariable | NodeKind.Function | NodeKind.Class | NodeKind.Constant | NodeKind.Label | NodeKind.Statement))
            {
                _result = new NodeInfo(_file, null, x.Value, x.Span, kind, ToFullName(element));
            }
            else
            {
                base.VisitStringLiteral(x);
            }
        }

        bool VisitTypeName(QualifiedNameRef qnameref)
        {
            var kind = NodeKind.Class;

            var name = qnameref.QualifiedName;
            // Names known to PHPDoc as built-in types are marked fully qualified, so they skip
            // namespace and alias resolution.
            if (name.IsSimpleName && PHPDoc.IsKnownType(name.Name.Value))
            {
                name = name.WithFullyQualified(true);
            }
            else if (name.IsSimpleName && !name.IsFullyQualifiedName)
            {
                // self and static resolve to the current type's full name with Span.Invalid;
                // outside a type there is no result, but the name still counts as handled.
                if (name.IsSelfClassName || name.IsStaticClassName)
                {
                    var tdecl = TypeContext;
                    if (tdecl != null)
                    {
                        _result = new NodeInfo(_file, null, NameUtils.FullTypeName(tdecl).ToString(), Span.Invalid, NodeKind.Class);
                    }
                    return true;
                }
                // parent resolves to the written base class, and to nothing when the type has no
                // base class.
                if (name.IsParentClassName)
                {
                    var tdecl = this.TypeContext;
                    if (tdecl != null && tdecl.BaseClass != null)
                    {
                        _result = new NodeInfo(_file, null, tdecl.BaseClass.ClassName.ToString(), Span.Invalid, NodeKind.Class);
                    }
                    return true;
                }

                // null, false and true in type positions are reported as constants.
                if (name == QualifiedName.Null || name == QualifiedName.False || name == QualifiedName.True)
                {
                    _result = new NodeInfo(_file, null, name.Name.Value, qnameref.Span, NodeKind.Constant);
                    return true;
                }

                // A template variable declared for the doc's scope is a type alias scoped to its
                // declaring element.
                if (_current_phpdoc_scope != null && TemplateTypeHelpers.TryGetTemplateVar(_current_phpdoc_scope, name.Name, out var tt))
                {
                    _result = new NodeInfo(_file, tt.Scope ?? this._file.Ast, name.Name.Value, qnameref.Span, NodeKind.Class | NodeKind.TypeAlias);
                    return true;
                }
            }

            ILangElement alias_container = null;
            // Fully qualified names skip alias translation. A translated alias is adopted when
            // translating or when it keeps the same last segment; otherwise the written alias is
            // kept and scoped.
            if (!name.IsFullyQualifiedName && NameUtils.TryTranslateAlias(NamingContext, name, AliasKind.Type, out var translated))
            {
                if (_translateAliases || name.Name.Value == translated.Name.Value)
                    name = translated;
                else
                {
                    kind |= NodeKind.NameIsAlias;
                    alias_container = (ILangElement)this.NamespaceContent ?? this._file.Ast;
                }
            }

            _result = new NodeInfo(_file, alias_container, name.ToString(), qnameref.Span, kind);
            return true;
        }

        #region TypeNameParser.Tokenizer.ITypeNameFactory

        bool VisitDocCommentType(int offset, Span identifier_span, ReadOnlySpan<char> identifier)
        {
            // Identifiers whose text length differs from their span length are skipped, so the
            // absolute span always covers exactly the identifier's characters.
            if (identifier_span.Length != identifier.Length)
            {
                return false;
            }

            // Example: a type string starting at offset 100 with an identifier at relative offset
            // 4 and length 3 gives the absolute span 104 to 107.
            var span = new Span(offset + identifier_span.Start, identifier_span.Length);

            // Names containing '-' or '.' are never treated as class names.
            return IsIn(span) && identifier.IndexOfAny('-', '.') < 0 && VisitTypeName(new QualifiedNameRef(span, QualifiedName.Parse(identifier, false)));
        }

        int ITypeNameFactory<int, Span>.Type(Span offset, Span identifier_span, ReadOnlySpan<char> identifier, int[] arguments)
        {
            // The return value is not used by VisitTypeNames; results flow only through _result.
            VisitDocCommentType(offset.Start, identifier_span, identifier);
            return 1;
        }

        int ITypeNameFactory<int, Span>.Callable(Span offset, Span identifier_span, ReadOnlySpan<char> identifier, NameElementPair<int>[] arguments, int returns)
        {
            VisitDocCommentType(offset.Start, identifier_span, identifier);
            return 1;
        }

        /// <summary>
        /// Composite shapes add nothing of their own, since their named parts were already reported
        /// through Type.
        /// </summary>
        int ITypeNameFactory<int, Span>.Array(Span arg, Span span, int element) => 0;

        int ITypeNameFactory<int, Span>.StructuredArray(Span arg, Span span, NameElementPair<int>[] items) => 0;

        int ITypeNameFactory<int, Span>.Object(Span offset, Span span, NameElementPair<int>[] items)
        {
            if (items != null)
            {
                for (int i = 0; i < items.Length; i++)
                {
                    var item = items[i];
                    var namespan = item.nameSpan;

                    // has name, show it's value
                    if (namespan.IsValid && !string.IsNullOrEmpty(item.name))
                    {
                        // we have a name, trim any quotes
                        var itemSpan = new Span(offset.Start + namespan.Start, namespan.Length);
                        // Names are trimmed of $, quotes and spaces for the reported name, while
                        // the span still covers the raw name. For object{'id': int}, 'id' becomes
                        // id, reported as a property of object.
                        var itemName = item.name.AsSpan().Trim("$'\" ".AsSpan()).ToString();

                        // find
                        if (IsIn(itemSpan))
                        {
                            _result = new NodeInfo(_file, null, itemName, itemSpan, NodeKind.Property | NodeKind.ReadOnlyField, QualifiedName.Object);
                            return 1;
                        }
                    }
                }
            }

            return 0;
        }

        int ITypeNameFactory<int, Span>.Nullable(Span arg, Span span, int element) => 0;

        int ITypeNameFactory<int, Span>.Negation(Span arg, Span span, int element) => 0;

        int ITypeNameFactory<int, Span>.Union(Span arg, int left, int right) => 0;

        int ITypeNameFactory<int, Span>.Intersection(Span arg, int left, int right) => 0;

        int ITypeNameFactory<int, Span>.Enclosed(Span arg, Span span, int element, bool isInParentheses) => 0;

        bool? ITypeNameFactory<int, Span>.EvaluateCondition(Span offset, ConditionOperation<int> operation)
        {
            // Condition identifiers are reported, and returning null leaves the condition
            // undecided for the parser.
            VisitIdentifier(operation.identifier, new Span(offset.Start + operation.identifierSpan.Start, operation.identifier.Length));
            return null;
        }

        void VisitIdentifier(ReadOnlySpan<char> identifier, Span identifier_span)
        {
            if (IsIn(identifier_span) && !identifier.IsEmpty)
            {
                // $param inside a doc condition is a local of the doc's owning function, or of the
                // current scope; the leading $ is dropped from the name.
                if (identifier[0] == '$')
                {
                    // variable
                    var scope = (this._current_phpdoc_scope as IFunctionDeclaration) ?? LocalsScope;
                    if (scope != null)
                    {
                        _result = new NodeInfo(_file, scope, identifier.Slice(1).ToString(), identifier_span, NodeKind.Local);
                    }
                }
                else if (_current_phpdoc_scope != null && TemplateTypeHelpers.TryGetTemplateVar(_current_phpdoc_scope, new Name(identifier.ToString()), out var tp))
                {
                    // Any other identifier is a template variable when the doc scope declares one;
                    // otherwise it is treated as a constant at file scope.
                    _result = new NodeInfo(_file, tp.Scope ?? this._file.Ast, identifier.ToString(), identifier_span, NodeKind.Class);
                }
                else
                {
                    // constant
                    _result = new NodeInfo(_file, this._file.Ast, identifier.ToString(), identifier_span, NodeKind.Constant);
                }
            }
        }

        int ITypeNameFactory<int, Span>.ConditionalReturn(Span offset, Span span, ConditionOperation<int> operation, bool? conditionResult, int @true, int @false)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.Literal(Span offset, Span span, ReadOnlySpan<char> value)
        {
            // String and numeric literals never name a symbol, so they are ignored.
            if (value.IsEmpty || value[0] == '"' || value[0] == '\'' || char.IsNumber(value[0]))
                return 0;

            var sep = value.IndexOf("::".AsSpan(), StringComparison.Ordinal);
            if (sep > 0)
            {
                // For Foo::BAR only the class part before :: is reported as a type; the span uses
                // the literal's relative start and the separator index as its length.
                this.VisitDocCommentType(offset.Start, new Span(span.Start, sep), value.Slice(0, sep));
            }

            return 0;
        }

        int ITypeNameFactory<int, Span>.TemplateType(Span arg, Span span, int type, int ancestor, ReadOnlySpan<char> templateTypeName, Span templateTypeNameSpan)
        {
            // Template type declarations produce no lookup result through this callback.
            return 0;
        }

        #endregion
    }
}
