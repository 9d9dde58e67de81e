/*
 * Finds the declared type name of a method's return value or of one of its parameters, together
 * with the naming context, typing context and call-site binding needed to resolve it. When the
 * method itself declares no type, the search moves on to the overridden methods of its base types.
 * TypeNameAndNaming pairs a type name with the naming context used to read it, and
 * TypeNameAndContext adds the typing context and binding to that pair. The resolvers take a
 * delegate plus its argument, so the same search serves both return types and parameter types.
 */
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;
using System.Diagnostics;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Library;
using Renvilia.PHP.ControlFlow.TypeRef;

namespace PHP.VisualStudio.Language.Nodes.Ast
{
    [DebuggerDisplay("TypeName: {typeName}")]
    public struct TypeNameAndNaming
    {
        public string typeName;
        public NamingContext naming;

        /// <summary>
        /// A null or empty type name counts as having no value, so the default struct (Empty)
        /// reports HasValue as false.
        /// </summary>
        public bool HasValue => !string.IsNullOrEmpty(typeName);

        public static TypeNameAndNaming Empty => default;

        /// <summary>
        /// A type hint without a value converts to Empty, so its naming context is not kept.
        /// </summary>
        public static implicit operator TypeNameAndNaming(TypeHintValue type)
        {
            if (!type.HasValue)
                return Empty;
            return new TypeNameAndNaming(type.TypeName, type.Naming);
        }

        public TypeNameAndNaming(string typeName, NamingContext naming)
        {
            this.typeName = typeName;
            this.naming = naming;
        }
    }

    /// <summary>
    /// Full resolved type name and its naming context used to resolve types in the type hint.
    /// </summary>
    public struct TypeNameAndContext
    {
        TypeNameAndNaming _typeName;

        /// <summary>Empty value, unknown type and context.</summary>
        public static TypeNameAndContext Empty => default;

        /// <summary>
        /// Indicates the value is not empty and contains valid type name.
        /// </summary>
        public bool HasValue => _typeName.HasValue;

        /// <summary>
        /// Type name holded by the instance.
        /// </summary>
        public string TypeName => _typeName.typeName;
        public NamingContext Naming => _typeName.naming;

        /// <summary>
        /// Typing context at the location where type name has been used.
        /// </summary>
        public ITypeContext TypesContext { get; private set; }
        public ICallSiteContext Binding { get; private set; }

        /// <summary>
        /// This overload is for a plain function declaration and reads the type only from its
        /// PHPDoc block, with no base-type search. A typesCtx passed in takes precedence over the
        /// typing context carried by the resolved hint.
        /// </summary>
        internal static TypeNameAndContext ResolveTypeNameRecursively<TArg>(FunctionDecl function, ITypeContext typesCtx, ICallSiteContext binding, Func<TArg, IDocBlock, TypeHintValue> typeResolver, TArg typeResolverArg)
        {
            if (function.PHPDoc is IDocBlock _doc)
            {
                var type = typeResolver(typeResolverArg, _doc);
                return new TypeNameAndContext()
                {
                    _typeName = type,
                    TypesContext = typesCtx ?? type.TypeContext,
                    Binding = binding,
                };
            }

            return Empty;
        }

        /// <summary>
        /// Returns TypeHintValue.Default when the node is null.
        /// </summary>
        static TypeHintValue GetReturnTypeName(IMethodNode node)
        {
            if (node?.GetReturnType() is TypeHintValue rt)
                return rt;
            return TypeHintValue.Default;
        }

        static TypeHintValue GetParamTypeName(IMethodNode node, int pindex)
        {
            if (node?.GetParameterType(pindex) is TypeHintValue pt)
                return pt;
            return TypeHintValue.Default;
        }

        internal static TypeNameAndContext ResolveReturnTypeNameRecursively(MethodNode method, ICallSiteContext binding)
            => ResolveTypeNameRecursively(method, method.Project.Tables, binding, (_method, node) => GetReturnTypeName(node), method);

        internal static TypeNameAndContext ResolveParameterTypeNameRecursively(MethodNode method, ICallSiteContext binding, int pindex)
            => ResolveTypeNameRecursively(method, method.Project.Tables, binding, (_pindex, _node) => GetParamTypeName(_node, _pindex), pindex);

        internal static TypeNameAndContext ResolveParameterTypeNameRecursively(LibraryMethodNode method, ICallSiteContext binding, int pindex)
        {
            // Only the out value is used; when tables is null, the overload below returns Empty
            // instead of searching base types.
            _ = method.TryGetTables(out var tables);

            return ResolveTypeNameRecursively(method, tables, binding, (_pindex, _node) => GetParamTypeName(_node, _pindex), pindex);
        }

        /// <summary>
        /// The method itself is asked first. After that, base types of its class are searched for a
        /// method with the same name, and each one found is asked in turn; the first type name
        /// found wins, otherwise the result is Empty.
        /// </summary>
        internal static TypeNameAndContext ResolveTypeNameRecursively<TArg>(IMethodNode method, INodesCollection tables, ICallSiteContext binding, Func<TArg, IMethodNode, TypeHintValue> typeResolver, TArg typeResolverArg)
        {
            var typename = typeResolver(typeResolverArg, method);
            if (typename.HasValue)
            {
                // The binding is preferred as the typing context when it is an ITypeContext.
                // Otherwise the method itself is used, and failing that, the context carried by
                // the hint.
                return new TypeNameAndContext()
                {
                    _typeName = typename,
                    TypesContext = binding as ITypeContext ?? method as ITypeContext ?? typename.TypeContext,
                    Binding = binding,
                };
            }
            else
            {
                // Private methods and constructors return Empty without any base-type search. The
                // same happens when there are no tables to build the class graph from.
                if (tables == null || (method.MemberAttributes & PhpMemberAttributes.VisibilityMask) == PhpMemberAttributes.Private || Name.SpecialMethodNames.Construct.Equals(method.Name))
                {
                    return Empty;
                }

                ClassRefGraph graph;
                ClassRefNode typeref;

                // When the call-site binding already knows the self type, its graph and self type
                // are reused. The base types then follow that receiver instead of the method's
                // declaring class.
                if (binding is Renvilia.PHP.ControlFlow.TypeRef.IFunctionCallContext fc && fc.SelfType != null)
                {
                    graph = fc.Graph;
                    typeref = fc.SelfType;
                }
                else
                {
                    graph = ClassRefGraph.Get(tables);
                    typeref = graph[method.MemberOf];

                    // If the method's scope is a type node whose qualified name spec carries a
                    // type spec, a class ref is created from that spec and the binding. This
                    // replaces the plain lookup by MemberOf.
                    if ((method as BaseNode)?.Scope is ITypeNode tn)
                    {
                        var naming = tn.GetQualifiedNameSpec();
                        if (naming.TypeSpec.HasValue)
                        {
                            TypeRefContext typeCtx = null;
                            typeref = graph.Create(tn, ref typeCtx, naming, tn, binding);
                        }
                    }
                }

                // Base types are visited in the order the graph yields them, and the loop returns
                // at the first base method whose resolver gives a value.
                var baseTypesEnumerator = graph.GetBaseTypes(typeref).GetEnumerator();
                while (baseTypesEnumerator.MoveNext())
                {
                    var baseType = baseTypesEnumerator.Current;
                    var basemethod = baseType.GetMethod(new Name(method.Name));

                    // Aliased methods are followed back to their original, for at most six hops.
                    if (basemethod is not null)
                    {
                        // deref
                        for (int i = 6; basemethod is IAliasedNode an && i > 0; i--) { basemethod = an.Original as ITableFunction; }
                        if (basemethod.TryGetNodeContract<IMethodNode>(out var overridenmethod))
                        {

                            var basetypename = typeResolver(typeResolverArg, overridenmethod);
                            if (basetypename.HasValue)
                            {
                                // The typing context prefers the overridden method, then the
                                // hint's own context, then the base type. The binding is the base
                                // type combined with the caller's binding, with the caller's
                                // binding as the fallback.
                                return new TypeNameAndContext()
                                {
                                    _typeName = basetypename,
                                    TypesContext = overridenmethod as ITypeContext ?? basetypename.TypeContext ?? baseType,
                                    Binding = baseType.With(binding).WithBindingFallback(binding),
                                };
                            }
                        }
                    }
                }
            }

            // Reached when no base type's method supplies a type name.
            return Empty;
        }
    }
}
