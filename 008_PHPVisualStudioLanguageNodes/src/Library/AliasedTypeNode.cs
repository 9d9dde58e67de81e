/*
 * Presents an existing type node under an alias name. QualifiedName, Name and the hash use the
 * alias, while members, flags, lookups, type references and type arguments delegate to the wrapped
 * original. The span, help link and mixin collection are forwarded only when the original
 * implements the matching interface; otherwise they yield null or add nothing.
 */
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using System;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    ///<summary>Represents an aliased type node.</summary>
    internal sealed class AliasedTypeNode : IAliasedTypeNode, IClassWithMixins, INodeWithSpan, INodeWithHelp
    {
        public ITypeNode Original { get; }

        INode IAliasedNode.Original => Original;

        /// <summary>
        /// Alias name.
        /// </summary>
        public QualifiedName AliasName { get; }

        public AliasedTypeNode(ITypeNode node, QualifiedName aliasName)
        {
            // A null original throws; the alias name is stored without checks.
            Original = node ?? throw new ArgumentNullException(nameof(node));
            AliasName = aliasName;
        }

        public bool IsClass => Original.IsClass;

        public bool IsTrait => Original.IsTrait;

        public IEnumerable<IMethodNode> Methods => Original.Methods;

        public IEnumerable<IFieldNode> Fields => Original.Fields;

        public IEnumerable<IConstantNode> Constants => Original.Constants;

        public TypeAliasRef[] TypeArguments => Original.TypeArguments;

        public QualifiedNameSpec BaseClassName => Original.BaseClassName;

        public bool IsFinal => Original.IsFinal;

        public bool IsInterface => Original.IsInterface;

        public bool IsEnum => Original.IsEnum;

        public bool IsAbstract => Original.IsAbstract;

        public bool IsAnonymous => Original.IsAnonymous;

        public QualifiedNameSpec[] Implements => Original.Implements;

        public QualifiedName QualifiedName => AliasName;

        /// <summary>
        /// The full alias text, including any namespace, as produced by QualifiedName.ToString.
        /// </summary>
        public string Name => AliasName.ToString();

        public string Summary => Original.Summary;

        public NodeKind Kind => Original.Kind;

        INodeSpan INodeWithSpan.NodeSpan => (Original as INodeWithSpan)?.NodeSpan;

        string INodeWithHelp.F1HelpUrl => (Original as INodeWithHelp)?.F1HelpUrl;

        public ITableConstant GetConstant(VariableName name) => Original.GetConstant(name);

        public ITableVar GetField(VariableName name) => Original.GetField(name);

        /// <summary>
        /// The visited set is passed to the original unchanged, and lookups run against the
        /// original's members, not the alias name.
        /// </summary>
        public ITableFunction GetMethod(Name name, HashSet<QualifiedName> visited = null) => Original.GetMethod(name, visited);

        /// <summary>
        /// Combines original and alias, so the same type under two aliases hashes differently.
        /// </summary>
        public override int GetHashCode() => Original.GetHashCode() ^ AliasName.GetHashCode();

        /// <summary>
        /// Mixins are collected from the original with the same result list, graph, binding and
        /// caller; an original without mixins leaves the list untouched.
        /// </summary>
        void IClassWithMixins.CollectMixins(List<MixinClassRefNode> result, ClassRefGraph graph, ICallSiteContext binding, ClassRefNode caller)
        {
            (Original as IClassWithMixins)?.CollectMixins(result, graph, binding, caller);
        }

        public TypeRefMask GetSelfTypeRef(ITypeRefContext ctx) => Original.GetSelfTypeRef(ctx);

        public TypeRefMask GetParentTypeRef(ITypeRefContext ctx) => Original.GetParentTypeRef(ctx);

        /// <summary>
        /// Type arguments come from the original's declarations; the alias adds none.
        /// </summary>
        public bool TryGetTypeArgument(ITypeRefContext ctx, Name name, ICallSiteContext binding, out TypeRefMask tmask)
        {
            return Original.TryGetTypeArgument(ctx, name, binding, out tmask);
        }
    }
}
