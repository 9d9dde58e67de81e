/*
 * Builds display headers and template-qualified names for PHP types, and resolves the methods,
 * fields and constants a class gets through trait `use` statements, applying `insteadof` and `as`
 * adaptations. TraverseTraitMembers walks each trait reference and folds its members through a
 * delegate, and the Enumerate and Find methods supply different folds. TraitAdaptation turns an
 * adaptation block into lookup tables and caches them on the block. TraitMethod carries each
 * resulting method with its final name and modifiers until AsNode wraps it. The caller's visited
 * set is mutated along the way, so a trait already in it contributes nothing.
 */
#nullable enable
using System;
using ObjectPool = Renvilia.PHP.DocComments.ObjectPool;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Library;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
    public static class TypeHelpers
    {
        /// <summary>
        /// &lt;className&gt; &lt;templateTypeArgs&gt; [extends &lt;extends&gt;] [implements &lt;interfaces&gt;, &lt;implements&gt;]
        /// </summary>
        /// <param name="node"></param>
        /// <param name="fullName"></param>
        /// <param name="includeInheritance"></param>
        /// <param name="templateTypeArgs"></param>
        /// <param name="naming"></param>
        /// <param name="binding">For getting the substituted type.</param>
        /// <returns></returns>
        public static string HeaderString(ITypeNode node, bool fullName, bool includeInheritance = false, bool templateTypeArgs = false,
            NamingContext? naming = null, ICallSiteContext? binding = null)
        {
            // text stays null when the node is none of the listed kinds.
            string? text = null;
            if (node.IsClass)
            {
                // Abstract is tested before final, so a class carrying both flags is shown as
                // "abstract class".
                if (node.IsAbstract)
                    text = "abstract class";
                else if (node.IsFinal)
                    text = "final class";
                else
                    text = "class";
            }
            else if (node.IsInterface)
                text = "interface";
            else if (node.IsTrait)
                text = "trait";
            else if (node.IsEnum)
                text = "enum";

            // With fullName the whole qualified name is used; otherwise only its last segment, for
            // example "Bar" rather than "Foo\Bar".
            var name = fullName ? node.QualifiedName.ToString() : node.QualifiedName.Name.Value;

            var sb = ObjectPool.StringBuilderPool.Allocate().Append(text).Append(' ').Append(name);

            // Template arguments go directly after the name, before any inheritance clause, giving
            // for example "class Box<T> extends Base".
            if (templateTypeArgs) FunctionHelpers.TemplateArgString(sb, node.TypeArguments, naming, binding);

            if (includeInheritance)
            {
                // Only classes get a base-class clause; an interface's parents come from
                // Implements.
                if (node.BaseClassName.HasValue && node.IsClass)
                {
                    sb.Append(" extends ");
                    sb.Append(node.BaseClassName.QualifiedName.ToShortString(AliasKind.Type, naming));
                }

                if (node.Implements.Length != 0)
                {
                    sb.Append(node.IsInterface ? " extends " : " implements ");
                    // naming is passed as the lambda's state argument, and each name is shortened
                    // against it as a type alias.
                    sb.AppendJoin(", ", node.Implements.SelectToArray((gq, _naming) => gq.QualifiedName.ToShortString(AliasKind.Type, _naming), naming));
                }
            }

            // Returns the builder to the pool, so sb must not be touched after this call.
            return ObjectPool.ObjectPoolsExtensions.GetStringAndFree(sb);
        }

        public static QualifiedNameSpec GetQualifiedNameSpec(ITypeNode tnode)
        {
            if (tnode == null) throw new ArgumentNullException(nameof(tnode));

            var typeargs = tnode.TypeArguments;

            // Without type arguments the plain name spec below is returned and no builder is
            // allocated.
            if (typeargs.Length != 0)
            {
                // Format: name<T[,T]>

                var sb = ObjectPool.StringBuilderPool.Allocate();
                sb.AppendQualifiedName(tnode.QualifiedName);

                sb.Append('<');
                int c = 0;

                for (int i = 0; i < typeargs.Length; i++)
                {
                    var targ = typeargs[i];
                    // Only template type arguments are written; others are skipped, so arguments
                    // [T, int, U] with T and U as templates give "Foo<T,U>".
                    if (targ.IsTemplateTypeArgument)
                    {
                        // c counts the written arguments and puts a comma before each one after
                        // the first.
                        if (c++ != 0)
                        {
                            sb.Append(',');
                        }

                        sb.Append(targ.Name.Value);
                    }
                }

                sb.Append('>');

                // The builder goes back to the pool before c is checked, so the string is built
                // even when it is then discarded.
                var templatename = sb.GetStringAndFree();

                // ignore if no appropriate template args used
                if (c != 0)
                {
                    // we use full compiled name
                    return new QualifiedNameSpec(tnode.QualifiedName, templatename);
                }
            }

            // Reached when there are no type arguments or none of them is a template argument.
            return new QualifiedNameSpec(tnode.QualifiedName);
        }

        /// <summary>
        /// Lazily wraps each TraitMethod through AsNode, reading the list by index at each step.
        /// </summary>
        public static IEnumerable<IMethodNode> SelectAsNode(this IList<TraitMethod> enumerable)
        {
            for (int i = 0; i < enumerable.Count; i++)
            {
                yield return enumerable[i].AsNode();
            }
        }

        /// <summary>
        /// Gets enumerator of method declarations for class taking into account traits.
        /// </summary>
        public static IEnumerable<TraitMethod> EnumerateTraitMethods(ITables tables, HashSet<QualifiedName> visited, ITypeNode containingType, TraitsUse tuse)
        {
            // Body runs on first enumeration, so the visited set is only changed once the caller
            // starts iterating.
            var docblock = tuse.GetPHPDoc();
            // Each method is paired with the trait node it came from; ITypeNodeEx nodes list their
            // methods with the same visited set, so traits used by a trait are included without
            // revisiting.
            var methods = TraverseTraitMembers(Enumerable.Empty<NodeMethod>(), 0, tables, visited, tuse.TraitsList, (result, _, _node, _visited) => result.ConcatSafe(NodeMethod.Select(_node, _node is ITypeNodeEx ex ? ex.GetMethods(_visited) : _node.Methods)));

            // process method dependent on adaptations:
            TraitAdaptation adaptation = TraitAdaptation.GetOrCreate(tuse.TraitAdaptationBlock);

            foreach (var mtuple in methods)
            {
                var m = mtuple.method;

                // return method aliased
                adaptation.IsAliased(m.MemberOf, m.MemberName, out var alias);
                // A method survives if an alias names it, even when `insteadof` hides it; an
                // unaliased method survives only when it is not hidden.
                if (alias != null || !adaptation.IsHidden(m.MemberOf, m.MemberName))
                {
                    // apply adaptation
                    QualifiedNameSpec qname = docblock.GetTraitUseSpec(mtuple.tnode.QualifiedName);

                    // This entry carries the alias's new name and modifier when there is one,
                    // otherwise the method's own name and attributes.
                    yield return TraitMethod.Create(m, containingType, mtuple.tnode, qname, alias);

                    if (alias != null)
                    {
                        if (alias.NewName.HasValue)
                        {
                            // Foo::bar as echo; // methods need to be accessible under an alias
                            if (!alias.NewName.Name.Equals(m.Name) && !adaptation.IsHidden(m.MemberOf, m.MemberName))
                            {
                                // add symbol alias if the method name is really different
                                yield return TraitMethod.Create(m, containingType, mtuple.tnode, qname, null);
                            }
                        }
                    }
                }
            }
        }

        public static ITableFunction? FindTraitMethod(ITables? tables, HashSet<QualifiedName> visited, ITypeNode containingType, TraitsUse tuse, Name name)
        {
            // Without tables there is nothing to look up and the result is null.
            if (tables == null) return null;

            TraitAdaptation adaptation = TraitAdaptation.GetOrCreate(tuse.TraitAdaptationBlock);

            var traits = tuse.TraitsList;

            // search trait member by name
            if (adaptation.IsAlias(name, out var alias))
            {
                // Asked for an alias such as "echo", the search uses the trait member name it
                // stands for instead.
                name = alias.TraitMemberName.Item2.Name;
                if (alias.TraitMemberName.Item1 != null)
                {
                    // If the alias names a trait and the use statement lists several traits, only
                    // that trait is searched; with a single trait the list is kept as is.
                    traits = (traits.Length == 1) ? traits : new Renvilia.PHP.Syntax.Ast.TypeRef[] { alias.TraitMemberName.Item1 };
                }
            }

            // Fold state is (trait node, method) and starts as default; args carry the name, the
            // adaptation and the alias found above.
            var tuple = TraverseTraitMembers<(ITypeNode?, ITableFunction?), (Name, TraitAdaptation, TraitsUse.TraitAdaptationAlias?)>(default, (name, adaptation, alias), tables, visited, traits, (result, _args, _node, _visited) =>
            {
                // Once a method is found later nodes are skipped, so the first match in trait
                // order wins.
                if (result.Item2 == null)
                {
                    // find element if not found yet
                    if (!_args.Item2.IsHidden(_node.QualifiedName, _args.Item1) || (_args.Item3 != null && _args.Item3.NewName.HasValue))
                    {
                        // GetMethod can return null, which leaves the slot empty and lets later
                        // traits be searched.
                        result = (_node, _node.GetMethod(_args.Item1, _visited));
                    }
                }

                return result;
            });

            if (tuple.Item2 != null)
            {
                // Get real original name
                adaptation.IsAliased(tuple.Item1.QualifiedName, name, out var alias2);

                // Get original typeref (used in the trait use statement)
                var docblock = tuse.GetPHPDoc();
                var traitTypeSpec = docblock.GetTraitUseSpec(tuple.Item1.QualifiedName);

                // tuple.Item1 is set together with Item2, so it is non-null here.
                return TraitMethod.CreateAsNode(tuple.Item2, containingType, tuple.Item1, traitTypeSpec, alias2);
            }
            else
            {
                return null;
            }
        }

        public static bool IsMethodAliased(ITableType containingType, QualifiedName traitType, Name traitMethod, out Name newMethodName)
        {
            // An empty method name or a type without the trait contract falls through to false.
            if (!traitMethod.IsEmpty() && containingType.TryGetNodeContract<ITableTypeWithTraits>(out var tableWithTraits))
            {
                foreach (var tuse in tableWithTraits.Traits)
                {
                    TraitAdaptation adaptation = TraitAdaptation.GetOrCreate(tuse.TraitAdaptationBlock);
                    // Trait uses are scanned in order; an alias that only changes modifiers does
                    // not stop the scan.
                    if (adaptation.IsAliased(traitType, traitMethod, out var alias))
                    {
                        // found alias for the method

                        if (alias.NewName.HasValue)
                        {
                            newMethodName = alias.NewName.Name;
                            // An alias that repeats the same name sets newMethodName yet returns
                            // false.
                            return newMethodName != traitMethod; // do not report alias if it is still same
                        }
                    }
                }
            }

            // not found
            newMethodName = traitMethod;
            // On false newMethodName is the input name, so callers can use it unconditionally.
            return false;
        }

        /// <summary>
        /// An IAliasedNode is unwrapped so its original node, if it is an ITypeNodeEx, can list
        /// fields with the visited set.
        /// </summary>
        public static IEnumerable<IFieldNode> EnumerateTraitFields(ITables tables, HashSet<QualifiedName> visited, ITypeNode containingType, TraitsUse tuse)
            => TraverseTraitMembers(Enumerable.Empty<IFieldNode>(), 0, tables, visited, tuse.TraitsList, (result, _, _node, _visited) => result.ConcatSafe((((_node as IAliasedNode)?.Original ?? _node) is ITypeNodeEx ex) ? ex.GetFields(_visited) : _node.Fields));

        /// <summary>
        /// Same unwrapping as for fields, applied to constants.
        /// </summary>
        public static IEnumerable<IConstantNode> EnumerateTraitConstants(ITables tables, HashSet<QualifiedName> visited, ITypeNode containingType, TraitsUse tuse)
            => TraverseTraitMembers(Enumerable.Empty<IConstantNode>(), 0, tables, visited, tuse.TraitsList, (result, _, _node, _visited) => result.ConcatSafe((((_node as IAliasedNode)?.Original ?? _node) is ITypeNodeEx ex) ? ex.GetConstants(_visited) : _node.Constants));

        /// <summary>
        /// Folds members of every trait in traituses into obj through getmembers, threading arg
        /// through unchanged.
        /// </summary>
        private static P TraverseTraitMembers<P, T>(P obj, T arg, ITables tables, HashSet<QualifiedName> visited, Renvilia.PHP.Syntax.Ast.TypeRef[] traituses, EnumerateMembersDelegate<P, T> getmembers)
        {
            // The counter is tested before decrementing, so 5 allows six pops per trait reference,
            // merged containers included; deeper merged entries are dropped.
            const int heuristic_max = 5;

            for (var i = 0; i < traituses.Length; i++)
            {
                // Every trait reference is cast to INamedTypeRef; any other kind throws
                // InvalidCastException.
                var typeref = (INamedTypeRef)traituses[i];
                // Add returns false for a trait already seen, which prevents duplicate members and
                // stops cycles between traits using each other.
                if (visited.Add(typeref.ClassName))
                {
                    // NOTE: *heuristic*
                    int c_heuristic = heuristic_max;

                    using (ObjectPool.StackPool<ITableType>.Scoped(out var stack))
                    {
                        // A result that is neither a MergedClass nor an ITypeNode, such as null,
                        // is popped and ignored.
                        stack.Push(tables.GetClass(typeref.ClassName));

                        while (c_heuristic-- >= 0 && stack.Count > 0)
                        {
                            var tnode = stack.Pop();
                            // A merged class stands for several declarations of one name; its
                            // nodes are pushed and later popped last-first.
                            if (tnode is MergedClass merged)
                            {
                                stack.PushRange(merged.Nodes);
                            }
                            else if (tnode is ITypeNode cnode)
                            {
                                obj = getmembers(obj, arg, cnode, visited);
                            }
                        }
                    }
                }
            }

            return obj;
        }

        /// <summary>
        /// Shape shared by EnumerateTraitMethods, EnumerateTraitFields and EnumerateTraitConstants.
        /// </summary>
        public delegate IEnumerable<T> TraitMembersEnumeratorDelegate<out T>(ITables tables, HashSet<QualifiedName> visited, ITypeNode containingType, TraitsUse tUses);

        #region TraitMethod, TraitAdaptation, NodeMethod, EnumerateMembersDelegate

        /// <summary>
        /// Holds a trait method as seen from the using class until AsNode wraps it.
        /// </summary>
        public struct TraitMethod : IHasName
        {
            /// <summary>
            /// Original method declaration.
            /// </summary>
            public IMethodNode originalMethod;

            /// <summary>
            /// Trait that defines this method.
            /// </summary>
            public ITypeNode containingClass;

            /// <summary>
            /// Reference to the trait definition.
            /// Used for trait&lt;T&gt;, it's the full name with template args for the resulting method to be distinguishable.
            /// </summary>
            public ITypeNode traitTypeNode;

            /// <summary>
            /// QName specification of the declaring type, used for Trait&lt;T&gt;.
            /// </summary>
            public QualifiedNameSpec traitTypeName;

            /// <summary>
            /// Naming used for resolving type names.
            /// </summary>
            public NamingContext? traitTypeNameNaming;

            /// <summary>
            /// The alias's new name when one is given, otherwise the method's own name.
            /// </summary>
            public string name;

            /// <summary>
            /// Use only modifiers of the alias and with flags of the original member.
            /// </summary>
            public PhpMemberAttributes memberAttributes;

            /// <summary>
            /// With a new modifier, its bits replace only the visibility bits: a public static
            /// method aliased `as protected` becomes protected static.
            /// </summary>
            public static TraitMethod Create(IMethodNode method, ITypeNode containinigClass, ITypeNode traitTypeNode, QualifiedNameSpec traitTypeName, TraitsUse.TraitAdaptationAlias? alias)
            {
                var newModifier = alias?.NewModifier;
                return new TraitMethod
                {
                    originalMethod = method,
                    containingClass = containinigClass,
                    traitTypeNode = traitTypeNode,
                    traitTypeName = traitTypeName,
                    traitTypeNameNaming = containinigClass.CreateNamingContext(),
                    name = (alias != null && alias.NewName.HasValue) ? alias.NewName.Name.Value : method.Name,
                    memberAttributes = newModifier != null ? (newModifier.Value | (method.MemberAttributes & ~PhpMemberAttributes.VisibilityMask)) : method.MemberAttributes,
                };
            }

            /// <summary>
            /// A single method gets one wrapper; merged overloads are wrapped one by one and merged
            /// again, skipping entries that are not IMethodNode; any other input gives null.
            /// </summary>
            public static ITableFunction? CreateAsNode(ITableFunction methodinfo, ITypeNode containinigClass, ITypeNode traitTypeNode, QualifiedNameSpec traitTypeName, TraitsUse.TraitAdaptationAlias? alias)
            {
                if (methodinfo is IMethodNode method) return Create(method, containinigClass, traitTypeNode, traitTypeName, alias).AsNode();
                else if (MergedTableNode<MergedFunction, ITableFunction>.IsMerged(methodinfo, out var overloads))
                {
                    var merged = new IMethodNode[overloads.Count];
                    int c = 0;
                    for (int i = 0; i < overloads.Count; ++i)
                    {
                        if (overloads[i] is IMethodNode original)
                        {
                            merged[c++] = Create(original, containinigClass, traitTypeNode, traitTypeName, alias).AsNode();
                        }
                    }

                    // The segment covers only the c filled slots, so skipped overloads leave no
                    // null entries.
                    return MergedTableNode<MergedFunction, ITableFunction>.Merge(new ArraySegment<IMethodNode>(merged, 0, c));
                }

                return null;
            }

            #region IHasName impl
            public string Name => name;

            #endregion

            /// <summary>
            /// False for a default-initialised struct, where both fields are null.
            /// </summary>
            public bool IsValid => originalMethod != null && name != null;

            /// <summary>
            /// The wrapped node gets the method's final name and attributes plus the trait node,
            /// name spec and naming from this struct.
            /// </summary>
            public IMethodNode AsNode()
                => new AliasedMethodNode(
                    originalMethod,
                    name,
                    memberAttributes,
                    default(QualifiedName?),
                    containingClass,
                    traitTypeNode,
                    traitTypeName,
                    traitTypeNameNaming);
        }

        /// <summary>
        /// Answers three questions about a trait use's adaptation block: whether a method is
        /// aliased, hidden by `insteadof`, or a name is an alias.
        /// </summary>
        private abstract class TraitAdaptation
        {
            public abstract bool IsAliased(QualifiedName methodClass, Name methodName, out TraitsUse.TraitAdaptationAlias? alias);
            public abstract bool IsHidden(QualifiedName methodClass, Name methodName);
            public abstract bool IsAlias(Name name, out TraitsUse.TraitAdaptationAlias alias);

            #region constructor

            protected TraitAdaptation()
            {
            }

            private static TraitAdaptation empty => EmptyTraitAdaptation.instance;

            /// <summary>
            /// The built tables are stored on the block as a property, so later calls for the same
            /// block reuse them; a null block gets the shared empty instance.
            /// </summary>
            public static TraitAdaptation GetOrCreate(TraitAdaptationBlock? block)
            {
                if (block is null)
                {
                    return empty;
                }

                if (!block.TryGetProperty<TraitAdaptation>(out var tadaptation))
                {
                    tadaptation = Create(block);
                    block.SetProperty(tadaptation);
                }

                return tadaptation;
            }

            /// <summary>
            /// Scans the adaptations once; sets stay null until a matching adaptation needs them,
            /// and an empty result returns the shared empty instance.
            /// </summary>
            public static TraitAdaptation Create(TraitAdaptationBlock block)
            {
                if (block != null)
                {
                    HashSet<FullMemberName>? hidden = null;
                    Dictionary<Name, TraitsUse.TraitAdaptationAlias>? aliased = null, aliases = null;

                    var adaptations = block.Adaptations;
                    for (int i = 0; i < adaptations.Length; i++)
                    {
                        if (adaptations[i] is TraitsUse.TraitAdaptationPrecedence precedence)
                        {
                            foreach (var t in precedence.IgnoredTypes)
                            {
                                if (hidden == null) hidden = new HashSet<FullMemberName>();
                                // `A::foo insteadof B` adds (B, foo) to hidden, one entry per
                                // ignored trait.
                                hidden.Add(new FullMemberName(t.QualifiedName.Value, precedence.TraitMemberName.Item2));
                            }
                        }
                        else if (adaptations[i] is TraitsUse.TraitAdaptationAlias alias)
                        {
                            if (aliased == null) aliased = new Dictionary<Name, TraitsUse.TraitAdaptationAlias>();
                            // Keyed by member name only, so a later alias of the same name
                            // replaces an earlier one even when it names a different trait.
                            aliased[alias.TraitMemberName.Item2] = alias;
                            if (alias.NewName.HasValue)
                            {
                                if (aliases == null) aliases = new Dictionary<Name, TraitsUse.TraitAdaptationAlias>();
                                // Only renaming aliases can be found by their new name.
                                aliases[alias.NewName.Name] = alias;
                            }
                        }
                    }

                    if (hidden != null || aliased != null || aliases != null)
                    {
                        return new NonEmptyTraitAdaptation(hidden, aliased, aliases);
                    }
                }

                return empty;
            }

            #endregion

            #region FullMemberName

            private struct FullMemberName : IEquatable<FullMemberName>
            {
                public QualifiedName ClassName;
                public Name MemberName;

                public FullMemberName(QualifiedName className, Name memberName)
                {
                    ClassName = className;
                    MemberName = memberName;
                }

                #region IEquatable

                public bool Equals(FullMemberName other)
                    => other.MemberName.Equals(this.MemberName) && other.ClassName.Equals(this.ClassName);

                /// <summary>
                /// Hashing only the member name stays consistent with Equals, since equal values
                /// share a member name.
                /// </summary>
                public override int GetHashCode() => MemberName.GetHashCode();
                public override bool Equals(object? obj)
                {
                    return obj is FullMemberName f && this.Equals(f);
                }

                #endregion

                public override string ToString()
                {
                    return ClassName.ToString(MemberName);
                }
            }

            #endregion

            #region EmptyTraitAdaptation

            private sealed class EmptyTraitAdaptation : TraitAdaptation
            {
                public override bool IsHidden(QualifiedName methodClass, Name methodName)
                {
                    return false;
                }

                public override bool IsAliased(QualifiedName methodClass, Name methodName, out TraitsUse.TraitAdaptationAlias? alias)
                {
                    alias = null;
                    return false;
                }

                public override bool IsAlias(Name name, out TraitsUse.TraitAdaptationAlias alias)
                {
                    alias = null;
                    return false;
                }

                /// <summary>
                /// Shared instance returned for a null block or one with no adaptations.
                /// </summary>
                public static readonly TraitAdaptation instance = new EmptyTraitAdaptation();
            }

            #endregion

            #region NonEmptyTraitAdaptation

            private sealed class NonEmptyTraitAdaptation : TraitAdaptation
            {
                /// <summary>
                /// Entries are (ignored trait, member) pairs.
                /// </summary>
                private readonly HashSet<FullMemberName>? hidden;   // "insteadof"
                private readonly Dictionary<Name, TraitsUse.TraitAdaptationAlias>? aliased; // "as method" - original method name to alias
                private readonly Dictionary<Name, TraitsUse.TraitAdaptationAlias>? aliases; // "as echo" - alias to original method name

                public NonEmptyTraitAdaptation(HashSet<FullMemberName>? hidden, Dictionary<Name, TraitsUse.TraitAdaptationAlias>? aliased, Dictionary<Name, TraitsUse.TraitAdaptationAlias>? aliases)
                {
                    this.hidden = hidden;
                    this.aliased = aliased;
                    this.aliases = aliases;
                }

                public override bool IsAliased(QualifiedName methodClass, Name methodName, out TraitsUse.TraitAdaptationAlias? alias)
                {
                    if (aliased != null && aliased.TryGetValue(methodName, out alias))
                    {
                        // An alias without a trait, or whose trait has no qualified name, matches
                        // any class; otherwise the trait must equal methodClass.
                        if (alias.TraitMemberName.Item1 == null || !alias.TraitMemberName.Item1.QualifiedName.HasValue || alias.TraitMemberName.Item1.QualifiedName.Value == methodClass)
                            return true;
                    }

                    // Cleared so a found but non-matching alias is not handed back.
                    alias = null;
                    return false;
                }

                public override bool IsHidden(QualifiedName methodClass, Name methodName)
                {
                    return hidden != null && hidden.Contains(new FullMemberName(methodClass, methodName));
                }

                public override bool IsAlias(Name name, out TraitsUse.TraitAdaptationAlias alias)
                {
                    if (aliases != null && aliases.TryGetValue(name, out alias))
                    {
                        return true;
                    }

                    alias = null;
                    return false;
                }
            }

            #endregion
        }

        /// <summary>
        /// Pairs a method with the trait node it was listed from, which later picks the trait use
        /// spec and hidden checks.
        /// </summary>
        private struct NodeMethod
        {
            public ITypeNode tnode;
            public IMethodNode method;

            public static NodeMethod[] EmptyArray => EmptyArray<NodeMethod>.Instance;

            public NodeMethod(ITypeNode tnode, IMethodNode method)
            {
                this.tnode = tnode;
                this.method = method;
            }

            /// <summary>
            /// Lazily pairs each method with tnode while the caller iterates.
            /// </summary>
            public static IEnumerable<NodeMethod> Select(ITypeNode tnode, IEnumerable<IMethodNode> methods)
            {
                using (var e = methods.GetEnumerator())
                    while (e.MoveNext())
                    {
                        yield return new NodeMethod(tnode, e.Current);
                    }
            }
        }

        /// <summary>
        /// One fold step: takes the state so far and a trait node and returns the new state.
        /// </summary>
        private delegate P EnumerateMembersDelegate<P, in T>(P obj, T arg, ITypeNode tnode, HashSet<QualifiedName> visited);

        #endregion
    }
}
