/*
 * Answers type questions about PHP code for the editor: which classes an expression or type
 * reference denotes, whether members seen on two classes are the same one through inheritance or
 * trait use, and which base type declares a given field or constant. All class lookups go through
 * one class reference graph, passed to the constructor or obtained from the tables. Expression
 * types come from a locals table that is either already attached to the node or produced by
 * running routine analysis on demand. The member comparison carries a caller-owned set of visited
 * classes so that recursive walks over trait users end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
    /// <summary>
    /// Provides helper methods for analysis of high-level PHP types in a project.
    /// Whenever a lower level (Reflection) equivalent doesn't exist, use this helper class.
    /// </summary>
    public sealed class ProjectTypesHelper
    {
        /// <summary>
        /// Optional. Graph specifier to be used for processing.
        /// </summary>
        private readonly ClassRefGraph _graph;

        public ProjectTypesHelper(ITables tables, ClassRefGraph graph = null)
        {
            ExceptionUtils.ThrowIfNull(tables);
            // When no graph is passed, it is obtained from the tables; the null check on tables
            // runs first, so a null never reaches the graph lookup.
            _graph = graph ?? ClassRefGraph.Get(tables);
        }

        private ClassRefGraph.BaseTypesEnumerable EnumerateBaseTypes(QualifiedName type)
            => _graph.GetBaseTypes(type);

        /// <summary>
        /// Determinates the containing type of given expression.
        /// </summary>
        public QualifiedName[] GetTypeOf(ILangElement ast_context, Expression expression)
        {
            // A null expression skips every check and yields the empty array.
            if (expression != null)
            {
                // $this
                if (expression.IsLocalVarUse(VariableName.ThisVariableName))
                {
                    // $this names the type declaration enclosing the context node; outside any
                    // type declaration the code falls through to the inferred-type path below.
                    var type_decl = ast_context.LookupContainingElement<TypeDecl>();
                    if (type_decl != null)
                    {
                        return new[] { type_decl.QualifiedName };
                    }
                }

                // new E1()
                if (expression is NewEx newEx && newEx.ClassNameRef is INamedTypeRef named_type)
                {
                    // Only a named class is taken directly; new with an indirect or reserved class
                    // name is left to the inferred type below.
                    return new[] { named_type.ClassName };
                }

                // resolve by ex.TypeRef
                if (TryResolveLocalsTable(ast_context, out var locals))
                {
                    // The type stored on the expression is read as a mask in the locals table's
                    // type context; a void or any-type mask carries no class information, so the
                    // empty array results.
                    var tref = (TypeRefMask)expression.TypeInfoValue;
                    if (!tref.IsVoidOrAnyType)
                    {
                        // The mask is passed through the context's type-argument constraints
                        // before object types are read from it.
                        tref = locals.TypeRefContext.WithTypeArgumentsConstraints(tref);
                        var objects = locals.TypeRefContext.GetObjectTypes(tref);
                        if (objects.Any()) return objects.SelectQualifiedNames();
                        // When the mask says object but names no class, the generic object name is
                        // returned, so the caller still gets one entry.
                        if (locals.TypeRefContext.IsAnObject(tref)) return new[] { QualifiedName.Object };
                    }
                }
            }

            //
            return EmptyArray<QualifiedName>.Instance;
        }

        private static bool TryResolveLocalsTable(ILangElement node, out LocalsTable locals)
        {
            // A locals table already attached to the node is used as is; routine analysis runs
            // only when none is present.
            locals = node.Properties.GetProperty<LocalsTable>();

            if (locals == null)
            {
                var glob = node.LookupContainingElement<GlobalCode>();
                // Without an enclosing project container, locals stays null and the method reports
                // false.
                if (glob.GetProject() is IProjectContainer project)
                {
                    var analysis = project.Analysis;
                    var ctx = new Renvilia.PHP.Nodes.TypeRef.AnalysisContext()
                    {
                        Flags = Renvilia.PHP.Nodes.TypeRef.AnalysisContext.ContextFlags.EnableAnaliseLocalClassConstants
                    };
                    // Analysis covers the routine containing the node, with local class constant
                    // analysis enabled; the context is passed by ref so the call can update it.
                    locals = analysis.EnsureRoutineAnalysed(node.GetContainingRoutine(), ref ctx);
                }
            }

            return locals != null;
        }

        /// <summary>
        /// Determinates the class in which <paramref name="typeRef"/> is being referred.
        /// </summary>
        public QualifiedName GetTypeOf(ILangElement ast_context, TypeRef typeRef)
        {
            // Named references resolve directly, without needing the context node.
            if (typeRef is INamedTypeRef named)
                return named.ClassName;

            if (typeRef is IndirectTypeRef indirect)
            {
                var expr = indirect.ClassNameVar;
                // For an indirect name such as new $cls, the variable's type is inferred
                // bottom-up; only a single inferred type name is used, otherwise the empty name
                // below results.
                if (expr.TryInferType(out var inferedType, downtop: true) && inferedType.TryGetSingleTypeName(out var type))
                {
                    return type;
                }
            }
            else if (typeRef is ReservedTypeRef reserved)
            {
                if (reserved.Type == ReservedTypeRef.ReservedType.@self)
                {
                    var containingType = ast_context.LookupContainingElement<TypeDecl>();
                    if (containingType != null) return containingType.QualifiedName;
                }
                else if (reserved.Type == ReservedTypeRef.ReservedType.@static)
                {
                    // Both self and static map to the enclosing declaration here; static is not
                    // resolved to a subclass.
                    var containingType = ast_context.LookupContainingElement<TypeDecl>();
                    if (containingType != null) return containingType.QualifiedName;
                }
            }

            // Returned whenever the type cannot be determined, including parent references,
            // unresolved indirect names and self or static outside a type.
            return new QualifiedName(Name.EmptyBaseName);
        }

        /// <summary>
        /// Decides whether a member seen on class a and one on class b are the same: true when the
        /// names are equal, when castObjects is set and the graph says a is assignable from b, or
        /// when processTraits is set and a trait on either side is used, without aliasing
        /// methodName, by a class that matches the other side. Example: trait T used by class C;
        /// comparing T with C for method foo walks T's users, finds C and returns true unless C
        /// aliases foo from T.
        /// </summary>
        public bool IsSameMemberOf(HashSet<QualifiedName> processed_classes, QualifiedName a, QualifiedName b, Name? methodName, bool castObjects, bool processTraits)
        {
            // same class
            if (a == b) return true;

            // nothing to compare on
            if (b.IsEmpty() || a.IsEmpty()) return false;

            // processed_classes stops cycles in trait use; a class seen before under a, in any
            // branch, is not examined again and gives false, except that a is examined again
            // against each new user of b.
            if (processed_classes.Add(a))
            {
                // a <- b (a is inheritted from b)
                if (castObjects && _graph.IsAssignableFrom(a, b))
                {
                    return true;
                }

                if (processTraits)
                {
                    // examine traits of <a>
                    var a_node = _graph[a];
                    if (a_node.IsTrait)
                    {
                        foreach (var user in a_node.GetTraitUsers(_graph))
                        {
                            // A user that aliases the method from this trait no longer links the
                            // member; with no method name every user counts.
                            if (methodName == null || !TypeNodeHelpers.IsMethodAliased(user, a, methodName.Value, out _))
                            {
                                // Recursing from the user covers traits used by other traits,
                                // reaching the final class.
                                if (user.QualifiedName == b || this.IsSameMemberOf(processed_classes, user.QualifiedName, b, methodName, castObjects, processTraits: true))
                                {
                                    return true;
                                }
                            }
                        }
                    }

                    // examine traits of <b>
                    var b_node = _graph[b];
                    if (b_node.IsTrait)
                    {
                        foreach (var user in b_node.GetTraitUsers(_graph))
                        {
                            if (methodName == null || !TypeNodeHelpers.IsMethodAliased(user, b, methodName.Value, out _))
                            {
                                if (a == user.QualifiedName)
                                    return true;

                                // each user of b is walked once; a is released so it can be compared with it
                                if (processed_classes.Add(user.QualifiedName))
                                {
                                    // Removing a lets the recursive call examine a again against
                                    // this new user; the user itself stays in the set so it is not
                                    // walked twice.
                                    processed_classes.Remove(a);
                                    if (this.IsSameMemberOf(processed_classes, a, user.QualifiedName, methodName, castObjects, processTraits: true))
                                        return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// castObjects only switches trait processing; inheritance is always checked because
        /// castObjects: true is passed, and the visited set is rented from a pool for the call.
        /// </summary>
        public bool IsAssignable(QualifiedName a, QualifiedName b, bool castObjects)
        {
            using (HashSetPool<QualifiedName>.Scoped(out var set))
            {
                return this.IsSameMemberOf(set, a, b, null, castObjects: true, processTraits: castObjects);
            }
        }

        /// <summary>
        /// Determine base class of given type (for field or constant).
        /// </summary>
        QualifiedName FindBase(QualifiedName type, Func<ITableType, object> member_from_class)
        {
            ExceptionUtils.ThrowIfNull(member_from_class);

            // An empty type is returned unchanged, without touching the graph.
            if (type.IsEmpty()) return type;

            ClassRefNode iface = null;

            foreach (var reftype in EnumerateBaseTypes(type))
            {
                if (reftype != null && reftype.TypeInfo != null)
                {
                    // now ensure the member exists in that class
                    var member = member_from_class(reftype.TypeInfo);

                    if (member != null)
                    {
                        if (reftype.IsInterface)
                        {
                            // remember interface in
                            // class has priority over interface
                            iface = reftype;
                        }
                        else
                        {
                            type = reftype.QualifiedName;
                            iface = null;

                            // done when found private member declared in type
                            if (member is ITableTypeMember tailMember && tailMember.MemberAttributes.Visibility() == PhpMemberAttributes.Private)
                                break;
                        }
                    }
                }
            }

            return iface != null ? iface.QualifiedName : type;
        }

        /// <summary>
        /// Prototype lookup is delegated to the graph without extra processing.
        /// </summary>
        public IReadOnlyList<ITableTypeMember> TryFindPrototypes(QualifiedName type, Name methodName) => _graph.TryFindPrototypes(type, methodName);

        /// <summary>
        /// The field name is wrapped as a VariableName key; constants below use the same key type.
        /// </summary>
        public QualifiedName FindBaseWithField(QualifiedName type, string fieldName)
            => FindBase(type, t => t.GetField(new VariableName(fieldName)));

        public QualifiedName FindBaseWithConstant(QualifiedName type, string constName)
            => FindBase(type, t => t.GetConstant(new VariableName(constName)));
    }
}
