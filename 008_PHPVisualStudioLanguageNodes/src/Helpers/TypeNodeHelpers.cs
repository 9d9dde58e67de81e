/*
 * Extension helpers over PHP type nodes that follow alias chains, build a declaration header such
 * as "final class Foo extends Bar implements A, B", and build name specs for generic traits. Most
 * of the code works out which methods, fields and constants a type gets from the traits it uses.
 * TraverseTraitMembers visits each trait named in a use clause once per shared visited set,
 * expands merged declarations, and asks GetTraitUseSpec for the trait's name spec from the
 * clause's doc block. It then folds each trait node into an accumulator through a delegate. Method
 * lookups apply the clause's adaptation rules, meaning insteadof hiding and as aliasing, which
 * TraitAdaptation parses once per block and caches on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.ControlFlow;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
    public static class TypeNodeHelpers
    {
        /// <summary>
        /// The node an aliased type node stands for (following aliases of aliases); the node itself otherwise.
        /// </summary>
        public static ITypeNode Original(this ITypeNode node)
        {
            // The loop stops when there is no original or when a node names itself as its
            // original.
            while (node is IAliasedTypeNode aliased && aliased.Original != null && aliased.Original != node)
            {
                node = aliased.Original;
            }

            return node;
        }

        /// <summary>
        /// The node an aliased node stands for (following aliases of aliases); the node itself otherwise.
        /// </summary>
        public static INode Original(this INode node)
        {
            // Same walk as the type-node overload, for any aliased node.
            while (node is IAliasedNode aliased && aliased.Original != null && aliased.Original != node)
            {
                node = aliased.Original;
            }

            return node;
        }

        public static string HeaderString(this ITypeNode tnode, bool fullyQualified, bool includeInheritence, bool includeTypeArguments = false, NamingContext naming = null, Renvilia.PHP.Nodes.TypeRef.ICallSiteContext callSiteContext = null)
        {
            string str;
            // Flags are tested in the order class, interface, trait, enum, so the first match
            // picks the keyword; for a class, abstract is checked before final. If none matches,
            // str stays null and Append(null) adds nothing, so the text begins with the space
            // before the name.
            if (tnode.IsClass)
            {
                if (tnode.IsAbstract)
                {
                    str = "abstract class";
                }
                else if (tnode.IsFinal)
                {
                    str = "final class";
                }
                else
                {
                    str = "class";
                }
            }
            else if (tnode.IsInterface)
            {
                str = "interface";
            }
            else if (tnode.IsTrait)
            {
                str = "trait";
            }
            else if (tnode.IsEnum)
            {
                str = "enum";
            }
            else
            {
                str = null;
            }

            // When fullyQualified is false only the last segment of the name is used, e.g. Foo
            // instead of the full namespace path.
            var qname = fullyQualified
                ? tnode.QualifiedName.ToString()
                : tnode.QualifiedName.Name.Value;

            //
            var sb = StringBuilderPool.Allocate();
            // The builder comes from a pool and goes back through GetStringAndFree at the end, so
            // every path must reach that call.
            sb.Append(str);
            sb.Append(' ');
            sb.Append(qname);

            if (includeTypeArguments)
            {
                // Type arguments are written right after the name, before any extends or
                // implements clause.
                FunctionHelpers.TemplateArgString(sb, tnode.TypeArguments, naming, callSiteContext);
            }

            if (includeInheritence)
            {
                // An extends clause for a base class is written only for classes; the name is
                // shortened through the naming context.
                if ((tnode.BaseClassName.HasValue)
                    && tnode.IsClass)
                {
                    sb.Append(" extends ");
                    sb.Append(NameUtils.ToShortString(tnode.BaseClassName.QualifiedName, AliasKind.Type, naming));
                }


                var classImplements = tnode.Implements;
                if (classImplements.Length > 0)
                {
                    sb.Append(tnode.IsInterface ? " extends " : " implements ");
                    // The static lambda gets the naming context as a state argument instead of
                    // capturing it.
                    sb.AppendJoin(", ", classImplements.SelectToArray(
                        static (gq, _naming) => NameUtils.ToShortString(gq.QualifiedName, AliasKind.Type, _naming),
                        naming));
                }
            }

            //
            return sb.GetStringAndFree();
        }

        /// <summary>
        /// Gets <see cref="QualifiedNameSpec"/> representing type name for trait extending.
        /// For open genric types an extended definition is added.
        /// </summary>
        public static QualifiedNameSpec GetQualifiedNameSpec(this ITypeNode tnode)
        {
            // The argument is checked explicitly because this is an extension method and can be
            // called on a null reference.
            if (tnode == null)
            {
                throw new ArgumentNullException(nameof(tnode));
            }

            // A spec is built only when at least one type argument is a template argument. For Foo
            // with arguments [T, int], where T is a template, the text is Foo's qualified name
            // followed by "<T>".
            var typeargs = tnode.TypeArguments;
            if (typeargs.Length != 0)
            {
                // check typeargs if they contain any template types and create a specification

                var sb = StringBuilderPool.Allocate();
                // The qualified name goes into the builder first; the angle-bracket list is
                // appended after it.
                NameUtils.AppendQualifiedName(sb, tnode.QualifiedName);

                sb.Append('<');

                // c counts the template arguments written so far, so a comma goes only between
                // them and never before the first.
                int c = 0;
                for (int i = 0; i < typeargs.Length; i++)
                {
                    var ta = typeargs[i];
                    if (ta.IsTemplateTypeArgument)
                    {
                        if (c++ != 0) sb.Append(',');
                        sb.Append(ta.Name.Value);
                    }
                }

                sb.Append('>');

                // The builder is freed before c is tested, so it is returned to the pool even when
                // no template argument was found and the text is discarded.
                var spec = sb.GetStringAndFree();
                if (c != 0)
                {
                    return new QualifiedNameSpec(tnode.QualifiedName, spec);
                }
            }

            //
            return new QualifiedNameSpec(tnode.QualifiedName);
        }

        /// <summary>
        /// Wraps each trait method lazily through AsNode, one at a time as the caller enumerates.
        /// </summary>
        public static IEnumerable<IMethodNode> SelectAsNode(this IList<TraitMethod> enumerable)
        {
            for (int i = 0; i < enumerable.Count; i++)
                yield return enumerable[i].AsNode();
        }

        /// <summary>
        /// Checks the insteadof rules of use clauses from index start to the end. Clauses before
        /// start are not consulted.
        /// </summary>
        static bool IsHidden(List<TraitUseMeta> tuses, int start, QualifiedName qname, Name name)
        {
            for (int i = start; i < tuses.Count; i++)
            {
                if (tuses[i].Adaptation.IsHidden(qname, name))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Takes the trait's name spec from the use clause's doc block. When that gives no type
        /// spec, the HasFactory trait is special-cased and given the model factory resolved for the
        /// containing class as its type argument.
        /// </summary>
        static QualifiedNameSpec GetTraitUseSpec(IDocBlock docBlock, QualifiedName tdeclName, QualifiedName classOfExpression, ITables tables)
        {
            var spec = PHPDoc.GetTraitUseSpec(docBlock, tdeclName);
            if (spec.TypeSpec == null)
            {
                // HACK: Laravel's HasFactory trait? -> we need to override information
                if (spec.QualifiedName == LaravelFrameworkExtensions.s_Illuminate_Database_Eloquent_Factories_HasFactory)
                {
                    // ResolveModelFactory<Model>
                    var modelFactory = LaravelFrameworkExtensions.ResolveModelFactory(tables, classOfExpression);
                    // The override applies only when the factory name is non-empty and a class of
                    // that name exists in the tables; otherwise the plain spec is returned.
                    if (!string.IsNullOrEmpty(modelFactory.Name.Value) && tables.GetClass(modelFactory) != null)
                    {
                        // override the getQualifiedName
                        spec = new QualifiedNameSpec(spec.QualifiedName,
                            LaravelFrameworkExtensions.s_Illuminate_Database_Eloquent_Factories_HasFactory.ToFQNString() + "<" + modelFactory.ToFQNString() + ">");
                    }
                }
            }

            //
            return spec;
        }

        /// <summary>
        /// Ensures method from trait is included with possible appropriate aliasing (modifier furthen down the hierarchy, its occlusion)
        /// </summary>
        public static IEnumerable<TraitMethod> EnumerateTraitMethods(ITables tables, HashSet<QualifiedName> visited, ITypeNode containingType, TraitsUse[] tuses)
        {
            // One list of methods is reused for every use clause. Metadata for all clauses is
            // built before the loop, because hiding for clause i also looks at the clauses after
            // it.
            var methodsScope = ListPool<NodeMethod>.Scoped(out var methods);

            var tusesmetaScope = ListPool<TraitUseMeta>.Scoped(out var tusesmeta);
            for (int c = 0; c < tuses.Length; c++)
            {
                tusesmeta.Add(new TraitUseMeta(tuses[c]));
            }

            for (int i = 0; i < tuses.Length; i++)
            {
                var tuse = tuses[i];
                var meta = tusesmeta[i];

                // Cleared for each clause because the traversal appends to the list it is given.
                methods.Clear();

                // The fold lambda adds every method of each trait, together with that trait node
                // and its spec. When the node supports it, the visited-aware GetMethods is used;
                // otherwise the node's own Methods.
                TraverseTraitMembers(methods, 0, tables, visited, tuse.TraitsList, meta.DocBlock, containingType.QualifiedName, (result, _arg, _nodeQN, _node, _visited) =>
                    {
                        NodeMethod.SelectTo(result, _nodeQN, _node,
                            _node is ITypeNodeEx tex ? tex.GetMethods(_visited, TypeMemberFilter.All) : _node.Methods);
                        return result;
                    });

                //
                foreach (var mtuple in methods)
                {
                    var m = mtuple.method;

                    // ensure the method is not hidden & is correctly aliased (or not hidden)
                    meta.Adaptation.IsAliased(m.MemberOf, m.MemberName, out var alias);
                    // A method is kept if an as rule covers it, or if no insteadof rule in this or
                    // a later clause hides it for its trait. For "use A, B { B::foo insteadof A;
                    // }" the pair (A, foo) is hidden, so A::foo is skipped and B::foo is kept.
                    if (alias != null || IsHidden(tusesmeta, i, m.MemberOf, m.MemberName) == false)
                    {
                        // The first entry carries the alias's new name and modifier, if any. When
                        // the alias gives a different name, a second entry under the original name
                        // follows, so "foo as bar" yields both bar and foo. "foo as protected"
                        // yields only foo, now protected.
                        yield return TraitMethod.Create(tuse, m, containingType, mtuple.tnode, mtuple.tnodeQN, alias);
                        if (alias != null)
                        {
                            if (alias.NewName.HasValue)
                            {
                                if (alias.NewName.Name.Equals(m.Name) == false)
                                {
                                    yield return TraitMethod.Create(tuse, m, containingType, mtuple.tnode, mtuple.tnodeQN, null);
                                }
                            }
                        }

                        // Cleared so the out value of one method cannot carry over to the next
                        // iteration.
                        alias = null;
                    }
                }
            }

            //
            methodsScope.Dispose();
            tusesmetaScope.Dispose();
        }

        /// <summary>
        /// Returns first method 
        /// </summary>
        public static ITableFunction FindTraitMethod(ITables tables, HashSet<QualifiedName> visited, ITypeNode containingType, TraitsUse[] tuses, Name name)
        {
            // Returns null when there are no tables or no use clauses. Otherwise it returns the
            // first method named name found in the clauses, in order, wrapped as the using class
            // sees it.
            if (tables == null)
            {
                return null;
            }

            if (tuses.Length == 0) return null;

            using var scope = ListPool<TraitUseMeta>.Scoped(out var tusesmeta);
            for (int c = 0; c < tuses.Length; c++)
            {
                tusesmeta.Add(new TraitUseMeta(tuses[c]));
            }

            for (int i = 0; i < tuses.Length; i++)
            {
                var traitslist = tuses[i].TraitsList;
                var meta = tusesmeta[i];

                // If name is the new name given by an as rule, the search switches to the trait
                // member it aliases. The replaced name stays in effect for the clauses after this
                // one.
                if (meta.Adaptation.IsAlias(name, out var alias))
                {
                    name = alias.TraitMemberName.Item2.Name;

                    if (alias.TraitMemberName.Item1 != null)
                    {
                        // When the alias names a trait and the clause lists several traits, the
                        // search is narrowed to that one trait. A clause with a single trait keeps
                        // its list.
                        traitslist = traitslist.Length != 1 ? [alias.TraitMemberName.Item1] : traitslist;
                    }
                }

                // The accumulator starts with no method, and arg packs the clause index, the name,
                // all clause metadata and the alias. Because EnumerateMembers stops updating once
                // a method is set, the first trait that supplies one wins.
                var tuple = TraverseTraitMembers((QualifiedNameSpec.Empty, (ITypeNode)null, (ITableFunction)null), (i, name, tusesmeta, alias),
                    tables,
                    visited, traitslist, meta.DocBlock, containingType.QualifiedName,
                    EnumerateMembers);

                var m = tuple.Item3;
                if (m != null)
                {
                    // ensure the method is not hidden & is correctly aliased (or not hidden)
                    meta.Adaptation.IsAliased(tuple.Item2.QualifiedName, name, out alias);

                    // The alias is looked up again for the trait that actually supplied the
                    // method. The result is returned even if CreateAsNode gives null, without
                    // trying later clauses.
                    return TraitMethod.CreateAsNode(tuses[i], m, containingType, tuple.Item2, tuple.Item1, alias);
                }
            }

            return null;
        }

        static (QualifiedNameSpec, ITypeNode, ITableFunction) EnumerateMembers((QualifiedNameSpec, ITypeNode, ITableFunction) result, (int, Name, List<TraitUseMeta>, TraitsUse.TraitAdaptationAlias) arg, QualifiedNameSpec _nodeQN, ITypeNode _node, HashSet<QualifiedName> _visited)
        {
            // Once a method has been found, later traits are ignored. A trait is searched only if
            // no insteadof rule from this or a later clause hides the name for it, or if the alias
            // gives a new name. GetMethod may return null, so the next trait is still tried.
            if (result.Item3 == null)
            {
                // is hidden
                if (!IsHidden(arg.Item3, arg.Item1, _node.QualifiedName, arg.Item2)
                    || (arg.Item4 != null && arg.Item4.NewName.HasValue))   // not hidden or aliased
                {
                    result = (_nodeQN, _node, _node.GetMethod(arg.Item2, _visited));
                }
            }

            //
            return result;
        }

        /// <summary>
        /// Gets whether the member is hidden or has been aliased into new member.
        /// </summary>
        public static bool IsMethodAliased(ITableType tnode, QualifiedName ownerName, Name name, out Name aliased)
        {
            // Looks through the type's trait use clauses. The first as rule for (ownerName, name)
            // that gives a new name decides, and the method returns true only when that name
            // differs from name. With an empty name, no trait contract or no such rule, aliased is
            // name and the result is false.
            if (!name.IsEmpty() && tnode.TryGetNodeContract<ITableTypeWithTraits>(out var traitUser))
            {
                foreach (var tuse in traitUser.Traits)
                {
                    var meta = TraitAdaptation.GetOrCreate(tuse.TraitAdaptationBlock);

                    if (meta.IsAliased(ownerName, name, out var alias))
                    {
                        if (alias.NewName.HasValue)
                        {
                            aliased = alias.NewName.Name;
                            return aliased != name;
                        }
                    }
                }
            }

            //
            aliased = name;
            return false;
        }

        /// <summary>
        /// Common shape of the array overloads that enumerate trait methods, fields and constants,
        /// so callers can pass any of them.
        /// </summary>
        public delegate IEnumerable<T> TraitMembersEnumeratorDelegate<out T>(ITables tables, HashSet<QualifiedName> visited, ITypeNode containingType, TraitsUse[] tuses);

        /// <summary>
        /// Enumerates fields of the used traits, each wrapped with the containing type's aliasing information.
        /// </summary>
        public static IEnumerable<IFieldNode> EnumerateTraitFields(ITables tables, HashSet<QualifiedName> visited, ITypeNode containingType, TraitsUse[] tuses)
        {
            // Results from each clause are chained. Because visited is shared, a trait that
            // appears in two clauses contributes only on its first appearance.
            var result = Enumerable.Empty<IFieldNode>();

            for (int i = 0; i < tuses.Length; i++)
            {
                result = result.ConcatSafe(EnumerateTraitFields(tables, visited, containingType, tuses[i]));
            }

            //
            return result;
        }

        /// <summary>
        /// Enumerates fields of the used traits, each wrapped with the containing type's aliasing information.
        /// </summary>
        public static IEnumerable<IFieldNode> EnumerateTraitFields(ITables tables, HashSet<QualifiedName> visited, ITypeNode containingType, TraitsUse tuse)
        {
            // The containing type is passed as arg so the fold lambda can wrap fields with it;
            // each clause's own doc block supplies the trait spec.
            return TraverseTraitMembers(Enumerable.Empty<IFieldNode>(), containingType, tables, visited,
                tuse.TraitsList, tuse.GetPHPDoc(), containingType.QualifiedName,
                (result, _containingType, _nodeQN, _node, _visited) =>
                {
                    // Unlike the method path, the trait node is first resolved through its alias
                    // chain before the visited-aware GetFields is tried.
                    var nodeFields = _node.Original() is ITypeNodeEx tex ? tex.GetFields(_visited, TypeMemberFilter.All) : _node.Fields;

                    // A sequence not known to be empty can still hold nothing, so it is copied and
                    // the count is checked again before wrapping.
                    if (nodeFields.IsEmptyForSure() == false)
                    {
                        var fields = new List<IFieldNode>(nodeFields);

                        if (fields.Count != 0)   // only if there're some members
                        {
                            // wrap each field with alias info
                            for (int j = 0; j < fields.Count; j++)
                            {
                                // Each field is wrapped with the using class, the trait node, the
                                // trait's spec and a naming context for the using class.
                                fields[j] = new Library.AliasedFieldNode(fields[j], _containingType, _node, _nodeQN, _containingType.CreateNamingContext());
                            }

                            return result.ConcatSafe(fields);
                        }
                    }

                    //
                    return result;
                });
        }

        /// <summary>
        /// Enumerates constants of the used traits.
        /// </summary>
        public static IEnumerable<IConstantNode> EnumerateTraitConstants(ITables tables, HashSet<QualifiedName> visited, ITypeNode containingType, TraitsUse[] tuses)
        {
            var result = Enumerable.Empty<IConstantNode>();

            for (int i = 0; i < tuses.Length; i++)
            {
                result = result.ConcatSafe(EnumerateTraitConstants(tables, visited, containingType, tuses[i]));
            }

            //
            return result;
        }

        /// <summary>
        /// Enumerates constants of the used traits.
        /// </summary>
        public static IEnumerable<IConstantNode> EnumerateTraitConstants(ITables tables, HashSet<QualifiedName> visited, ITypeNode containingType, TraitsUse tuse)
        {
            // No extra argument is needed, so a default int fills the slot; constants are chained
            // without wrapping.
            return TraverseTraitMembers(Enumerable.Empty<IConstantNode>(), default(int), tables, visited,
                tuse.TraitsList, tuse.GetPHPDoc(), containingType.QualifiedName,
                (result, _, _nodeQN, _node, _visited) =>
                {
                    return result.ConcatSafe(
                            _node.Original() is ITypeNodeEx tex ? tex.GetConstants(_visited, TypeMemberFilter.All) : _node.Constants
                        );
                });
        }

        /// <summary>
        /// One fold step: takes the accumulator, the caller's argument, the trait's name spec, the
        /// trait node and the visited set, and returns the new accumulator.
        /// </summary>
        delegate P EnumerateMembersDelegate<P, in T>(P p, T arg, QualifiedNameSpec nodeQN, ITypeNode node, HashSet<QualifiedName> visited);

        /// <summary>
        /// The cast to INamedTypeRef throws InvalidCastException for any other kind of reference.
        /// visited.Add lets each trait name through only once across all calls that share the set,
        /// which also stops traits that use each other from recursing.
        /// </summary>
        static P TraverseTraitMembers<P, T>(P result, T arg, ITables tables, HashSet<QualifiedName> visited, TypeRef[] traitslist, IDocBlock phpdoc, QualifiedName containingType, EnumerateMembersDelegate<P, T> enumMembers)
        {
            for (int x = 0; x < traitslist.Length; x++)
            {
                var tdecl = (INamedTypeRef)traitslist[x];
                if (visited.Add(tdecl.ClassName))
                {
                    int maxDepth = 5;    // allow max level deep, for cycle protection

                    // GetClass may return a MergedClass for a name with several declarations,
                    // which is expanded onto the stack. A null result or any other non-type entry
                    // is popped and skipped.
                    using var scope = StackPool<ITableType>.Scoped(out var stack);

                    // find declared traits:
                    stack.Push(tables.GetClass(tdecl.ClassName));

                    // The test runs with maxDepth values 5 down to 0, so at most six entries are
                    // popped. A merged class of seven declarations pops the merged entry plus five
                    // nodes, and two stay unprocessed.
                    while (maxDepth-- >= 0 && stack.Count != 0)
                    {
                        var t = stack.Pop();

                        if (t is MergedClass mtrait)
                        {
                            stack.PushRange(mtrait.Nodes);
                        }
                        else if (t is ITypeNode ttrait)
                        {
                            //
                            var nodeQN = GetTraitUseSpec(phpdoc, ttrait.QualifiedName, containingType, tables);

                            result = enumMembers(result, arg, nodeQN, ttrait, visited);
                        }
                    }
                }
            }

            //
            return result;
        }

        /// <summary>
        /// A trait method as seen from the using class, with the name and modifiers that result
        /// after aliasing.
        /// </summary>
        public struct TraitMethod : IHasName
        {
            public TraitsUse traitUse;                // trait use from which the method comes
            /// <summary>
            /// Declaration as written in the trait, before any renaming or change of modifier.
            /// </summary>
            public IMethodNode originalMethod;          // original method
            public ITypeNode containingClass;
            public ITypeNode traitTypeNode;             // type of the trait, its property MemberOf refers to
            public QualifiedNameSpec traitTypeName;       // type of the trait, its property MemberOf refers to
            /// <summary>
            /// Built from the containing class, so trait names are shortened as that class's file
            /// would write them.
            /// </summary>
            public NamingContext traitTypeNameNaming;     // naming context to be used when getting the short name string
            public string name;
            public PhpMemberAttributes memberAttributes;

            public static TraitMethod Create(TraitsUse traitUse, IMethodNode method, ITypeNode containingClass, ITypeNode traitTypeNode, QualifiedNameSpec traitTypeName, TraitsUse.TraitAdaptationAlias alias)
            {
                // The name is the alias's new name when it has one, else the method's own name.
                // When the alias sets a modifier, the Private and Protected bits are removed from
                // the method's attributes and the new modifier is added, so a private static
                // method with "as protected" becomes protected static.
                var newmodifier = alias?.NewModifier;

                return new TraitMethod()
                {
                    traitUse = traitUse,
                    originalMethod = method,
                    containingClass = containingClass,
                    traitTypeNode = traitTypeNode,
                    traitTypeName = traitTypeName,
                    traitTypeNameNaming = containingClass.CreateNamingContext(),
                    name = alias?.NewName.HasValue == true ? alias.NewName.Name.Value : method.Name,  // != null, it's named method
                    memberAttributes = newmodifier != null ? (newmodifier.Value | (method.MemberAttributes & ~(PhpMemberAttributes.Private | PhpMemberAttributes.Protected))) : method.MemberAttributes,
                };
            }

            public string Name => name;

            /// <summary>
            /// Gets new <c>AliasedMethodNode</c> for the trait method considering changed access modifier and name.
            /// </summary>
            /// <returns></returns>
            public IMethodNode AsNode()
            {
                // The original method is wrapped with the adjusted name and attributes, plus the
                // class and trait context for display.
                return new PHP.VisualStudio.Language.Nodes.Library.AliasedMethodNode(originalMethod, name, memberAttributes, null,
                    containingClass, traitTypeNode, traitTypeName, traitTypeNameNaming);
            }

            public static ITableFunction CreateAsNode(TraitsUse traitUse, ITableFunction method, ITypeNode containingClass, ITypeNode traitTypeNode, QualifiedNameSpec traitTypeName, TraitsUse.TraitAdaptationAlias alias)
            {
                // A single method is wrapped directly. A merged function has each IMethodNode
                // member wrapped, other members dropped, and the wrappers merged again. Anything
                // else gives null.
                if (method is IMethodNode m)
                {
                    return Create(traitUse, m, containingClass, traitTypeNode, traitTypeName, alias).AsNode();
                }

                if (MergedTableNode<MergedFunction, ITableFunction>.IsMerged(method, out var merged))
                {
                    var nodes = new IMethodNode[merged.Count];
                    int n = 0;
                    for (int i = 0; i < merged.Count; i++)
                    {
                        if ((m = merged[i] as IMethodNode) != null)
                        {
                            nodes[n++] = Create(traitUse, m, containingClass, traitTypeNode, traitTypeName, alias).AsNode();
                        }
                    }

                    // The segment covers only the n filled slots, leaving out the places of
                    // skipped members.
                    return MergedTableNode<MergedFunction, ITableFunction>.Merge(new ArraySegment<IMethodNode>(nodes, 0, n));
                }

                return null;
            }
        }

        /// <summary>
        /// Parsed form of one use clause's adaptation block, answering three questions: is a trait
        /// member hidden by insteadof, is it renamed by as, and is a name an alias.
        /// </summary>
        private abstract class TraitAdaptation
        {
            static TraitAdaptation empty => EmptyTraitAdaptation.instance;

            /// <summary>
            /// The parsed result is stored on the block, so each block is parsed only once. A null
            /// block gets the shared empty instance.
            /// </summary>
            public static TraitAdaptation GetOrCreate(TraitAdaptationBlock block)
            {
                if (block == null)
                {
                    return empty;
                }

                if (block.TryGetProperty<TraitAdaptation>(out var m) == false)
                {
                    block.SetProperty(m = Create(block));
                }

                //
                return m;
            }

            /// <summary>
            /// Builds three tables: hidden pairs of excluded trait and member from insteadof rules,
            /// as rules keyed by original member name, and as rules that give a new name keyed by
            /// that new name. A later rule with the same key replaces an earlier one. With no rules
            /// the empty singleton is returned.
            /// </summary>
            public static TraitAdaptation Create(TraitAdaptationBlock block)
            {
                if (block == null) return empty;

                HashSet<FullMemberName> hidden = null;
                Dictionary<Name, TraitsUse.TraitAdaptationAlias> aliased = null;
                Dictionary<Name, TraitsUse.TraitAdaptationAlias> aliases = null;

                var traitsadapations = block.Adaptations;
                for (int i = 0; i < traitsadapations.Length; i++)
                {
                    if (traitsadapations[i] is TraitsUse.TraitAdaptationPrecedence hide)
                    {
                        foreach (var ignored in hide.IgnoredTypes)
                        {
                            if (hidden == null) hidden = new HashSet<FullMemberName>();
                            // "B::foo insteadof A" adds the pair (A, foo), so A's foo is hidden.
                            hidden.Add(new FullMemberName(ignored.QualifiedName.Value, hide.TraitMemberName.Item2));
                        }
                    }
                    else if (traitsadapations[i] is TraitsUse.TraitAdaptationAlias alias)
                    {
                        if (aliased == null) aliased = new Dictionary<Name, TraitsUse.TraitAdaptationAlias>();
                        // Keyed by member name alone, so for two as rules on the same method name
                        // from different traits, only the last is kept.
                        aliased[alias.TraitMemberName.Item2] = alias;

                        if (alias.NewName.HasValue) // new name defined, access modifer change becomes available (generates TraitMethod instead of IMethodNode)
                        {
                            if (aliases == null) aliases = new Dictionary<Name, TraitsUse.TraitAdaptationAlias>();
                            // Only renaming rules can be found by their new name through IsAlias.
                            aliases[alias.NewName.Name] = alias;
                        }
                    }
                }

                //
                if (hidden != null || aliased != null || aliases != null)
                {
                    return new NonEmptyTraitAdaptation(hidden, aliased, aliases);
                }
                else
                {
                    return empty;
                }
            }

            /// <summary>
            /// Called to check whether the method name declared in trait having the givem name and owner type is aliased.
            /// </summary>
            public abstract bool IsAliased(QualifiedName traitName, Name methodName, out TraitsUse.TraitAdaptationAlias alias);

            /// <summary>
            /// Called to check whether the method name declared in trait having the given name and owner type is hidden.
            /// </summary>
            public abstract bool IsHidden(QualifiedName traitName, Name methodName);

            /// <summary>
            /// Called to check whether the method name in class is not overriden by trait method, aliased by trait method.
            /// </summary>
            public abstract bool IsAlias(Name methodName, out TraitsUse.TraitAdaptationAlias alias);

            /// <summary>
            /// Key pairing a trait name with a member name. The hash uses only the member name,
            /// which stays consistent with Equals, since equal keys always share a member name.
            /// </summary>
            private struct FullMemberName : IEquatable<FullMemberName>
            {
                public QualifiedName ClassName;
                public Name MemberName;

                public FullMemberName(QualifiedName cn, Name mn)
                {
                    this.ClassName = cn;
                    this.MemberName = mn;
                }

                public bool Equals(FullMemberName other)
                {
                    return other.MemberName.Equals(this.MemberName) && other.ClassName.Equals(ClassName);
                }

                public override int GetHashCode()
                {
                    return MemberName.GetHashCode();
                }

                public override bool Equals(object obj)
                {
                    if (obj is FullMemberName o) return Equals(o);
                    return false;
                }

                public override string ToString()
                {
                    return ClassName.ToString(MemberName, false);
                }
            }

            /// <summary>
            /// Used when a block has no rules; every query answers no.
            /// </summary>
            private sealed class EmptyTraitAdaptation : TraitAdaptation
            {
                public static readonly TraitAdaptation instance = new EmptyTraitAdaptation();

                public override bool IsHidden(QualifiedName traitName, Name methodName)
                {
                    return false;
                }

                public override bool IsAliased(QualifiedName traitName, Name methodName, out TraitsUse.TraitAdaptationAlias alias)
                {
                    alias = null;
                    return false;
                }

                public override bool IsAlias(Name methodName, out TraitsUse.TraitAdaptationAlias alias)
                {
                    alias = null;
                    return false;
                }
            }

            sealed class NonEmptyTraitAdaptation : TraitAdaptation
            {
                private readonly HashSet<FullMemberName> hidden;
                private readonly Dictionary<Name, TraitsUse.TraitAdaptationAlias> aliased;
                private readonly Dictionary<Name, TraitsUse.TraitAdaptationAlias> aliases;

                public NonEmptyTraitAdaptation(HashSet<FullMemberName> hidden, Dictionary<Name, TraitsUse.TraitAdaptationAlias> aliased,
                    Dictionary<Name, TraitsUse.TraitAdaptationAlias> aliases)
                {
                    this.hidden = hidden;
                    this.aliased = aliased;
                    this.aliases = aliases;
                }

                public override bool IsAliased(QualifiedName traitName, Name methodName, out TraitsUse.TraitAdaptationAlias alias)
                {
                    // A rule matches when it names no trait, when its trait reference has no
                    // qualified name, or when it names traitName.
                    if (aliased != null &&
                        aliased.TryGetValue(methodName, out alias) &&
                        (alias.TraitMemberName.Item1 == null || (!alias.TraitMemberName.Item1.QualifiedName.HasValue || alias.TraitMemberName.Item1.QualifiedName.GetValueOrDefault() == traitName))) // alias without trait specified or pointing to this trait
                    {
                        return true;
                    }

                    alias = null;
                    return false;
                }

                public override bool IsHidden(QualifiedName traitName, Name methodName)
                {
                    // True only for a (trait, member) pair listed by an insteadof rule.
                    return hidden != null && hidden.Contains(new FullMemberName(traitName, methodName));
                }

                public override bool IsAlias(Name methodName, out TraitsUse.TraitAdaptationAlias alias)
                {
                    // Looks up by the new name an as rule gives, not by the original member name.
                    if (aliases != null && aliases.TryGetValue(methodName, out alias))
                    {
                        return true;
                    }

                    alias = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Doc block and parsed adaptation of one use clause, computed once so the hiding checks
        /// across clauses can reuse them.
        /// </summary>
        private readonly struct TraitUseMeta
        {
            public readonly IDocBlock DocBlock;
            public readonly TraitAdaptation Adaptation;

            public TraitUseMeta(TraitsUse tuse)
            {
                this.DocBlock = tuse.GetPHPDoc();
                this.Adaptation = TraitAdaptation.GetOrCreate(tuse.TraitAdaptationBlock);
            }
        }

        /// <summary>
        /// A trait method together with the trait node it came from and that trait's name spec.
        /// </summary>
        readonly struct NodeMethod
        {
            public readonly QualifiedNameSpec tnodeQN;
            public readonly ITypeNode tnode;
            public readonly IMethodNode method;

            public NodeMethod(QualifiedNameSpec tnodeQN, ITypeNode tnode, IMethodNode method)
            {
                this.tnodeQN = tnodeQN;
                this.tnode = tnode;
                this.method = method;
            }

            public static void SelectTo(List<NodeMethod> result, QualifiedNameSpec tnodeQN, ITypeNode tnode, IEnumerable<IMethodNode> enumerable)
            {
                // Appends one entry per method, all tagged with the same trait node and spec.
                var e = enumerable.GetEnumerator();
                while (e.MoveNext())
                {
                    result.Add(new NodeMethod(tnodeQN, tnode, e.Current));
                }
            }
        }
    }
}
