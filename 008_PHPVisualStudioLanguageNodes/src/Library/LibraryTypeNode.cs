/*
 * Turns one PHP manual-model type (class, interface, trait or enum) into a library node that
 * editor analysis can query, and renders it as PHP stub source. The constructor converts the model
 * once: it parses the name and template arguments, splits type aliases into imports and plain
 * aliases, sorts methods, properties and constants into arrays, joins the mixins, parses trait
 * uses and chains the Eloquent, facade and enum node extensions. Member lookups search the type's
 * own arrays first and then its traits; method lookups also fall back to the extension chain.
 * GenerateCode prints a doc comment, header and member regions, and reports through atLine where a
 * requested node lands. The ITypeContext members resolve self, parent, template arguments and
 * aliases against this type.
 */
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Manual.Model;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.CodeGenerator;
using PHP.VisualStudio.Language.Nodes.Common;
using PHP.VisualStudio.Language.Nodes.Helpers;
using TypeHelpers = PHP.VisualStudio.Language.Nodes.Helpers.TypeHelpers;
using Renvilia.PHP.CodeSense.Parser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    /// <summary>
    /// Every field is assigned in the constructor and none is reassigned afterwards.
    /// </summary>
    internal sealed class LibraryTypeNode : BaseLibraryNode, ITypeNode, ITableType, ITableWithQualifiedName, ITableWithTypeArguments, ITypeContext, INodeWithQualifiedName, ITypeNodeEx, ITypeNodeWithTraits, IClassWithMixins, ITableTypeWithFacade
    {
        readonly LibraryNodeCompatibility _compatibility;
        readonly PhpMemberAttributes _modifiers;
        /// <summary>
        /// Sorted by name with OrdinalIgnoreCase so GetMethod can binary search with the same
        /// comparer; several entries may share a name.
        /// </summary>
        readonly LibraryMethodNode[] _methods;
        readonly IFieldNode[] _fields;
        readonly IConstantNode[] _constants;
        /// <summary>
        /// All mixin type names joined with "|" into one PHPDoc type expression, or null when the
        /// model lists none.
        /// </summary>
        readonly string _mixins;
        /// <summary>
        /// Head of a linked list of extensions walked through Next; null when no extension applied.
        /// </summary>
        readonly TypeNodeExtension _nodeExtensions;
        /// <summary>
        /// Stays null when the model has no aliases, so readers must check for null before
        /// iterating.
        /// </summary>
        readonly TypeAliasRef[] _typeAliases;
        /// <summary>
        /// The initializer only matters until the constructor replaces it with the parsed trait
        /// uses.
        /// </summary>
        readonly TraitsUse[] _traits = EmptyArray<TraitsUse>.Instance;

        public LibraryTypeNode(Renvilia.PHP.Manual.Model.Type t, LibraryNode scope)
            : base(scope)
        {
            _modifiers = t.Attributes.AsPhpMemberAttributes();
            // A compatibility value that cannot be created falls back to the shared "any" instance
            // rather than staying null.
            _compatibility = LibraryNodeCompatibility.TryCreate(t.Compatibility) ?? LibraryNodeCompatibility.AnySingleton;

            //
            StoreUri(t.Uri);
            StoreSummary(t.Summary);
            StoreSeeAlso(t.SeeAlso);

            //
            this.QualifiedName = Intern(QualifiedName.Parse(t.Name, true));
            // Each template parameter name becomes an interned template type ref; a model without
            // type arguments gets the shared empty array.
            this.TypeArguments = t.TypeArguments is { } typeArgumentsSpan 
                ? ((ReadOnlySpan<string>)typeArgumentsSpan).SelectToArray(x => TypeAliasRef.CreateTemplateTypeRef(new Name(Intern(x))))
                : TypeAliasRef.EmptyArray;

            // type aliases: 
            if (t.TypeAliases != null && t.TypeAliases.Count != 0)
            {
                // Pairs with an empty key or value, or an alias that maps to itself, are dropped
                // before parsing.
                _typeAliases = t.TypeAliases
                    .Where(pair => !string.IsNullOrEmpty(pair.Key) && !string.IsNullOrEmpty(pair.Value) && pair.Key != pair.Value)
                    .Select(pair =>
                    {
                        // Example: value "Foo from \A\B" gives p = 3, so the import names "Foo"
                        // taken from class "\A\B" (text after index 3 + 6). A value that starts
                        // with " from " gives p = 0 and is treated as a plain alias.
                        var p = pair.Value.IndexOf(_From_, StringComparison.Ordinal);
                        if (p > 0)
                            // `Alias from CLASS`
                            return TypeAliasRef.CreateImport(new Name(pair.Key), null, this, pair.Value.Substring(0, p),
                                QualifiedName.Parse(pair.Value.Substring(p + _From_.Length), true));
                        else
                            // `Alias`
                            return TypeAliasRef.CreateAlias(new Name(pair.Key), pair.Value, null, this, false);
                    })
                    .ToArray();
            }

            // base class, interfaces:
            this.BaseClassName = LibraryNode.Intern(NameUtils.MakeQualifiedNameSpec(t.BaseClass, null));
            // The static lambda receives this as explicit state, so it captures nothing.
            this.Implements = t.Interfaces.SelectToArray(
                static (qname, _this) => _this.LibraryNode.Intern(NameUtils.MakeQualifiedNameSpec(qname, null)),
                this);

            // methods:

            if (t.Methods != null && t.Methods.Count != 0)
            {
                var methods = new LibraryMethodNode[t.Methods.Count];
                for (int i = 0; i < methods.Length; i++)
                {
                    methods[i] = LibraryMethodNode.Create(t.Methods[i], this);
                }

                // The case-insensitive order is required by the BinarySearch in GetMethod; a
                // different comparer here would make lookups miss.
                NodeComparerByName.OrdinalIgnoreCase.Sort(methods);
                _methods = methods;
            }
            else
            {
                _methods = EmptyArray<LibraryMethodNode>.Instance;
            }

            //

            var fields = new ValueList<IFieldNode>();
            var constants = new ValueList<IConstantNode>();

            // Entries that are neither a property nor a constant are skipped.
            if (t.ConstantsAndProperties != null)
            {
                for (int i = 0; i < t.ConstantsAndProperties.Count; i++)
                {
                    var cp = t.ConstantsAndProperties[i];
                    if (cp.IsProperty)
                    {
                        fields.Add(new LibraryFieldNode(cp, this));
                    }
                    else if (cp.IsConstant)
                    {
                        constants.Add(new LibraryClassConstantNode(cp, this));
                    }
                }

                // Properties are ordered case-sensitively and constants case-insensitively.
                // GetField and GetConstant scan linearly, so this order only affects enumeration.
                fields.Sort(NodeComparerByName.Ordinal);
                constants.Sort(NodeComparerByName.OrdinalIgnoreCase);
            }

            _fields = fields.ToArray();
            _constants = constants.ToArray();

            //
            _mixins = t.Mixins is { Length: > 0 } && t.Mixins.Length > 0 ? Intern(string.Join("|", t.Mixins)) : null;

            //
            TryGetTables(out var tables);

            //
            _traits = TraitHelpers.ParseTraitsUse(this, t.TraitUses);

            // Nodes extensions:
            TypeNodeEloquentExtension.CreateIfAppliable(this, tables, ref _nodeExtensions);
            // Extensions are tried in order (Eloquent, facade, enum), and each one that applies
            // links itself into _nodeExtensions through the ref.
            TypeNodeFacade.CreateIfAppliable(this, tables, t.FacadeAccessor, ref _nodeExtensions);
            // The enum extension takes no tables, unlike the two above.
            TypeNodeEnum.CreateIfAppliable(this, ref _nodeExtensions);
        }

        #region BaseLibraryNode

        public override string ToString() => $"Library: {TypeHelpers.HeaderString(this, true)}";

        #endregion

        #region Type Details / constants

        /// <summary>
        /// The spaces on both sides keep a name that merely contains "from" from being split as an
        /// import.
        /// </summary>
        internal const string _From_ = " from ";

        #endregion

        #region ITypeNode

        public QualifiedName QualifiedName { get; }

        public TypeAliasRef[] TypeArguments { get; } = TypeAliasRef.EmptyArray;

        /// <summary>
        /// A type counts as a class when none of the interface, trait or enum flags are set;
        /// abstract or final classes still qualify.
        /// </summary>
        public bool IsClass => (_modifiers & (PhpMemberAttributes.Interface | PhpMemberAttributes.Trait | PhpMemberAttributes.Enum)) == 0;

        public bool IsInterface => (_modifiers & PhpMemberAttributes.Interface) != 0;

        public bool IsEnum => (_modifiers & PhpMemberAttributes.Enum) != 0;

        public bool IsTrait => (_modifiers & PhpMemberAttributes.Trait) != 0;

        public bool IsFinal => (_modifiers & PhpMemberAttributes.Final) != 0;

        public bool IsAbstract => (_modifiers & PhpMemberAttributes.Abstract) != 0;

        public bool IsAnonymous => false;

        /// <summary>
        /// The node's name is the full qualified name, not just the last segment.
        /// </summary>
        public override string Name => QualifiedName.ToString();

        public override NodeKind Kind => NodeKind.Type;

        /// <summary>
        /// Output is appended to lines. When at is this node, atLine becomes the index of the
        /// header line; members set it themselves when at is one of them.
        /// </summary>
        public override void GenerateCode(List<string> lines, INode at, ref int atLine)
        {
            var qname = QualifiedName;

            // namespace
            if (!qname.IsSimpleName) // always skip the default \ namespace
            {
                // Types in the global namespace get no namespace statement.
                lines.Add($"namespace {qname.NamespacePhpName};");
                lines.Add("");
            }

            var ctx = NameUtils.CreateNamingContext(this);

            // summary
            // @implements <spec>[,<spec>,...]
            var summary = Summary;
            // The doc comment holds the summary, entries for the type arguments, and an
            // @implements tag for each interface that carries a type spec.
            lines.Add(DocCommentFacts.DocCommentPrefix);
            NodeHelpers.GenerateDocCommentSummary(lines, " *", "", summary);
            NodeHelpers.GenerateDocComment(lines, TypeArguments);

            // Interfaces without a TypeSpec appear only in the header, not as tags.
            foreach (var item in Implements)
                if (item.TypeSpec.HasValue)
                    lines.Add(" * @implements " + item.TypeSpec.Value);

            lines.Add(" " + DocCommentFacts.DocCommentSuffix);

            //
            if (at == this) atLine = lines.Count;

            // atLine was captured just before this Add, so it is the 0-based index of the header.
            var header = TypeHelpers.HeaderString(this, false, true, false, ctx);
            lines.Add(header);

            // content
            {
                // Constants, properties and methods are written in that order, each in its own
                // region. Because these properties use TypeMemberFilter.All, trait and extension
                // members are printed too, and OfType drops any that are not library nodes.
                lines.Add("{");

                // 
                var traits = _traits.GenerateCode(ctx);
                // The trait-use text may span several lines; each line is indented by one tab.
                if (!string.IsNullOrEmpty(traits))
                {
                    lines.Add("");
                    foreach (var line in traits.AsSpan().SplitLines())
                    {
                        lines.Add("\t" + line.ToString());
                    }
                }

                // constants
                GenerateCodeOfMembers(lines, Constants.OfType<BaseLibraryNode>(), "Constants", at, ref atLine);

                 // fields
                GenerateCodeOfMembers(lines, Fields.OfType<BaseLibraryNode>(), "Properties", at, ref atLine);

                // methods
                GenerateCodeOfMembers(lines, Methods.OfType<BaseLibraryNode>(), "Functions", at, ref atLine);

                lines.Add("}");
            }
        }

        /// <summary>
        /// An empty sequence writes nothing. Otherwise members are sorted by name (invariant
        /// culture, ignoring case) on a copied list and written inside "#region"/"#endregion".
        /// </summary>
        static void GenerateCodeOfMembers(List<string> lines, IEnumerable<BaseLibraryNode> nodes, string regionName, INode at, ref int atLine)
        {
            var list = nodes.ToList();
            if (list.Count == 0)
                return;

            list.Sort(new Comparison<BaseLibraryNode>((a, b) => string.Compare(a.Name, b.Name, StringComparison.InvariantCultureIgnoreCase)));

            // region
            int start = lines.Count;
            // A blank line separates this region from earlier content, except directly after the
            // opening brace.
            if (lines.Last() != "{")
                lines.Add("");
            lines.Add("#region " + regionName);

            foreach (var m in list)
            {
                lines.Add("");
                // Each member may record its own index into atLine.
                m.GenerateCode(lines, at, ref atLine);
            }

            //
            lines.Add("");
            lines.Add("#endregion");
            // Indentation is applied afterwards by prefixing existing lines instead of inserting
            // new ones, so indices already stored in atLine stay valid. Blank lines are left
            // without a tab.
            for (int i = start; i < lines.Count; i++)
                if (!string.IsNullOrEmpty(lines[i]))
                    lines[i] = "\t" + lines[i];
        }

        internal override LibraryNodeCompatibility Compatibility => _compatibility;


        /// <summary>
        /// Applies only to interfaces.
        /// </summary>
        public QualifiedNameSpec BaseClassName { get; }

        /// <summary>
        /// Each entry is interned through the library node, like BaseClassName.
        /// </summary>
        public QualifiedNameSpec[] Implements { get; }

        #endregion

        /// <summary>
        /// The binary search returns the segment of methods whose names match, ignoring case. One
        /// match is returned directly and several are merged into one function. Otherwise traits
        /// are searched, then each extension in chain order; null means not found.
        /// </summary>
        ITableFunction ITableType.GetMethod(Name name, HashSet<QualifiedName> visited)
        {
            var arrseg = NodeComparerByName.OrdinalIgnoreCase.BinarySearch(_methods, name.Value);
            if (arrseg.Count == 1)
            {
                return arrseg.Array![arrseg.Offset];
            }

            if (arrseg.Count > 1)
            {
                return MergedTableNode<MergedFunction, ITableFunction>.Merge(arrseg);
            }

            if (_traits.Length != 0)
            {
                //
                var resolved = TraitHelpers.FindTraitMethod(this, visited, name);
                if (resolved != null)
                {
                    return resolved;
                }
            }

            // Find through library NodesExtension:
            var extension = _nodeExtensions;
            while (extension != null)
            {
                if (extension.TryGetMethod(name, out ITableFunction method))
                    return method;

                extension = extension.Next;
            }

            //
            return null; // not found
        }

        /// <summary>
        /// Own constants are compared through VariableName equality. When the type uses traits, the
        /// trait result is returned even if it is null, and extensions are never consulted here.
        /// </summary>
        ITableConstant ITableType.GetConstant(VariableName name)
        {
            foreach (var c in _constants)
            {
                if (name.Equals(c.Name))
                    return c;
            }

            // from traits:
            if (_traits.Length != 0)
            {
                return TraitHelpers.GetMemberFromTrait<IConstantNode>(this, name.Value, TypeHelpers.EnumerateTraitConstants, null, StringComparison.Ordinal);
            }

            // was not found
            return null;
        }

        /// <summary>
        /// Same order as GetConstant: own properties first, then traits, and extensions are not
        /// searched.
        /// </summary>
        ITableVar ITableType.GetField(VariableName name)
        {
            foreach (var c in _fields)
            {
                if (name.Equals(c.Name))
                    return c;
            }

            // from traits:
            if (_traits.Length != 0)
            {
                return TraitHelpers.GetMemberFromTrait<IFieldNode>(this, name.Value, TypeHelpers.EnumerateTraitFields, null, StringComparison.Ordinal);
            }

            // Not found
            return null;
        }

        #region IClassNode

        /// <summary>
        /// These three properties pass a null visited set and TypeMemberFilter.All, so they include
        /// trait and extension members.
        /// </summary>
        public IEnumerable<IMethodNode> Methods => ((ITypeNodeEx)this).GetMethods(null, TypeMemberFilter.All);

        public IEnumerable<IFieldNode> Fields => ((ITypeNodeEx)this).GetFields(null, TypeMemberFilter.All);

        public IEnumerable<IConstantNode> Constants => ((ITypeNodeEx)this).GetConstants(null, TypeMemberFilter.All);

        IEnumerable<IMethodNode> ITypeNodeEx.GetMethods(HashSet<QualifiedName> visited, TypeMemberFilter filter)
        {
            IEnumerable<IMethodNode> result = EmptyArray<IMethodNode>.Instance;

            if (_methods.Length != 0)
            {
                // Only the static/instance bits decide which own methods are returned. With both
                // bits set, every own method is returned. With Static alone, only methods not
                // taken from the doc block are returned; with Instance alone, only doc-block
                // methods. With neither bit set, no own methods are returned.
                switch (filter & (TypeMemberFilter.Static | TypeMemberFilter.Instance))
                {
                    case TypeMemberFilter.Static | TypeMemberFilter.Instance:
                        result = _methods;
                        break;

                    case TypeMemberFilter.Static:
                        result = _methods.Where(m => !m.IsFromDocBlock);
                        break;

                    case TypeMemberFilter.Instance:
                        result = _methods.Where(m => m.IsFromDocBlock);
                        break;
                }
            }

            // from traits
            if ((filter & TypeMemberFilter.Inherits) != 0 && _traits.Length != 0)
            {
                // Trait members are added only when the Inherits bit is set, and visited is passed
                // through to the trait walk.
                result = result.ConcatSafe(TypeHelpers.SelectAsNode(TraitHelpers.GetMembersFromTraits(this, TraitHelpers.s_EnumerateTraitMethods, visited)));
            }

            // from extension
            var extension = _nodeExtensions;
            while (extension != null)
            {
                // Extensions receive the same filter and are added whatever the Inherits bit.
                result = result.ConcatSafe(extension.GetMethods(filter));
                extension = extension.Next;
            }

            return result;
        }

        IEnumerable<IFieldNode> ITypeNodeEx.GetFields(HashSet<QualifiedName> visited, TypeMemberFilter filter)
        {
            IEnumerable<IFieldNode> result = EmptyArray<IFieldNode>.Instance;

            // Sealed, no fields from doc

            if ((filter & TypeMemberFilter.Static) != 0)
            {
                // Own properties are returned only when the Static bit is set; a filter with only
                // Instance yields none of them.
                result = _fields;
            }

            // from traits
            if ((filter & TypeMemberFilter.Inherits) != 0 && _traits.Length != 0)
            {
                result = result.ConcatSafe(TraitHelpers.GetMembersFromTraits<IFieldNode>(this, TypeHelpers.EnumerateTraitFields, visited));
            }

            // from extension
            var extension = _nodeExtensions;
            while (extension != null)
            {
                result = result.ConcatSafe(extension.GetFields(filter));
                extension = extension.Next;
            }

            return result;
        }

        IEnumerable<IConstantNode> ITypeNodeEx.GetConstants(HashSet<QualifiedName> visited, TypeMemberFilter filter)
        {
            IEnumerable<IConstantNode> result = EmptyArray<IConstantNode>.Instance;

            // Sealed, no constants from doc

            if ((filter & TypeMemberFilter.Static) != 0)
            {
                // Unlike methods and properties, constants are never taken from the extension
                // chain.
                result = _constants;
            }

            // from traits
            if ((filter & TypeMemberFilter.Inherits) != 0 && _traits.Length != 0)
            {
                result = result.ConcatSafe(TraitHelpers.GetMembersFromTraits<IConstantNode>(this, TypeHelpers.EnumerateTraitConstants, visited));
            }

            return result;
        }

        #endregion

        #region IClassWithMixins

        /// <summary>
        /// Well-known mixins are collected first. Then the joined _mixins string is parsed as a
        /// PHPDoc type bound to this type and the call site.
        /// </summary>
        void IClassWithMixins.CollectMixins(List<MixinClassRefNode> result, ClassRefGraph graph, ICallSiteContext binding, ClassRefNode caller)
        {
            TypeNodeMixins.CollectWellKnownMixins(this, result, graph, binding, caller);

            //
            if (_mixins != null)
            {
                var ctx = new TypeRefContext();
                var tmask = PHPDoc.GetTypeMask(ctx, _mixins, null, this, binding.With(caller), false);
                // self and parent are bound to this type by GetTypeMask (types: this); template
                // types are replaced by their bounds before object types are pulled out of the mask.
                tmask = ctx.WithTypeArgumentsConstraints(tmask);

                foreach (var cref in ctx.GetObjectTypes(tmask))
                {
                    // Each object type is looked up in the graph by qualified name and bound with
                    // its own type arguments before being added.
                    result.Add(new MixinClassRefNode(graph[cref.QualifiedName].Bind(graph, ctx, cref.TypeArguments)));
                }
            }
        }

        #endregion

        #region ITypeNodeWithTraits

        TraitsUse[] ITableTypeWithTraits.Traits => _traits;

        /// <summary>
        /// Returns null when the tables cannot be obtained.
        /// </summary>
        INodesCollection ITypeNodeWithTraits.Tables => TryGetTables(out var r) ? r : null;

        #endregion

        #region ITableTypeWithFacade

        bool ITableTypeWithFacade.TryGetFacadeAccessor(out string facadeAccessor, out QualifiedName serviceClass)
        {
            // Succeeds only when a facade extension exists and it resolves a service class.
            if (TypeNodeExtension.TryGetExtension<TypeNodeFacade>(this._nodeExtensions, out var facade) && facade.TryGetFacadeAccessor(out serviceClass))
            {
                facadeAccessor = facade.FacadeAccessor;
                return true;
            }

            // On failure the out values are an empty accessor and a default name, never null.
            facadeAccessor = string.Empty;
            serviceClass = default;
            return false;
        }

        #endregion

        #region ITypeContext

        TypeRefMask ITypeContext.GetSelfTypeRef(ITypeRefContext ctx)
        {
            // A trait reports any type for self; every other kind reports its own qualified name.
            return IsTrait ? TypeRefMask.AnyType : ctx.GetTypeMask(QualifiedName, this);
        }

        TypeRefMask ITypeContext.GetParentTypeRef(ITypeRefContext ctx)
        {
            // Parent resolves from BaseClassName.
            return ctx.GetTypeMask(BaseClassName, null, this);
        }

        bool ITypeContext.TryGetTypeArgument(ITypeRefContext ctx, Name name, ICallSiteContext binding, out TypeRefMask tmask)
        {
            // Template arguments are searched before aliases, so a template parameter hides an
            // alias with the same name.
            if (TypeArguments.TryFind(name, out var typeAlias))
            {
                // An imported type found among the type arguments yields any type instead of being
                // resolved.
                tmask = typeAlias.IsImportedType ? TypeRefMask.AnyType : ctx.GetTypeMask(typeAlias);
                return true;
            }

            // 
            if (_typeAliases != null)
            {
                // The first alias whose name matches wins. Imported aliases are resolved through
                // the library node; plain aliases resolve from their own text.
                foreach (var alias in _typeAliases)
                {
                    if (name.Equals(alias.Name))
                    {
                        tmask = alias.IsImportedType
                            ? ctx.GetImportedTypeMask(this.LibraryNode, alias)
                            : ctx.GetTypeMask(alias);
                        return true;
                    }
                }
            }

            //
            tmask = default;
            return false;
        }

        #endregion
    }
}
