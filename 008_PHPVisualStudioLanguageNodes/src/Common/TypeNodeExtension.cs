/*
 * Adds synthesized fields and methods to PHP type nodes through a singly linked chain of
 * extensions, each holding a Next reference. Each CreateIfAppliable factory takes the current head
 * by ref and may replace it with a new extension whose Next is the old head, so the newest
 * extension is always the head. The base class provides name lookups that scan GetMethods or
 * GetFields, and a walk along Next that finds an extension of a given kind. The model extension
 * adds column fields, getter fields, scope methods and where-methods, and the enum extension adds
 * name/value fields and from/tryFrom/cases. The facade extension re-exposes the resolved service
 * class's instance methods as static methods, and all three synthesize members only when the
 * filter carries NotResolveOriginalMembers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Ast;
using ExtensionMethodsClass = PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelFrameworkExtensions;

namespace PHP.VisualStudio.Language.Nodes.Common
{
    /// <summary>
    /// Adds fields (database columns) and methods (model scopes).
    /// </summary>
    internal partial class TypeNodeEloquentExtension : TypeNodeExtension
    {
        /// <summary>
        /// Project tables used three ways: to confirm the type is a model, to resolve its column
        /// properties, and, through Version, to decide whether the method cache is still valid.
        /// </summary>
        private readonly INodesCollection Tables;
        private readonly ITypeNode TypeNode;

        /// <summary>
        /// Last method array built by GetMethods, null until the first build for a model.
        /// </summary>
        private IMethodNode[] _methodsCache;
        /// <summary>
        /// XOR of the declared method names and non-empty column names that produced _methodsCache.
        /// </summary>
        int _methodsCacheHash;
        /// <summary>
        /// Tables.Version at the moment _methodsCache was last stored.
        /// </summary>
        int _modelsCacheTablesVersion;

        public override TypeNodeExtension Next { get; }

        /// <summary>
        /// Gets any declared methods on the type.
        /// </summary>
        static IEnumerable<IMethodNode> DeclaredMethods(ITypeNode node)
        {
            // Source-declared types return their declared methods directly, without walking
            // traits.
            if (node is TypeNode sourceType) return sourceType.MethodsFromDecls;

            if (node is ITypeNodeEx nodeEx)
            {
                // The trait set is borrowed from a pool and returned to it when the using block
                // ends.
                using (HashSetPool<QualifiedName>.Scoped(out var usedTraits))
                {
                    return nodeEx.GetMethods(usedTraits, TypeMemberFilter.DoNotResolveAliasedMembers);
                }
            }

            // Types that are neither source nodes nor ITypeNodeEx contribute no methods.
            return EmptyArray<IMethodNode>.Instance;
        }

        /// <summary>
        /// Re-evaluated on every access, so it always reflects the current TypeNode.
        /// </summary>
        IEnumerable<IMethodNode> Methods => DeclaredMethods(TypeNode);

        TypeNodeEloquentExtension(ITypeNode node, INodesCollection tables, TypeNodeExtension next)
        {
            Next = next;
            TypeNode = node;
            Tables = tables;
        }

        /// <summary>
        /// Convenience overload that uses the node's own project tables.
        /// </summary>
        public static bool CreateIfAppliable(TypeNode node, ref TypeNodeExtension list)
            => CreateIfAppliable(node, node.Project.Tables, ref list);

        public static bool CreateIfAppliable(ITypeNode node, INodesCollection tables, ref TypeNodeExtension list)
        {
            // Rejects a type that has no base class and is not a trait, any interface or enum, and
            // any name outside the s_App_Models prefix. For example, a class with a base class
            // under that prefix passes, and a trait under the prefix passes even without a base
            // class.
            if ((!node.BaseClassName.HasValue && !node.IsTrait) || node.IsInterface || node.IsEnum || !Renvilia.PHP.ControlFlow.NameUtils.StartsWith(node.QualifiedName, ExtensionMethodsClass.s_App_Models))
            {
                return false;
            }

            // The new extension keeps the previous head as Next and becomes the head itself.
            list = new TypeNodeEloquentExtension(node, tables, list);
            return true;
        }

        /// <summary>
        /// The check runs on every GetFields/GetMethods call rather than once at creation, so it
        /// follows later changes in Tables.
        /// </summary>
        bool IsEloquentModel() => ExtensionMethodsClass.IsEloquentModel(Tables, TypeNode.QualifiedName, TypeNode.BaseClassName.QualifiedName, TypeNode.IsTrait);

        /// <summary>
        /// Adds column bag fields for each individual property retrieved by querying specific model's table.
        /// </summary>
        /// <inheritdoc/>
        public override IEnumerable<IFieldNode> GetFields(TypeMemberFilter filter)
        {
            // Fields are synthesized only when the caller asks for non-original members and the
            // type is confirmed as a model; otherwise the shared empty array is returned.
            if ((filter & TypeMemberFilter.NotResolveOriginalMembers) != 0 && IsEloquentModel())
            {
                // Passes true here, whereas GetMethods passes false for the same resolution.
                var properties = ExtensionMethodsClass.ResolveModelProperties(Tables, TypeNode.QualifiedName, true);
                using (ListPool<IFieldNode>.Scoped(out var nodes))
                {
                    foreach (var prop in properties)
                    {
                        nodes.Add(
                            new EloquentModelFieldNode(TypeNode.QualifiedName, prop.Property, prop.PropertyType, null));
                    }

                    // Each public, non-static, non-abstract method with no parameters also becomes
                    // a field that keeps the getter node. For example, a public fullName() with no
                    // arguments yields a field named fullName, while a protected one is excluded
                    // by the attribute mask.
                    if (TypeNode is ITypeNodeEx typeNodeEx)
                    {
                        foreach (var getter in typeNodeEx.GetMethods(null, TypeMemberFilter.DoNotResolveAliasedMembers))
                        {
                            if (getter.ParamsCount == 0 && ((getter.MemberAttributes & (PhpMemberAttributes.Private | PhpMemberAttributes.Protected | PhpMemberAttributes.Static | PhpMemberAttributes.Abstract)) == 0))
                            {
                                nodes.Add(new EloquentModelFieldNode(TypeNode.QualifiedName, getter.Name, null, getter));
                            }
                        }
                    }

                    // The pooled list goes back to its pool when the using block ends, so a copy
                    // is returned. An empty result falls through to the shared empty array.
                    if (nodes.Count > 0)
                    {
                        return nodes.ToArray();
                    }
                }
            }

            return EmptyArray<IFieldNode>.Instance;
        }

        /// <summary>
        /// Adds a method node for each scope declared in database model, as well as for each table column creates
        /// a .where{Column} method node.
        /// </summary>
        /// <inheritdoc/>
        public override IEnumerable<IMethodNode> GetMethods(TypeMemberFilter filter)
        {
            if ((filter & TypeMemberFilter.NotResolveOriginalMembers) != 0 && IsEloquentModel())
            {
                // Reads the cache once so the check and the later comparison use the same
                // reference.
                var methods = _methodsCache;

                // Fast path: while the tables version is unchanged, the cached array is returned
                // without rescanning methods or columns.
                if (methods != null && _modelsCacheTablesVersion == Tables.Version)
                {
                    return methods;
                }

                using (ListPool<IMethodNode>.Scoped(out var nodes))
                {
                    // XOR makes the hash independent of order. Two equal name hashes cancel each
                    // other, so a changed set can still produce an unchanged hash.
                    var hash = 0;

                    // Every declared method feeds the hash, not only scopes, so adding any method
                    // can trigger a rebuild.
                    foreach (var scopemethod in this.Methods)
                    {
                        if (EloquentScopeMethodNode.IsScopeMethod(scopemethod))
                        {
                            // Only methods that IsScopeMethod accepts are wrapped as scope nodes.
                            nodes.Add(new EloquentScopeMethodNode(scopemethod));
                        }

                        hash ^= scopemethod.MemberName.GetHashCode();
                    }

                    // May return null, in which case only scope methods are produced.
                    var resolvedProperties = ExtensionMethodsClass.ResolveModelProperties(Tables, TypeNode.QualifiedName, false);
                    if (resolvedProperties != null)
                    {
                        for (var i = 0; i < resolvedProperties.Count; i++)
                        {
                            var prop = resolvedProperties[i];
                            // Entries with empty property names add neither a where-method nor a
                            // hash contribution.
                            if (!string.IsNullOrEmpty(prop.Property))
                            {
                                // One where-method per column, typed by the column's property type
                                // and tied to this model.
                                nodes.Add(new EloquentWhereMethodNode(prop.Property, prop.PropertyType, TypeNode));
                                hash ^= StringComparer.Ordinal.GetHashCode(prop.Property);
                            }
                        }
                    }

                    // When a cache exists and the hash matches, the earlier array is returned as
                    // is, keeping its identity, and the stored version is left unchanged.
                    if (methods == null || hash != _methodsCacheHash)
                    {
                        _modelsCacheTablesVersion = Tables.Version;
                        _methodsCacheHash = hash;
                        // An empty build is stored as the shared empty array, so the cache counts
                        // as populated from then on.
                        _methodsCache = methods = nodes.Count != 0 ? nodes.ToArray() : EmptyArray<IMethodNode>.Instance;
                    }

                    return methods;
                }
            }

            return EmptyArray<IMethodNode>.Instance;
        }

        /// <summary>
        /// Uses the base scan, which calls this class's GetMethods with the default filter.
        /// </summary>
        public override bool TryGetMethod(Name name, out ITableFunction method) => base.TryGetMethod(name, out method);
    }

    internal class TypeNodeEnum : TypeNodeExtension
    {
        /// <summary>
        /// Interface names an enum type can implement; the QualifiedName form below is what
        /// Implements entries are compared against.
        /// </summary>
        internal const string UnitEnum = "UnitEnum";
        internal const string BackedEnum = "BackedEnum";

        internal static readonly QualifiedName s_UnitEnumInterfaceName = new QualifiedName(new Name("UnitEnum"));
        internal static readonly QualifiedName s_BackedEnumInterfaceName = new QualifiedName(new Name("BackedEnum"));

        private ITypeNode TypeNode { get; }

        public override TypeNodeExtension Next { get; }

        private TypeNodeEnum(ITypeNode node, TypeNodeExtension next)
        {
            // A null node is refused at creation, so later members can dereference TypeNode
            // freely.
            if (node == null)
            {
                throw new ArgumentNullException(nameof(node));
            }

            TypeNode = node;
            Next = next;
        }

        /// <summary>
        /// Every enum node gets an extension prepended. Both branches return false.
        /// </summary>
        public static bool CreateIfAppliable(ITypeNode node, ref TypeNodeExtension list)
        {
            if (node.IsEnum)
            {
                list = new TypeNodeEnum(node, list);
            }

            return false;
        }

        public bool TryResolveBackingType(out string backingType)
        {
            // For source-parsed enums, the backing type comes from the declaration. A pure enum
            // yields null and the method returns false.
            if (TypeNode is TypeNode sourceTypeNode)
            {
                backingType = sourceTypeNode.TypeDecl.GetEnumBackingType()?.ToString();
                return backingType != null;
            }

            // Other nodes are searched for a BackedEnum entry whose type spec carries the type in
            // angle brackets. For "<int>", '<' is at 0 and '>' at 4, so Substring(1, 3) gives
            // "int".
            foreach (QualifiedNameSpec implement in TypeNode.Implements)
            {
                if (implement.QualifiedName.Equals(s_BackedEnumInterfaceName))
                {
                    if (implement.TypeSpec.HasValue)
                    {
                        string implementsTypeSpec = implement.TypeSpec.Value;
                        int backingTypeStart = implementsTypeSpec.IndexOf('<');
                        if (backingTypeStart >= 0)
                        {
                            // The search for '>' starts at '<', so a '>' that comes earlier is
                            // ignored.
                            int backingTypeEnd = implementsTypeSpec.IndexOf('>', backingTypeStart);
                            if (backingTypeEnd >= 0)
                            {
                                backingType = implementsTypeSpec.Substring(backingTypeStart + 1, backingTypeEnd - backingTypeStart - 1);
                                return true;
                            }
                        }
                    }

                    // Stops at the first BackedEnum entry even when its type spec could not be
                    // parsed.
                    break;
                }
            }

            backingType = null;
            return false;
        }

        /// <summary>
        /// Read-only public name property typed as string, owned by the enum node.
        /// </summary>
        private IFieldNode CreateNameField()
        {
            return new PHP.VisualStudio.Language.Nodes.Library.LibraryFieldNode(new Renvilia.PHP.Manual.Model.ConstantOrProperty()
            {
                Name = "name",
                Attributes = Renvilia.PHP.Manual.Model.MemberAttributes.Public | Renvilia.PHP.Manual.Model.MemberAttributes.Readonly,
                Type = QualifiedName.String.Name.Value
            }, (BaseNode)TypeNode);
        }

        /// <summary>
        /// Public value property whose type is the backing type, which is null when unresolved.
        /// </summary>
        private IFieldNode CreateValueField(string backingType)
        {
            return new PHP.VisualStudio.Language.Nodes.Library.LibraryFieldNode(new Renvilia.PHP.Manual.Model.ConstantOrProperty()
            {
                Name = "value",
                Attributes = Renvilia.PHP.Manual.Model.MemberAttributes.Public,
                Type = backingType,
            }, (BaseNode)TypeNode);
        }

        /// <summary>
        /// Without NotResolveOriginalMembers, nothing is synthesized.
        /// </summary>
        public override IEnumerable<IFieldNode> GetFields(TypeMemberFilter filter)
        {
            if ((filter & TypeMemberFilter.NotResolveOriginalMembers) == 0)
            {
                return EmptyArray<IFieldNode>.Instance;
            }

            // The return value is ignored, so both fields are produced even when no backing type
            // was found.
            TryResolveBackingType(out string backingType);
            return new[]
            {
                CreateNameField(),
                CreateValueField(backingType)
            };
        }

        /// <inheritdoc cref="TypeNodeExtension.TryGetField"/>
        public override bool TryGetField(VariableName name, out IFieldNode node)
        {
            // Builds a new node on each lookup instead of scanning GetFields, so no filter applies
            // here.
            if (name.Equals("name"))
            {
                node = CreateNameField();
            }
            else if (name.Equals("value"))
            {
                // Resolution is repeated on every value lookup, because nothing is cached.
                TryResolveBackingType(out string backingType);
                node = CreateValueField(backingType);
            }
            else
            {
                node = null;
            }

            return node != null;
        }

        /// <summary>
        /// As with fields, static methods appear only for non-original member requests.
        /// </summary>
        public override IEnumerable<IMethodNode> GetMethods(TypeMemberFilter filter)
        {
            if ((filter & TypeMemberFilter.NotResolveOriginalMembers) == 0)
            {
                return EmptyArray<IMethodNode>.Instance;
            }

            // The resolved backing type (possibly null) types the value parameter of from and
            // tryFrom.
            TryResolveBackingType(out string backingType);
            // from returns the enum's qualified name, tryFrom that name with "|null", and cases
            // that name with "[]".
            return new IMethodNode[]
            {
                PHP.VisualStudio.Language.Nodes.Library.LibraryMethodNode.Create(new Renvilia.PHP.Manual.Model.Function()
                {
                    Name = "from",
                    Attributes = Renvilia.PHP.Manual.Model.MemberAttributes.Public | Renvilia.PHP.Manual.Model.MemberAttributes.Static,
                    Parameters = new[] { new Renvilia.PHP.Manual.Model.FunctionParameter() { Name = "value", Type = backingType } },
                    ReturnType = TypeNode.QualifiedName.ToString()
                }, (BaseNode)TypeNode),
                PHP.VisualStudio.Language.Nodes.Library.LibraryMethodNode.Create(new Renvilia.PHP.Manual.Model.Function()
                {
                    Name = "tryFrom",
                    Attributes = Renvilia.PHP.Manual.Model.MemberAttributes.Public | Renvilia.PHP.Manual.Model.MemberAttributes.Static,
                    Parameters = new[] { new Renvilia.PHP.Manual.Model.FunctionParameter() { Name = "value", Type = backingType } },
                    ReturnType = $"{TypeNode.QualifiedName}|null"
                }, (BaseNode)TypeNode),
                PHP.VisualStudio.Language.Nodes.Library.LibraryMethodNode.Create(new Renvilia.PHP.Manual.Model.Function()
                {
                    Name = "cases",
                    Attributes = Renvilia.PHP.Manual.Model.MemberAttributes.Public | Renvilia.PHP.Manual.Model.MemberAttributes.Static,
                    ReturnType = $"{TypeNode.QualifiedName}[]"
                }, (BaseNode)TypeNode)
            };
        }
    }

	/// <summary>
	/// Base of the extension chain: subclasses supply members and Next, and the helpers here build
	/// lookups on top of them.
	/// </summary>
	internal abstract class TypeNodeExtension
    {
        public abstract IEnumerable<IMethodNode> GetMethods(TypeMemberFilter filter);

        public abstract IEnumerable<IFieldNode> GetFields(TypeMemberFilter filter);

        /// <summary>
        /// The next extension in the handled chain. Can be <c>null</c>.
        /// </summary>
        public abstract TypeNodeExtension Next { get; }

        #region Helper Methods (Arity-0)

        /// <summary>
        /// Scans GetMethods with the default filter and returns the first name match. The match
        /// ignores case, as PHP method names do.
        /// </summary>
        public virtual bool TryGetMethod(Name name, out ITableFunction method)
        {
            method = null;
            var methods = GetMethods(TypeMemberFilter.DefaultBehavior);

            // Skips enumeration when the result is known to be empty.
            if (!methods.IsEmptyForSure())
            {
                var m = name.Value;

                foreach (var method_iter in methods)
                {
                    if (string.Equals(method_iter.Name, m, StringComparison.OrdinalIgnoreCase))
                    {
                        method = method_iter;
                        break;
                    }
                }
            }

            return method != null;
        }

        /// <summary>
        /// Scans GetFields with the default filter and returns the first field whose name
        /// VariableName.Equals accepts.
        /// </summary>
        public virtual bool TryGetField(VariableName name, out IFieldNode node)
        {
            var fields = GetFields(TypeMemberFilter.DefaultBehavior);

            if (!fields.IsEmptyForSure())
            {
                foreach (var field in fields)
                {
                    if (name.Equals(field.Name))
                    {
                        node = field;
                        return true;
                    }
                }
            }

            node = null;
            return false;
        }

        #endregion

        #region Extension Methods

        /// <summary>
        /// Walks from the given head through Next and returns the first extension assignable to
        /// TExtension. A null list yields false.
        /// </summary>
        internal static bool TryGetExtension<TExtension>(TypeNodeExtension list, out TExtension obj)
            where TExtension : TypeNodeExtension
        {
            for (var scan = list; scan != null; scan = scan.Next)
            {
                if ((obj = scan as TExtension) != null)
                {
                    return true;
                }
            }

            obj = null;
            return false;
        }

        #endregion
    }

    internal class TypeNodeFacade : TypeNodeExtension
    {
        /// <summary>
        /// Accessor string read from the facade declaration, used to resolve the service class.
        /// </summary>
        public string FacadeAccessor { get; }

        private INodesCollection Tables { get; }

        private ITypeNode TypeNode { get; }

        public override TypeNodeExtension Next { get; }

        private TypeNodeFacade(ITypeNode node, INodesCollection tables, string facadeAccessor, TypeNodeExtension next)
        {
            if (node == null)
            {
                throw new ArgumentNullException(nameof(node));
            }

            TypeNode = node;
            // Null tables or a null accessor throw here; the factory already filters out null
            // tables and null or empty accessors.
            Tables = tables ?? throw new ArgumentNullException(nameof(tables));
            FacadeAccessor = facadeAccessor ?? throw new ArgumentNullException(nameof(facadeAccessor));
            Next = next;
        }


        /// <inheritdoc cref="PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.ILaravelFramework.TryResolveServiceClass"/>
        public bool TryGetFacadeAccessor(out QualifiedName serviceClass)
        {
            // Resolution works only when Tables implements ILaravelFramework. A result with an
            // empty name, or one equal to the facade's own type, is rejected so the facade never
            // maps to itself.
            if (Tables is PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.ILaravelFramework laravelFramework &&
                laravelFramework.TryResolveServiceClass(FacadeAccessor, out serviceClass))
            {
                if (!string.IsNullOrEmpty(serviceClass.Name.Value) && serviceClass != TypeNode.QualifiedName)
                {
                    return true;
                }
            }

            serviceClass = default;
            return false;
        }

        /// <summary>
        /// Collects the class reference tree rooted at the resolved service class. It returns true
        /// only when at least one type node was gathered.
        /// </summary>
        private bool TryGetFacadeContainer(out Renvilia.PHP.ControlFlow.Collections.ValueList<Renvilia.PHP.ControlFlow.TypeRef.Helpers.TypeNodeWithFlags> classes)
        {
            classes = default;

            if (TryGetFacadeAccessor(out var serviceClass))
            {
                // The graph is obtained from Tables and indexed by the service class name to get
                // the root node.
                var index = Renvilia.PHP.ControlFlow.TypeRef.Helpers.ClassRefGraph.Get(Tables);
                return Renvilia.PHP.ControlFlow.TypeRef.Helpers.ClassRefGraphExtensions.CollectTypeNodesTree(index, ref classes, new Renvilia.PHP.ControlFlow.TypeRef.Helpers.ClassRefNode[] { index[serviceClass] }, true) != 0;
            }

            return false;
        }

        public static bool CreateIfAppliable(TypeNode node, ref TypeNodeExtension list)
        {
            // A facade extension is created only when the declaration yields an accessor.
            if (Helpers.FacadeHelpers.TryGetFacadeAccessor(node.TypeDecl, out string facadeAccessor))
            {
                return CreateIfAppliable(node, node.Project.Tables, facadeAccessor, ref list);
            }

            return false;
        }

        public static bool CreateIfAppliable(ITypeNode node, INodesCollection tables, string facadeAccessor, ref TypeNodeExtension list)
        {
            // An empty accessor or missing tables means no extension, and the head stays
            // unchanged.
            if (!string.IsNullOrEmpty(facadeAccessor) && tables != null)
            {
                list = new TypeNodeFacade(node, tables, facadeAccessor, list);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Facades contribute no fields.
        /// </summary>
        public override IEnumerable<IFieldNode> GetFields(TypeMemberFilter filter)
        {
            // NOTE: No special steps here
            return EmptyArray<IFieldNode>.Instance;
        }

        /// <summary>
        /// Overridden so that field lookups on a facade always fail without calling GetFields.
        /// </summary>
        public override bool TryGetField(VariableName name, out IFieldNode node)
        {
            node = null;
            return false;
        }

        public override IEnumerable<IMethodNode> GetMethods(TypeMemberFilter filter)
        {
            // Methods are gathered only for non-original requests and only when the service class
            // tree resolves.
            if ((filter & TypeMemberFilter.NotResolveOriginalMembers) != 0 && TryGetFacadeContainer(out var res))
            {
                var result = new Renvilia.PHP.ControlFlow.Collections.ValueList<IMethodNode>();

                foreach (var element in res)
                {
                    ITypeNode node = element.TypeNode;

                    // The facade type itself and interfaces in the tree are skipped.
                    if (ReferenceEquals(node, TypeNode) || node.IsInterface) continue;

                    // Aliased nodes are replaced by their original type, and the self check is
                    // repeated because the original may be the facade.
                    if (node is IAliasedNode an)
                    {
                        node = an.Original as ITypeNode ?? node;

                        if (ReferenceEquals(node, TypeNode)) continue;
                    }

                    IEnumerable<IMethodNode> methods;

                    if (node is ITypeNodeEx nodeEx)
                    {
                        using (HashSetPool<QualifiedName>.Scoped(out var usedTraits))
                        {
                            // Inherited members are included, and the borrowed trait set goes back
                            // to the pool after the call.
                            methods = nodeEx.GetMethods(usedTraits, TypeMemberFilter.Inherited | TypeMemberFilter.DoNotResolveAliasedMembers);
                        }
                    }
                    else
                    {
                        // Nodes without ITypeNodeEx fall back to their plain Methods.
                        methods = node.Methods;
                    }

                    foreach (var method in methods)
                    {
                        // Static service methods are left out, and each instance method is
                        // re-exposed under its own name as static. For example, an instance method
                        // get on the service appears as a static get on the facade.
                        if (Renvilia.PHP.Syntax.SyntaxFacts.IsStatic(method.MemberAttributes))
                            continue;

                        result.Add(new Library.AliasedMethodNode(method, method.Name, PhpMemberAttributes.Static));
                    }
                }

                // Methods are collected from every type in the tree, with no deduplication by
                // name.
                return result.AsReadOnly();
            }

            return EmptyArray<IMethodNode>.Instance;
        }
    }

}
