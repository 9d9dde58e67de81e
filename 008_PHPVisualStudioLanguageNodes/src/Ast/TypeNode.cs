/*
 * Adapts a parsed PHP class, interface, trait or enum declaration into a type node that answers
 * member lookups, type masks, mixin discovery and serialization. The constructor stores the
 * declaration, resolves the base class, trait uses and PHPDoc template arguments, then builds a
 * singly linked chain of extensions. Member tables are built lazily from the declaration, sorted
 * by name and cached, so that binary search can serve single-name lookups such as GetMethod and
 * GetField. Enumerations combine three sources, declared members, trait members and extension
 * members, as selected by a TypeMemberFilter. A packed flag word caches PHPDoc and deprecation
 * facts, computed on first read.
 */
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.Manual.Model;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.CodeGenerator;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Common;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Design;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;

using ITypeContext = Renvilia.PHP.Nodes.TypeRef.ITypeContext;
using PrimitiveType = Renvilia.PHP.Syntax.Ast.PrimitiveTypeRef.PrimitiveType;
using Type = Renvilia.PHP.Manual.Model.Type;
using TypeHelpers = PHP.VisualStudio.Language.Nodes.Helpers.TypeHelpers;
using System.Threading;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow.Analysis;

namespace PHP.VisualStudio.Language.Nodes.Ast
{
    /// <summary>
    /// Implementation of <see cref="ITypeNode"/> interface over <see cref="TypeDecl"/> node.
    /// </summary>
    public sealed partial class TypeNode : BaseAstNode,
        ITypeNode, INode, IHasName,
        ITableType, ITableWithQualifiedName, ITableWithTypeArguments,
        ITypeContext, INodeWithQualifiedName, ITypeNodeEx,
        ITypeNodeWithTraits, ITableTypeWithTraits,
        IClassWithMixins, INodeWithDocBlock,
        ITableTypeWithFacade, INodePlatform,
        ISerializableModel<Type>
    {
        #region TypeNode extensions

        /// <summary>
        /// Members declared in the PHPDoc block (@method, @property).
        /// </summary>
        private sealed class PhpDocExtension : TypeNodeExtension
        {
            readonly PhpDocMethodNode[] _methods;
            readonly PhpDocFieldNode[] _properties;

            /// <inheritdoc/>
            public override TypeNodeExtension Next { get; }

            /// <summary>
            /// Private, so the only way to get an instance is CreateIfAppliable, which creates one
            /// only when the PHPDoc block yields at least one member.
            /// </summary>
            PhpDocExtension(PhpDocMethodNode[] methods, PhpDocFieldNode[] properties, TypeNodeExtension next)
            {
                // Linking to the previous head puts this extension in front of every extension
                // created before it in the chain.
                Next = next;
                // The fields keep the same array references that are sorted just below, so the
                // stored arrays end up sorted as well.
                _methods = methods;
                _properties = properties;

                // All this arrays are implicitly sorted so BinarySearch can be used in GetMethods()/GetField() methods.
                NodeComparerByName.OrdinalIgnoreCase.Sort(methods);
                // If the two comparers were swapped, the BinarySearch calls in TryGetMethod and
                // TryGetField would miss names that are present.
                NodeComparerByName.Ordinal.Sort(properties);
            }

            /// <summary>
            /// The effect goes through the ref parameter: when tags are found, a new extension
            /// wrapping the current list becomes the new head; otherwise the list is left as it
            /// was.
            /// </summary>
            public static bool CreateIfAppliable(TypeNode node, ref TypeNodeExtension list)
            {
                // A type without a PHPDoc block gets no extension and leaves the list untouched.
                var phpdoc = node.PHPDocBlock;
                if (phpdoc != null)
                {
                    // Pooled lists are only scratch space here; their contents are copied into
                    // arrays before the lists go back to the pool.
                    var methods = ListPool<PhpDocMethodNode>.Allocate();
                    var properties = ListPool<PhpDocFieldNode>.Allocate();

                    // One pass over the tags collects both kinds, and a single tag is tested
                    // against both patterns independently.
                    foreach (var entry in phpdoc)
                    {
                        // Methods
                        if (entry is MethodTag method && !string.IsNullOrEmpty(method.MethodName))
                        {
                            // A @method tag whose method name is null or empty is skipped, because
                            // it could never be found by name.
                            methods.Add(new PhpDocMethodNode(method, node));
                        }

                        // Fields
                        if (entry is PropertyTag property && property.Variable.HasValue)
                        {
                            // A @property tag without a variable name is skipped, for the same
                            // reason.
                            properties.Add(new PhpDocFieldNode(property, node));
                        }
                    }

                    // An empty PHPDoc, or one without usable tags, adds nothing to the chain, so
                    // lookups do not have to walk an empty extension.
                    if (methods.Count != 0 || properties.Count != 0)
                    {
                        // The arrays are taken before the pooled lists are freed below, so the
                        // extension holds no reference to pooled storage.
                        list = new PhpDocExtension(methods.ToArray(), properties.ToArray(), list);
                    }

                    // Returning the lists after ToArray is what keeps reuse of the pool from
                    // corrupting the extension's members.
                    ListPool<PhpDocMethodNode>.Free(methods);
                    ListPool<PhpDocFieldNode>.Free(properties);
                }

                //
                return false;
            }

            /// <summary>
            /// PHPDoc properties are reported only when the caller's filter includes the PhpDoc
            /// bit; otherwise a shared empty array comes back.
            /// </summary>
            public override IEnumerable<IFieldNode> GetFields(TypeMemberFilter filter)
            {
                return ((filter & TypeMemberFilter.PhpDoc) != TypeMemberFilter.Reset)
                    ? _properties : EmptyArray<IFieldNode>.Instance;
            }

            public override IEnumerable<IMethodNode> GetMethods(TypeMemberFilter filter)
            {
                return ((filter & TypeMemberFilter.PhpDoc) != TypeMemberFilter.Reset)
                    ? _methods : EmptyArray<IMethodNode>.Instance;
            }

            public override bool TryGetMethod(Name name, out ITableFunction method)
            {
                // The search yields a segment with every entry of that name, and Merge combines
                // them into a single table function.
                var tmp = NodeComparerByName.OrdinalIgnoreCase.BinarySearch(_methods, name.Value);
                // Success is reported only when Merge produces a result, so a segment with no
                // matches makes the method return false.
                method = MergedTableNode<MergedFunction, ITableFunction>.Merge(tmp);
                return method != null;
            }

            /// <summary>
            /// Ordinal search, so $Name and $name are different properties, matching the sort order
            /// chosen in the constructor.
            /// </summary>
            public override bool TryGetField(VariableName name, out IFieldNode node)
            {
                var tmp = NodeComparerByName.Ordinal.BinarySearch(_properties, name.Value);
                node = MergedTableNode<MergedProperty, IFieldNode>.Merge(tmp);
                return node != null;
            }
        }

        /// <summary>
        /// Shared, immutable result for pure enums, returned by EnumImplements without allocating
        /// on each call.
        /// </summary>
        static readonly QualifiedNameSpec[] s_UnitEnumImplements = new QualifiedNameSpec[] { new QualifiedNameSpec(TypeNodeEnum.s_UnitEnumInterfaceName) };
        /// <summary>
        /// Shared result for string-backed enums: the backed interface carries a type spec built
        /// from a backslash, "BackedEnum" and PHPDoc.String, followed by the unit enum interface.
        /// </summary>
        static readonly QualifiedNameSpec[] s_BackedEnumImplements_String = new QualifiedNameSpec[]{
            new QualifiedNameSpec(TypeNodeEnum.s_BackedEnumInterfaceName, string.Format("{0}{1}<{2}>", '\\', "BackedEnum", PHPDoc.String)),
            new QualifiedNameSpec(TypeNodeEnum.s_UnitEnumInterfaceName)
        };
        #endregion

        #region Fields & Properties

        /// <summary>
        /// Lazily initialized members casted as TypeMembers.
        /// Declared (non-synthesized) methods.
        /// </summary>
        MethodNode[] _methodsFromDecls;

        /// <summary>
        /// Lazily initialized members casted as TypeMembers.
        /// Declared (non-synthesized) fields & constants.
        /// </summary>
        FieldNode[] _fieldsFromDecls;
        /// <summary>
        /// Declared class constants and enum cases, sorted ordinally and built lazily by
        /// InitClassConstantsFromDecls.
        /// </summary>
        ConstantNode[] _classConstantsFromDecls;

        /// <summary>
        /// Packed bit storage read and written through _ExtraFlags; today only the low four bits
        /// are used.
        /// </summary>
        PackedFlags _flags;
        /// <summary>
        /// Head of the extension chain; it is fixed at construction and walked through Next by
        /// every member lookup.
        /// </summary>
        readonly TypeNodeExtension _nodeExtensions;

        /// <summary>
        /// Describes where each packed field sits in _flags; the extra flags occupy bits 0 to 3.
        /// </summary>
        [Flags]
        enum PackedFlags : ushort
        {
            ExtraFlagsOffset = 0,
            /// <summary>
            /// Evaluates to 0xF, which keeps the four ExtraFlags bits and clears every other bit of
            /// _flags.
            /// </summary>
            ExtraFlagsMask = 0xF << ExtraFlagsOffset,
        }

        /// <summary>
        /// Cached facts about the declaration; the Initialized bit tells apart "not computed yet"
        /// from "computed, no facts set".
        /// </summary>
        [Flags]
        enum ExtraFlags
        {
            Initialized = 1,    // 1 << 0
            IsIgnored = 1 << 1,
            IsInternal = 1 << 2,
            IsDeprecated = 1 << 3,

            /// <summary>
            /// Count and Mask describe the layout and are not facts about a type; Mask equals
            /// ExtraFlagsMask shifted by offset 0.
            /// </summary>
            Count = 4,
            Mask = 0b_1111
        }

        ExtraFlags _ExtraFlags
        {
            get
            {
                // Extracts the four low bits; a value of 0 means nothing has been computed yet.
                var value = (ExtraFlags)((ushort)_flags & (ushort)PackedFlags.ExtraFlagsMask);
                if ((value & ExtraFlags.Initialized) == 0)
                {
                    // load the value and set "Initialized" bit
                    _flags = (_flags & ~PackedFlags.ExtraFlagsMask) | (PackedFlags)((ushort)(value = ResolveExtraFlags(this) | ExtraFlags.Initialized));
                }
                // After the first read the value always has Initialized set, so it is never zero.
                return value;
            }
        }

        static ExtraFlags ResolveExtraFlags(TypeNode node)
        {
            var extraFlags = (ExtraFlags)0;

            if (node.PHPDocBlock.HasInternalTag())
            {
                extraFlags |= ExtraFlags.IsInternal;
            }

            if (node.IsIgnored())
            {
                extraFlags |= ExtraFlags.IsIgnored;
            }

            if (node.TypeDecl.IsDeprecated(out _))
            {
                extraFlags |= ExtraFlags.IsDeprecated;
            }

            return extraFlags;
        }

        /// <summary>
        /// Recomputed on every access from the declaration; name resolution for PHPDoc types and
        /// the base class uses it.
        /// </summary>
        internal Renvilia.PHP.Syntax.NamingContext Naming => TypeDecl.GetNamingContext();

        /// <summary>
        /// Trait uses declared in the type.
        /// </summary>
        public TraitsUse[] Traits { get; }

        /// <summary>
        /// Trait helpers use this to look up trait declarations in the owning project's tables.
        /// </summary>
        INodesCollection ITypeNodeWithTraits.Tables => this.Project.Tables;

        public override LangElement Element => TypeDecl;

        public override string Name { get; }

        /// <summary>
        /// Every type reports Class as its base kind, and ignored or internal types add their
        /// marker bits; deprecation does not change the kind.
        /// </summary>
        public override NodeKind Kind
        {
            get
            {
                var kind = NodeKind.Class;

                var flags = _ExtraFlags;
                // Once the flags are initialized this test always passes, because the Initialized
                // bit is set.
                if (flags != 0)
                {
                    if ((flags & ExtraFlags.IsIgnored) != 0)
                    {
                        kind |= NodeKind.Ignore;
                    }

                    if ((flags & ExtraFlags.IsInternal) != 0)
                    {
                        kind |= NodeKind.Internal;
                    }
                }

                return kind;
            }
        }

        public override IDocBlock PHPDocBlock => TypeDecl.PHPDoc;

        public Renvilia.PHP.Syntax.Ast.TypeDecl TypeDecl { get; }

        public bool IsInterface => (TypeDecl.MemberAttributes & PhpMemberAttributes.Interface) != 0;

        public bool IsEnum => (TypeDecl.MemberAttributes & PhpMemberAttributes.Enum) != 0;

        public bool IsTrait => (TypeDecl.MemberAttributes & PhpMemberAttributes.Trait) != 0;

        /// <summary>
        /// A class is any declaration with none of the interface, trait or enum bits, so abstract
        /// and final classes count as classes.
        /// </summary>
        public bool IsClass => (TypeDecl.MemberAttributes & PhpMemberAttributes.InterfaceOrTraitOrEnum) == 0;

        public bool IsFinal => (TypeDecl.MemberAttributes & PhpMemberAttributes.Final) != 0;

        public bool IsAbstract => (TypeDecl.MemberAttributes & PhpMemberAttributes.Abstract) != 0;

        public bool IsAnonymous => TypeDecl is AnonymousTypeDecl;

        public bool IsReadOnly => (TypeDecl.MemberAttributes & PhpMemberAttributes.Readonly) != 0;

        /// <summary>
        /// Builds the mask that stands for $this or self inside the type.
        /// </summary>
        public TypeRefMask GetSelfTypeRef(ITypeRefContext ctx)
        {
            // A trait has no fixed type of its own, because its code runs inside whichever class
            // uses it, so any type is possible.
            if (IsTrait)
            {
                return TypeRefMask.AnyType;
            }

            var mask = ctx.GetTypeMask(QualifiedName, this);
            // A final class cannot have subclasses, so its mask excludes them; for a non-final
            // class the runtime object may be a subclass.
            mask = IsFinal ? mask.WithoutSubClasses : mask.WithSubClasses;

            return mask;
        }

        /// <summary>
        /// Resolves the declared base name with this type's naming context; for a trait, parent
        /// depends on the using class, so any type is returned.
        /// </summary>
        public TypeRefMask GetParentTypeRef(ITypeRefContext ctx)
        {
            if (this.IsTrait)
            {
                return TypeRefMask.AnyType;
            }

            return ctx.GetTypeMask(this.BaseClassName, Naming, this);
        }

        /// <summary>
        /// Resolves a template name such as T from the class PHPDoc into a type mask; names that
        /// are not templates of this element report false with a default mask.
        /// </summary>
        bool ITypeContext.TryGetTypeArgument(ITypeRefContext ctx, Name name, ICallSiteContext binding, out TypeRefMask tmask)
        {
            if (TemplateTypeHelpers.TryGetTemplateVar(this.Element, name, out var template))
            {
                var typeSpec = TypeAliasRef.Create(template.Tag, this.Naming, this);
                // Imported template types are resolved against the project's tables; all other
                // templates go through the call-site binding.
                tmask = typeSpec.IsImportedType
                        ? ctx.GetImportedTypeMask(((IProject)this.Project)?.Tables, typeSpec, null)
                        : ctx.GetTypeMask(typeSpec, binding);
                return true;
            }

            tmask = default(TypeRefMask);
            return false;
        }

        #endregion

        #region Construction

        /// <summary>
        /// Create a new instance of type node that wraps the <paramref name="decl"/> 
        /// that represents class, interface, trait or enum.
        /// </summary>
        /// <param name="decl">Node to wrap.</param>
        /// <param name="scope">Scope of this type.</param>
        public TypeNode(Renvilia.PHP.Syntax.Ast.TypeDecl decl, BaseAstNode scope)
            : base(scope)
        {
            // TypeDecl has to be assigned first, because Naming, PHPDocBlock and the steps below
            // all read it.
            TypeDecl = decl;
            Name = decl.QualifiedName.ToString();

            // The base class, trait uses and type arguments are all resolved before
            // CollectExtensions runs, so extensions built there can rely on them.
            this.BaseClassName = ResolveBaseClassName(decl);
            this.Traits = decl.Members.OfTypeToArray<TypeMemberDecl, TraitsUse>();
            this.TypeArguments = CollectTypeArguments();

            _nodeExtensions = CollectExtensions();
        }

        /// <summary>
        /// Each CreateIfAppliable call may push a new head, so an extension created later sits
        /// nearer the front; the PHPDoc extension, created last, is searched first whenever it
        /// exists.
        /// </summary>
        private TypeNodeExtension CollectExtensions()
        {
            TypeNodeExtension list = null;

            TypeNodeLivewireComponentExtension.CreateIfAppliable(this, ref list);
            TypeNodeEloquentExtension.CreateIfAppliable(this, ref list);
            TypeNodeFacade.CreateIfAppliable(this, ref list);
            TypeNodeEnum.CreateIfAppliable(this, ref list);
            PhpDocExtension.CreateIfAppliable(this, ref list);

            return list;
        }

        static QualifiedNameSpec ResolveBaseClassName(TypeDecl decl)
        {
            // Without an extends clause, or with a reserved class name, the type has no base, and
            // Empty is returned.
            if (decl.BaseClass == null || decl.BaseClass.ClassName.IsReservedClassName)
            {
                return QualifiedNameSpec.Empty;
            }

            var basename = new QualifiedNameSpec(decl.BaseClass.ClassName);

            if (decl.PHPDoc != null)
            {
                // resolved doc extends/implements
                foreach (var extends in decl.PHPDoc.OfType<ExtendsImplementsTag>())
                {
                    var namespec = extends.TypeName;
                    // A tag without a type name contributes nothing and is skipped.
                    if (namespec == null) continue;

                    // resolve all type names, names are not transformed, e.g. self:: etc.
                    // therefore there is no need for naming context
                    foreach (var type in TypeNameParser.Split(namespec))
                    {
                        // A doc name written as parent is rewritten to the real base name, so
                        // @extends parent<T> is treated the same as @extends Base<T>.
                        var rname = NameUtils.MakeQualifiedNameSpec(type, decl.GetNamingContext()).ReplaceParent(basename.QualifiedName);
                        // Doc names that point to any class other than the base, even after the
                        // parent rewrite, are ignored.
                        if (rname.QualifiedName != basename.QualifiedName && !rname.QualifiedName.Equals(new QualifiedName(Renvilia.PHP.Syntax.Name.ParentClassName)))
                        {
                            continue;
                        }

                        // replace (while keeping the tospec signature)
                        basename = new QualifiedNameSpec(basename.QualifiedName, rname.TypeSpec.Value);
                        // Only the first matching name from each tag is used, but a later tag that
                        // matches can still replace the spec again.
                        break;
                    }
                }
            }

            return basename;
        }

        /// <summary>
        /// Only methods attached to a containing element become nodes; the case-insensitive
        /// comparer matches the BinarySearch in GetMethod.
        /// </summary>
        private MethodNode[] CollectDeclaredMethods()
        {
            return this.CollectDeclaredMembers<MethodDecl, MethodNode>(
                (result, tnode, m) =>
                {
                    if (m.ContainingElement != null)
                    {
                        result.Add(new MethodNode(m, tnode));
                    }
                },
                NodeComparerByName.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collects three kinds of fields into one array: declared field lists, promoted
        /// constructor parameters and property declarations, all sorted ordinally for GetField.
        /// </summary>
        private FieldNode[] CollectDeclaredFields()
        {
            return this.CollectDeclaredMembers<TypeMemberDecl, FieldNode>(
                (result, tnode, m) =>
                {
                    // A single declaration list can declare several fields, so each one gets its
                    // own node.
                    if (m is FieldDeclList fields)
                    {
                        // fields
                        foreach (var field in fields.Fields)
                        {
                            if (field.ContainingElement != null)
                            {
                                result.Add(new FieldDeclNode(field, this));
                            }
                        }
                    }
                    else if (m is MethodDecl method)
                    {
                        // constructor property
                        if (method.IsPhp5Constructor() && method.ContainingElement != null)
                        {
                            // Only parameters flagged as constructor properties become fields;
                            // ordinary constructor parameters and null entries are skipped.
                            foreach (var param in method.Signature.FormalParams)
                            {
                                if (param != null && param.IsConstructorProperty)
                                {
                                    result.Add(new ConstructorPropertyNode(param, this));
                                }
                            }
                        }
                    }
                    else if (m is PropertyDecl property)
                    {
                        // property
                        if (property.ContainingElement != null)
                        {
                            result.Add(new PropertyNode(property, this));
                        }
                    }
                },
                NodeComparerByName.Ordinal);
        }

        /// <summary>
        /// Adds the mixins the class graph should treat as extra member sources: well-known mixins
        /// first, then those named in the class PHPDoc.
        /// </summary>
        void IClassWithMixins.CollectMixins(List<MixinClassRefNode> result, ClassRefGraph graph, ICallSiteContext binding, ClassRefNode caller)
        {
            //
            TypeNodeMixins.CollectWellKnownMixins(this, result, graph, binding, caller);

            // Class PHPDoc

            var phpdoc = this.PHPDocBlock;
            // Without a PHPDoc block, only the well-known mixins are added.
            if (phpdoc != null)
            {
                // The type context is created only when the first qualifying tag shows up, and is
                // then shared by every later tag of this class.
                TypeRefContext ctx = null;

                foreach (var mixin in phpdoc.OfType<TypeVarDescTag>())
                {
                    // Tags without a type name cannot be resolved and are skipped.
                    if (string.IsNullOrEmpty(mixin.TypeName)) continue;

                    // A @mixin keeps just Resolve; @extends or @implements add Relation and the
                    // direction, and any other TypeVarDesc tag is skipped.
                    var mflags = MixinFlags.Resolve;

                    if (mixin is MixinTag)
                    {
                    }
                    else if (mixin is RequireExtendsImplementsTag extends)
                    {
                        // @extends, @implements
                        mflags |= MixinFlags.Relation;
                        // Marks whether the relation came from extends or from implements, so
                        // callers can tell the two apart.
                        mflags |= extends.IsRequireExtends ? MixinFlags.RelationFromExtends : MixinFlags.RelationFromImplements;
                    }
                    else
                    {
                        continue;
                    }

                    // Shared context, so type arguments resolved for one tag stay visible when
                    // later tags are resolved.
                    ctx = ctx ?? new TypeRefContext();

                    // resolve mixin type and type arguments
                    var tmask = PHPDoc.GetTypeMask(ctx, mixin.TypeName, this.Naming, this, binding.With(caller, null));

                    // resolve generic type argument (if any)
                    tmask = ctx.WithTypeArgumentsConstraints(tmask, true);

                    // store
                    foreach (var t in ctx.GetObjectTypes(tmask))
                    {
                        // A union mask can hold several object types; each one becomes its own
                        // mixin node, bound with its own type arguments.
                        result.Add(new MixinClassRefNode(graph[t.QualifiedName].Bind(graph, ctx, t.TypeArguments), mflags));
                    }
                }
            }
        }

        /// <summary>
        /// Collects the template parameters declared in the PHPDoc; tags with no identifier, and
        /// aliases that are not templates, are left out.
        /// </summary>
        private TypeAliasRef[] CollectTypeArguments()
        {
            var list = default(ValueList<TypeAliasRef>);
            var phpdoc = PHPDocBlock;
            if (phpdoc != null)
            {
                foreach (var generic in phpdoc.OfType<TypeAliasTag>())
                {
                    if (generic.Identifier.HasValue && generic.IsTemplateTypeArgument)
                    {
                        list.Add(TypeAliasRef.Create(generic, this.Naming, this));
                    }
                }
            }
            // An empty ValueList produces an empty array, so TypeArguments is never null.
            return list.ToArray();
        }

        /// <summary>
        /// Create an array of type nodes from decls and wrap them as siblings under the common parent node <paramref name="scope"/>.
        /// </summary>
        /// <param name="decls">Decls to be converted.</param>
        /// <param name="scope">Parent element of the resulting array.</param>
        internal static TypeNode[] CreateArray(Renvilia.PHP.Syntax.Ast.TypeDecl[] decls, BaseAstNode scope)
        {
            // A null or empty input shares one empty array instead of allocating.
            if (decls == null || decls.Length == 0)
            {
                return EmptyArray<TypeNode>.Instance;
            }
            else
            {
                var result = new TypeNode[decls.Length];

                for (int i = 0; i < result.Length; i++)
                {
                    var decl = decls[i];

                    // Every node gets the same scope, which makes them siblings under that parent.
                    result[i] = new TypeNode(decl, scope);
                }

                return result;
            }
        }

        #endregion

        #region INode

        /// <summary>
        /// The summary is looked up through the project each time; null when none can be resolved.
        /// </summary>
        public override string Summary => this.TryResolveSummary(Project, out var summary) ? summary : null;

        public override string ToString() => "AST: " + this.HeaderString(true, false, false, null, null);


        #endregion

        #region ITypeNode

        /// <summary>
        /// Type arguments declared in the PHPDoc block.
        /// </summary>
        public TypeAliasRef[] TypeArguments { get; }

        /// <summary>
        /// The class, interface or trait base class name.
        /// <see cref="QualifiedNameSpec.Empty"/> if not specified or not applicable (interface, trait).
        /// </summary>
        public QualifiedNameSpec BaseClassName { get; }

        /// <summary>
        /// Builds the implemented-interface list: implicit enum interfaces first, then the declared
        /// ones, then PHPDoc refinements.
        /// </summary>
        QualifiedNameSpec[] ITableType.Implements
        {
            get
            {
                var implements = TypeDecl.ImplementsList; // INamedTypeRef[]
                var enums = EnumImplements();

                // Types with no declared interfaces that are not enums share the empty array.
                if (implements.Length + enums.Length == 0)
                {
                    return EmptyArray<QualifiedNameSpec>.Instance;
                }
                else
                {
                    var result = new ValueList<QualifiedNameSpec>(implements.Length + enums.Length);
                    // Enum interfaces go first, ahead of the declared implements list.
                    result.AddRange(enums);

                    for (int i = 0; i < implements.Length; i++)
                    {
                        result.Add(new QualifiedNameSpec(implements[i].ClassName));
                    }

                    // enrich by phpdoc
                    var phpdoc = TypeDecl.PHPDoc;
                    if (phpdoc != null)
                    {
                        foreach (var entry in phpdoc.OfType<ExtendsImplementsTag>())
                        {
                            var namespec = entry.TypeName;
                            if (namespec == null)
                            {
                                continue;
                            }

                            // resolve all type names, names are not transformed, e.g. self:: etc.
                            // therefore there is no need for naming context
                            foreach (var type in TypeNameParser.Split(namespec))
                            {
                                // The doc name is resolved with this type's naming context before
                                // it is compared.
                                var rname = NameUtils.MakeQualifiedNameSpec(type, Naming);

                                // For example, implements Countable together with @implements
                                // Countable<int> replaces the Countable entry with the richer
                                // spec; doc names with no matching entry are dropped, not
                                // appended.
                                for (int j = 0; j < result.Count; j++)
                                {
                                    if (result[j].QualifiedName == rname.QualifiedName)
                                    {
                                        result[j] = rname;
                                        // Only the first entry with the same qualified name is
                                        // replaced.
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    return result.ToArray();
                }
            }
        }

        /// <summary>
        /// Interfaces implicitly implemented by an enum.
        /// </summary>
        QualifiedNameSpec[] EnumImplements()
        {
            // For a backed enum such as enum E: int, the result is BackedEnum with a spec built
            // from the backing type, plus UnitEnum; a pure enum gets only UnitEnum; non-enums get
            // none.
            if (IsEnum)
            {
                var backingType = AstExtensions.GetEnumBackingType(TypeDecl);
                if (backingType != null)
                {
                    // The string-backed case reuses the static array; other backing types allocate
                    // a new array on each call.
                    if (SemanticUtils.IsPrimitiveType(backingType, out var primitive) && primitive.PrimitiveTypeName == PrimitiveType.@string)
                    {
                        return s_BackedEnumImplements_String;
                    }

                    return new QualifiedNameSpec[]
                    {
                        new QualifiedNameSpec(TypeNodeEnum.s_BackedEnumInterfaceName, string.Format("{0}{1}<{2}>", '\\', TypeNodeEnum.s_BackedEnumInterfaceName, backingType)),
                        new QualifiedNameSpec(TypeNodeEnum.s_UnitEnumInterfaceName)
                    };
                }

                return s_UnitEnumImplements;
            }

            return QualifiedNameSpec.EmptyArray;
        }

        /// <summary>
        /// Declared methods take priority over trait methods, which are searched only when no
        /// declared match exists; an extension match is then merged with that result.
        /// </summary>
        ITableFunction ITableType.GetMethod(Name name, HashSet<QualifiedName> visited)
        {
            // merge from AST and traits
            var fromDecls = NodeComparerByName.OrdinalIgnoreCase.BinarySearch(MethodsFromDecls, name.Value);
            // The visited set is passed through to the trait search, so nested trait uses are
            // followed with that set.
            var m1 = MergedTableNode<MergedFunction, ITableFunction>.Merge(fromDecls) ?? this.FindTraitMethod(visited, name);
            var m2 = TryFindMethod(_nodeExtensions, name);
            // Either side may be missing, and the PHPDoc or framework extension method is combined
            // with the declared or trait method.
            return MergedTableNode<MergedFunction, ITableFunction>.Merge(m1, m2);
        }

        /// <summary>
        /// Walks the chain from the head and stops at the first extension that reports the name.
        /// </summary>
        static ITableFunction TryFindMethod(TypeNodeExtension ext, Name name)
        {
            while (ext != null)
            {
                if (ext.TryGetMethod(name, out var info))
                {
                    return info;
                }

                //
                ext = ext.Next;
            }

            //
            return null;
        }

        /// <summary>
        /// Searches declared constants and enum cases, then traits; extensions are not consulted
        /// for constants.
        /// </summary>
        ITableConstant ITableType.GetConstant(VariableName name)
        {
            // from constant decls
            var from_decls = NodeComparerByName.Ordinal.BinarySearch(ClassConstantsFromDecls, name.Value);
            if (from_decls.Count != 0)
            {
                // When several constants have the same name, the first entry of the matching
                // segment is returned.
                return from_decls.Array[from_decls.Offset];
            }

            // from traits
            if (Traits.Length != 0)
            {
                // The trait search compares names ordinally, so constant names are case-sensitive.
                return this.GetMemberFromTrait<IConstantNode>(name.Value,
                    TypeHelpers.EnumerateTraitConstants, null, StringComparison.Ordinal);
            }

            return null;
        }

        /// <summary>
        /// Unlike GetMethod, extensions come first here, so a field from an extension shadows a
        /// declared field with the same name.
        /// </summary>
        ITableVar ITableType.GetField(VariableName name)
        {
            //  Extension property
            for (var extension = _nodeExtensions; extension != null; extension = extension.Next)
            {
                if (extension.TryGetField(name, out var field))
                {
                    return field;
                }
            }

            // from property decls
            var from_decls = NodeComparerByName.Ordinal.BinarySearch(FieldsFromDecls, name.Value);
            if (from_decls.Count != 0)
            {
                // First entry of the sorted segment holding every declared field with this name.
                return from_decls.Array[from_decls.Offset];
            }

            // from trait fields
            if (Traits.Length != 0)
            {
                return this.GetMemberFromTrait<IFieldNode>(name.Value,
                    TypeHelpers.EnumerateTraitFields, null, StringComparison.Ordinal);
            }

            return null;
        }

        /// <summary>
        /// Fully qualified name.
        /// </summary>
        public QualifiedName QualifiedName => TypeDecl.QualifiedName;

        /// <summary>
        /// Declared methods including traits, extensions and methods from PHPDoc.
        /// </summary>
        public IEnumerable<IMethodNode> Methods
        {
            get
            {
                using (HashSetPool<QualifiedName>.Scoped(out var trait_stack))
                {
                    // Uses the default filter, so declared, trait and extension methods are all
                    // included.
                    return GetMethods(trait_stack, TypeMemberFilter.DefaultFlags);
                }
            }
        }

        /// <summary>
        /// Enumerates methods from the used traits with the visited set shared across nested
        /// traits, then converts each to its method node.
        /// </summary>
        internal IEnumerable<IMethodNode> GetMethodsFromTraits(HashSet<QualifiedName> visited) => this.GetMembersFromTraits<TypeHelpers.TraitMethod>(TraitHelpers.s_EnumerateTraitMethods, visited).SelectAsNode();

        /// <summary>
        /// Declared fields including traits, extensions and fields from PHPDoc.
        /// </summary>
        public IEnumerable<IFieldNode> Fields
        {
            get
            {
                using (HashSetPool<QualifiedName>.Scoped(out var trait_stack))
                {
                    // The trait fields are copied eagerly with ToArraySafe, as the trait methods are,
                    // so the pooled set is not used after it has been returned to the pool.
                    return GetFields(trait_stack, TypeMemberFilter.DefaultFlags);
                }
            }
        }

        /// <summary>
        /// Declared class constants.
        /// </summary>
        public IEnumerable<IConstantNode> Constants
        {
            get
            {
                using (HashSetPool<QualifiedName>.Scoped(out var trait_stack))
                {
                    return GetConstants(trait_stack, TypeMemberFilter.DefaultFlags);
                }
            }
        }

        /// <summary>
        /// Declared methods come first, trait methods next, then each extension in chain order.
        /// </summary>
        public IEnumerable<IMethodNode> GetMethods(HashSet<QualifiedName> visited = null, TypeMemberFilter filter = TypeMemberFilter.DefaultFlags)
        {
            IEnumerable<IMethodNode> result = EmptyArray<IMethodNode>.Instance;

            // from methods decls
            if ((filter & TypeMemberFilter.Declared) != TypeMemberFilter.Reset)
            {
                result = result.ConcatSafe(MethodsFromDecls);
            }

            // from traits
            if ((filter & TypeMemberFilter.Traits) != TypeMemberFilter.Reset && Traits.Length != 0)
            {
                // ToArraySafe takes the trait methods right away, while the visited set passed in
                // is still valid.
                result = result.ConcatSafe(GetMethodsFromTraits(visited).ToArraySafe());
            }

            // Extensions are always asked, regardless of filter bits, and each one checks the
            // filter itself, as the PHPDoc extension does with the PhpDoc bit.
            for (var extension = _nodeExtensions; extension != null; extension = extension.Next)
            {
                result = result.ConcatSafe(extension.GetMethods(filter));
            }

            return result;
        }

        /// <summary>
        /// Same order and filter rules as GetMethods: declared, then traits, then extensions.
        /// </summary>
        public IEnumerable<IFieldNode> GetFields(HashSet<QualifiedName> visited, TypeMemberFilter filter)
        {
            IEnumerable<IFieldNode> result = EmptyArray<IFieldNode>.Instance;

            // from fields decls
            if ((filter & TypeMemberFilter.Declared) != TypeMemberFilter.Reset)
            {
                result = result.ConcatSafe(FieldsFromDecls);
            }

            // from traits
            if ((filter & TypeMemberFilter.Traits) != TypeMemberFilter.Reset && Traits.Length != 0)
            {
                result = result.ConcatSafe(this.GetMembersFromTraits<IFieldNode>(TypeHelpers.EnumerateTraitFields, visited).ToArraySafe());
            }

            for (var extension = _nodeExtensions; extension != null; extension = extension.Next)
            {
                result = result.ConcatSafe(extension.GetFields(filter));
            }

            return result;
        }

        /// <summary>
        /// Constants come only from declarations and traits; extensions add no constants.
        /// </summary>
        public IEnumerable<IConstantNode> GetConstants(HashSet<QualifiedName> visited, TypeMemberFilter filter)
        {
            IEnumerable<IConstantNode> result = EmptyArray<IConstantNode>.Instance;

            // from const decls
            if ((filter & TypeMemberFilter.Declared) != TypeMemberFilter.Reset)
            {
                result = result.ConcatSafe(ClassConstantsFromDecls);
            }

            // from traits
            if ((filter & TypeMemberFilter.Traits) != TypeMemberFilter.Reset && Traits.Length != 0)
            {
                result = result.ConcatSafe(this.GetMembersFromTraits<IConstantNode>(TypeHelpers.EnumerateTraitConstants, visited).ToArraySafe());
            }

            return result;
        }

        IDocBlock INodeWithDocBlock.DocBlock => PHPDocBlock;

        /// <summary>
        /// Only deprecated types run the full platform check; any other type reports OK with null
        /// version and message.
        /// </summary>
        TargetPlatformResult INodePlatform.CheckTargetPlatform(ref PhpEnvironmentId currentEnvironment, out Version version, out string message)
        {
            if ((_ExtraFlags & ExtraFlags.IsDeprecated) != 0)
                return this.CheckTargetPlatform(ref currentEnvironment, out version, out message);

            version = null;
            message = null;

            return TargetPlatformResult.OK;
        }

        #endregion

        #region IModelArrayItem

        /// <summary>
        /// Constructs serializable representation of this instance of Type PHP element.
        /// </summary>
        Type ISerializableModel<Type>.Serialize()
        {
            // Summary localization uses "en", and the base class spec is reduced relative to this
            // declaration.
            var res = new Type
            {
                Name = this.Name,
                Attributes = TypeDecl.MemberAttributes.AsMemberAttributes(),
                Summary = PHPDocBlock.GetSummary().AsLocalizedString("en"),
                TypeArguments = this.GetTypeArgumentsName(),
                BaseClass = BaseClassName.HasValue ? BaseClassName.ReduceTypeSpec(this.TypeDecl) : null,
                Interfaces = this.GetTypeInterfacesName(TypeDecl),
                Mixins = this.GetTypeMixinsName(Project),
                Uri = this.GetRelativeUri(),
                SeeAlso = PHPDocBlock?.GetElementOfType<SeeTag>()?.Text,
            };

            List<Function> methods = new List<Function>();
            List<ConstantOrProperty> constantsAndProperties = new List<ConstantOrProperty>();

            // methods
            using (HashSetPool<QualifiedName>.Scoped(out var trait_stack))
                foreach (var item in GetMethods(trait_stack, TypeMemberFilter.Declared | TypeMemberFilter.PhpDoc))
                    methods.Add(ProjectContainerSerializer.Cleanup(((ISerializableModel<Function>)item).Serialize()));

            // fields
            using (HashSetPool<QualifiedName>.Scoped(out var trait_stack))
                foreach (var item in GetFields(trait_stack, TypeMemberFilter.Declared | TypeMemberFilter.PhpDoc))
                {
                    // Private fields are written out only for traits, since those become part of
                    // the using class; ignored or internal fields are always skipped.
                    if (((item.MemberAttributes & PhpMemberAttributes.VisibilityMask) != PhpMemberAttributes.Private || IsTrait) && (item.Kind & (NodeKind.Ignore | NodeKind.Internal)) == 0)
                        constantsAndProperties.Add(((ISerializableModel<ConstantOrProperty>)item).Serialize());
                }

            // class constants & enum cases
            using (HashSetPool<QualifiedName>.Scoped(out var trait_stack))
                foreach (var item in GetConstants(trait_stack, TypeMemberFilter.Declared | TypeMemberFilter.PhpDoc))
                {
                    // Constants and enum cases are all written out; there is no visibility or kind
                    // filter here.
                    constantsAndProperties.Add(((ISerializableModel<ConstantOrProperty>)item).Serialize());
                }

            // type aliases
            if (PHPDocBlock != null)
            foreach (var typeAlias in PHPDocBlock.OfType<TypeAliasTag>())
            {
                // Template parameters are stored separately as TypeArguments, so only plain
                // aliases and imports are recorded here.
                if (!typeAlias.IsTemplateTypeArgument)
                {
                    // The dictionary is created only for the first alias, so types without aliases
                    // keep TypeAliases null.
                    if (res.TypeAliases == null)
                    {
                        res.TypeAliases = new System.Collections.Generic.Dictionary<string, string>();
                    }

                    if (typeAlias.IsImportType(out var importType, out var importClassFrom))
                    {
                        // Imported aliases are written as "<type> from <class>", with the class
                        // name reduced relative to this declaration.
                        res.TypeAliases[typeAlias.Identifier.Name.Value] = importType + " from " + new TypeSpec(importClassFrom).ReduceTypeSpec(TypeDecl);
                    }
                    else if (typeAlias.IsTypeAliasDefinition && !string.IsNullOrEmpty(typeAlias.TypeName))
                    {
                        // A later alias with the same identifier overwrites an earlier one,
                        // because the assignment is by key.
                        if (typeAlias.Identifier.HasValue)
                        {
                            res.TypeAliases[typeAlias.Identifier.Name.Value] = typeAlias.TypeName;
                        }
                    }
                }
            }

            //
            if (Traits.Length != 0)
            {
                // Trait uses are written as generated source code, not as structured data.
                res.TraitUses = this.Traits.GenerateCode(null);
            }

            //
            if (Element.IsDeprecated(out var deprecatedMessage))
            {
                // A deprecated type records "*" as its deprecation point, together with the
                // message from the deprecation tag.
                res.Compatibility = new CompatibilityInfo
                {
                    DeprecatedFrom = "*",
                    Message = deprecatedMessage,
                };
            }

            //
            if (this.TryGetExtension<TypeNodeFacade>(out var facade))
            {
                res.FacadeAccessor = facade.FacadeAccessor;
            }

            // Empty collections leave the model properties unset instead of setting empty lists.
            if (methods.Count > 0)
            {
                res.Methods = methods;
            }

            if (constantsAndProperties.Count > 0)
            {
                res.ConstantsAndProperties = constantsAndProperties;
            }

            //
            return res;
        }

        #endregion

        #region ITableTypeWithFacade

        /// <summary>
        /// Succeeds only when a facade extension exists and can resolve its service class.
        /// </summary>
        bool ITableTypeWithFacade.TryGetFacadeAccessor(out string facadeAccessor, out QualifiedName serviceClass)
        {
            if (this.TryGetExtension<TypeNodeFacade>(out var facade) &&
                facade.TryGetFacadeAccessor(out serviceClass))
            {
                facadeAccessor = facade.FacadeAccessor;
                return true;
            }
            else
            {
                // On failure both outputs are still assigned: an empty accessor and a name built
                // from the empty base name.
                facadeAccessor = string.Empty;
                serviceClass = new QualifiedName(Renvilia.PHP.Syntax.Name.EmptyBaseName);
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Searches the extension chain for the first extension of the requested type.
        /// </summary>
        internal bool TryGetExtension<TExtension>(out TExtension obj) where TExtension : TypeNodeExtension
        {
            return TypeNodeExtension.TryGetExtension(_nodeExtensions, out obj);
        }

        #region MembersFromDecls

        /// <summary>
        /// Gets the declared (non-synthesized) methods (lazily initialized and cached internally).
        /// </summary>
        internal MethodNode[] MethodsFromDecls => (_methodsFromDecls ?? InitMethodsFromDecls());
        /// <summary>
        /// If threads race, each may build an array, but CompareExchange publishes only the first,
        /// and every caller reads that stored array back.
        /// </summary>
        MethodNode[] InitMethodsFromDecls() => Interlocked.CompareExchange(ref _methodsFromDecls, CollectDeclaredMethods(), null) ?? _methodsFromDecls;

        /// <summary>
        /// Gets the declared (non-synthesized) fields (lazily initialized and cached internally).
        /// </summary>
        internal FieldNode[] FieldsFromDecls => (_fieldsFromDecls ?? InitFieldsFromDecls());
        /// <summary>
        /// The same race-tolerant lazy publication as InitMethodsFromDecls.
        /// </summary>
        FieldNode[] InitFieldsFromDecls() => Interlocked.CompareExchange(ref _fieldsFromDecls, CollectDeclaredFields(), null) ?? _fieldsFromDecls;

        /// <summary>
        /// Gets the declared (non-synthesized) constants (lazily initialized and cached internally).
        /// </summary>
        internal ConstantNode[] ClassConstantsFromDecls => (_classConstantsFromDecls ?? InitClassConstantsFromDecls());
        /// <summary>
        /// Builds one ordinally sorted array of class constants and enum cases, so enum cases are
        /// found through GetConstant like constants.
        /// </summary>
        ConstantNode[] InitClassConstantsFromDecls()
        {
            var consts = this.CollectDeclaredMembers<TypeMemberDecl, ConstantNode>(
                (result, tnode, m) =>
                {
                    // constants
                    if (m is ConstDeclList constList && constList.ContainingElement != null)
                    {
                        // const decl
                        foreach (var c in constList.Constants)
                        {
                            // Null entries in a constant list are skipped.
                            if (c != null)
                            {
                                result.Add(new ClassConstantNode(c, this));
                            }
                        }
                    }
                    else if (m is EnumCaseDecl @case && @case.ContainingElement != null)
                    {
                        // Enum cases become constant nodes, so they sort and search alongside
                        // ordinary class constants.
                        result.Add(new EnumCaseNode(@case, this));
                    }
                },
                NodeComparerByName.Ordinal);

            //
            return Interlocked.CompareExchange(ref _classConstantsFromDecls, consts, null) ?? _classConstantsFromDecls;
        }

        #endregion
    }
}
