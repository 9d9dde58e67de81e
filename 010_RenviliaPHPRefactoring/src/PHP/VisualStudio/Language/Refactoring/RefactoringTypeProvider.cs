using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections.Generic;

#nullable enable

namespace PHP.VisualStudio.Language.Refactoring
{
    /// <summary>
    /// Implementation of <see cref="ITypeProvider"/> using Nodes tables and control flow analysis to get type information.
    /// </summary>
    public sealed class RefactoringTypeProvider : Renvilia.PHP.Refactoring.ITypeProvider
    {
        /// <summary>
        /// Graph with class hierachy for specific table instance.
        /// </summary>
        readonly ClassRefGraph _graph;

        /// <summary>
        /// Creates instance of <see cref="RefactoringTypeProvider"/>.
        /// </summary>
        /// <param name="tables">Tables needed to decode <see cref="Renvilia.PHP.Nodes.TypeRef.TypeRefMask"/>.</param>
        /// <param name="graph">Optional. Class reference graph or <B>null</B>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="tables"/> is <B>null</B>.</exception>
        public RefactoringTypeProvider(ITables tables, ClassRefGraph? graph = null)
        {
            ExceptionUtils.ThrowIfNull(tables);
            // When no graph is passed, the hierarchy is taken from the tables, so every lookup in
            // this provider reflects the same tables the caller supplied.
            _graph = graph ?? ClassRefGraph.Get(tables);
        }

        /// <summary>
        /// Enumerates all base types of given type.
        /// </summary>
        /// <param name="qname">Fully qualified name of type <i>t</i> (all namespaces have to be absolute).</param>
        /// <returns>Array with all base types from type <i>t</i> hierarchy (does not contains a type with empty <see cref="QualifiedName"/>).</returns>
        private ClassRefGraph.BaseTypesEnumerable EnumerateBaseTypes(QualifiedName qname)
        {
            return _graph.GetBaseTypes(qname);
        }

        /// <summary>
        /// Gets qualified names of types that are associated with specified expression.
        /// </summary>
        /// <param name="scope">Context element where expression occurs.</param>
        /// <param name="expression">Expression for which to resolve type.</param>
        /// <returns>Array of qualified names of all types directly instanced with by this expression or equal to some object.</returns>
        public QualifiedName[] GetTypeOf(ILangElement scope, Expression expression)
        {
            if (expression is not null)
            {
                // "$this" resolves to the enclosing type declaration; outside a class it falls
                // through to the general analysis below.
                if (expression.IsLocalVarUse(VariableName.ThisVariableName))
                {
                    TypeDecl? definingClass = scope.LookupContainingElement<TypeDecl>();
                    if (definingClass is not null)
                    {
                        return new[] { definingClass.QualifiedName };
                    }
                }
                // A "new" with a named class gives its type directly, without running any control
                // flow analysis.
                if (expression is NewEx n && n.ClassNameRef is INamedTypeRef nt)
                {
                    return new[] { nt.ClassName };
                }
                else if (TryResolveLocalsTable(scope, out var locals))
                {
                    // The type mask is only meaningful against the locals table of the routine
                    // that produced it, so both must come from the same scope.
                    TypeRefMask expressionType = (TypeRefMask)expression.TypeInfoValue;
                    // Void and "any" carry no usable class information, so they give an empty
                    // result rather than every known type.
                    if (!expressionType.IsVoidOrAnyType)
                    {
                        TypeRefContext.TypeRefEnumerable enumeratedTypes = locals.TypeRefContext.GetObjectTypes(expressionType);
                        if (System.Linq.Enumerable.Any(enumeratedTypes))
                        {
                            //return name of the class
                            return enumeratedTypes.SelectQualifiedNames();
                        }
                        else if (locals.TypeRefContext.IsAnObject(expressionType))
                        {
                            //returns generic 'Object' name (System.Object)
                            return new[] { QualifiedName.Object };
                        }
                    }
                }
            }
            // Null expressions and anything that cannot be resolved give an empty array, never
            // null.
            return EmptyArray<QualifiedName>.Instance;
        }

        /// <summary>
        /// Uses the locals table cached on the element when present; otherwise runs analysis of the
        /// containing routine. Returns false when no project can be found.
        /// </summary>
        static bool TryResolveLocalsTable(ILangElement element, out LocalsTable? locals)
        {
            locals = element.Properties.GetProperty<LocalsTable>();
            if (locals == null)
            {
                IProjectContainer? project = element.LookupContainingElement<GlobalCode>().GetProject();
                if (project != null)
                {
                    IProjectAnalysis analysis = project.Analysis;
                    IRoutine? routine = NodeHelpers.GetContainingRoutine(element);
                    // Each call builds a fresh context, so flags set by one analysis do not carry
                    // over to the next.
                    AnalysisContext analysisContext = new AnalysisContext { Flags = AnalysisContext.ContextFlags.ResolveRoutineLocals };
                    locals = analysis.EnsureRoutineAnalysed(routine, ref analysisContext);
                }
            }

            return locals != null;
        }


        public QualifiedName GetTypeOf(ILangElement scope, TypeRef typeref)
        {
            if (typeref is INamedTypeRef namedTypeRef)
            {
                return namedTypeRef.ClassName;
            }
            else if (typeref is IndirectTypeRef indirectTref)
            {
                // With throwOnCycle set, a cyclic inference throws instead of returning, which is
                // why the interface warns that this overload may throw.
                if (indirectTref.ClassNameVar.TryInferType(out AstExtension.InferedTypeProvider inferer, throwOnCycle: true))
                {
                    // Only a single inferred type name is accepted; several candidates fall
                    // through to the empty name.
                    if (inferer.TryGetSingleTypeName(out QualifiedName qname))
                    {
                        return qname;
                    }
                }
            }
            else if (typeref is ReservedTypeRef { Type: ReservedTypeRef.ReservedType.@static })
            {
                TypeDecl? selfType = scope.LookupContainingElement<TypeDecl>();
                if (selfType != null)
                {
                    return selfType.QualifiedName;
                }
            }
            // An empty name means "unknown"; IsSameMemberOf and FindBase treat it as a non-match
            // and a no-op.
            return new QualifiedName(Name.EmptyBaseName);
        }

        public bool IsSameMemberOf(HashSet<QualifiedName> visited, QualifiedName memberOf, QualifiedName typeHint, Name? methodName, bool traverseTypeHierarchy, bool traverseTraitUses)
        {
            // Equality is checked before the empty test, so two empty names still compare as the
            // same member.
            if (memberOf == typeHint)
            {
                return true;
            }
            if (SyntaxFacts.IsEmpty(typeHint) || SyntaxFacts.IsEmpty(memberOf))
            {
                return false;
            }
            // The visited set stops the recursion through trait users from looping on cyclic trait
            // use; a type already seen returns false, except that memberOf is examined again
            // against each new user of the type hint.
            if (visited.Add(memberOf))
            {
                if (traverseTypeHierarchy && _graph.IsAssignableFrom(memberOf, typeHint))
                {
                    return true;
                }
                if (traverseTraitUses)
                {
                    ClassRefNode node = _graph[memberOf];
                    if (node.IsTrait)
                    {
                        foreach (ITableType traitUser in node.GetTraitUsers(_graph))
                        {
                            // When the method is aliased in the user class it is reachable there
                            // only under another name, so that user cannot match under this name.
                            if (!methodName.HasValue || !TypeNodeHelpers.IsMethodAliased(traitUser, memberOf, methodName.Value, out _))
                            {
                                if (traitUser.QualifiedName == typeHint || IsSameMemberOf(visited, traitUser.QualifiedName, typeHint, methodName, traverseTypeHierarchy, true))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    // The reverse direction covers the case where the type hint, not the declaring
                    // type, is the trait.
                    ClassRefNode hintNode = _graph[typeHint];
                    if (hintNode.IsTrait)
                    {
                        foreach (ITableType traitUser in hintNode.GetTraitUsers(_graph))
                        {
                            if (!methodName.HasValue || !TypeNodeHelpers.IsMethodAliased(traitUser, typeHint, methodName.Value, out _))
                            {
                                if (memberOf == traitUser.QualifiedName)
                                {
                                    return true;
                                }
                                // each user of the type hint is walked once; memberOf is released so it can be compared with it
                                if (visited.Add(traitUser.QualifiedName))
                                {
                                    visited.Remove(memberOf);
                                    if (IsSameMemberOf(visited, memberOf, traitUser.QualifiedName, methodName, traverseTypeHierarchy, true))
                                    {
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

        /// <summary>
        /// Traverses type hierarchies of two types detecting whether they are the same.
        /// </summary>
        /// <param name="nameExpected">Expected name of type.</param>
        /// <param name="nameKnown">Known name of type.</param>
        /// <param name="traverseTraitUses">Whether the traversal should detect usages of <i>nameExpected/nameKnown</i> within a trait (and whether actual usage is possible for known).</param>
        /// <returns>If types with both names are the same type.</returns>
        public bool IsAssignable(QualifiedName nameExpected, QualifiedName nameKnown, bool traverseTraitUses)
        {
            // The pooled set is returned when the scope ends, so it must not be kept past this
            // call.
            using var _ = HashSetPool<QualifiedName>.Scoped(out HashSet<QualifiedName>? visited);

            return IsSameMemberOf(visited, nameExpected, nameKnown, null, true, traverseTraitUses);
        }

        /// <summary>
        /// Moves upwards type <paramref name="typename"/> in hierarchy to find declaration of given member.
        /// </summary>
        /// <param name="typename">Fully qualified name of type <i>t</i>.</param>
        /// <param name="memberFunc">Function returning member for given type.</param>
        /// <returns>Shallowest type in hierarchy below <paramref name="typename"/> containing specified member; otherwise <paramref name="typename"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="memberFunc"/> is <B>null</B>.</exception>
        /// <remarks>
        /// A private member is resolved as a dead end.
        /// </remarks>
        private QualifiedName FindBase(QualifiedName typename, Func<ITableType, object?> memberFunc)
        {
            ExceptionUtils.ThrowIfNull(memberFunc);

            // An empty name has no hierarchy; it is returned unchanged, matching the "not found"
            // result.
            if (NameUtils.IsEmpty(typename))
            {
                return typename;
            }

            ClassRefNode? possibleResult = null;
            ClassRefGraph.BaseTypesEnumerator enumerator = EnumerateBaseTypes(typename).GetEnumerator();
            // do/while reads Current before the first MoveNext, so the enumerator is assumed to
            // start on typename itself.
            do
            {
                ClassRefNode node = enumerator.Current;
                object? teated = node.TypeInfo is null ? null : memberFunc(node.TypeInfo);
                if (teated is not null)
                {
                    // A match in an interface is kept only as a fallback; any later class match
                    // clears it, because a class declaration takes precedence.
                    if (node.IsInterface)
                    {
                        possibleResult = node;
                    }
                    else
                    {
                        typename = node.QualifiedName;
                        possibleResult = null;
                        // A private member is not inherited further, so the search stops at the
                        // class that declares it.
                        if (teated is ITableTypeMember member && member.MemberAttributes.Visibility() == PhpMemberAttributes.Private)
                        {
                            // private member dead end
                            break;
                        }
                    }
                }
            } while (enumerator.MoveNext());
            // An interface is returned only when no class declared the member after it in the
            // walk.
            if (possibleResult is not null)
            {
                return possibleResult.QualifiedName;
            }
            return typename;
        }

        /// <summary>
        /// Traverses enclosing type <i>t</i> recursively while <i>t</i> contains given prototype <i>p</i>.
        /// </summary>
        /// <param name="typeName">Fully qualified name of type of which to find prototypes.</param>
        /// <param name="methodName">Name of method to be found as prototype.</param>
        /// <returns>Prototypes or <B>null</B> if none were found or arguments were invalid.</returns>
        public IReadOnlyList<ITableTypeMember>? TryFindPrototypes(QualifiedName typeName, Name methodName)
        {
            return _graph.TryFindPrototypes(typeName, methodName);
        }

        public QualifiedName FindBaseWithField(QualifiedName typename, string fieldName)
        {
            return FindBase(typename, t => t.GetField(new VariableName(fieldName)));
        }

        public QualifiedName FindBaseWithConstant(QualifiedName typename, string constName)
        {
            return FindBase(typename, t => t.GetConstant(new VariableName(constName)));
        }
    }
}
