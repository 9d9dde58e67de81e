using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Utilities;
using System.Diagnostics.CodeAnalysis;
using Renvilia.PHP.ControlFlow.Nodes;

namespace Renvilia.PHP.ControlFlow.TypeRef.Helpers
{
    /// <summary>
    /// Base node type that represents a class "type" in the context of type reference analysis.
    /// The interior type members are stored in this node as a union of type knowledge from multiple sources.
    /// The class declaration is represented by <see cref="TypeInfo"/> property.
    /// </summary>
    [DebuggerDisplay("{QualifiedName,nq}")]
    public class ClassRefNode : IEquatable<ClassRefNode>, ITableType, ITableWithQualifiedName, ITableWithTypeArguments, ITypeContext, ICallSiteContext, ICallSiteContext2
    {
        /// <summary>
        /// A key identifies one cached lookup: member kind, name and arity. Arity stays -1 for
        /// every key created in this class.
        /// </summary>
        [DebuggerDisplay("{Kind,nq}:{Name,nq}`{Arity}")]
        private struct CacheKey : IEquatable<CacheKey>
        {
            [Flags]
            public enum KindEnum : byte
            {
                Undefined = 0,
                Constant = 1,
                Variable = 2,
                Function = 3,
                WithSubTypes = 4,

                IsStatic = 8,
                IsInstance = 16,
            }

            public KindEnum Kind;
            public string Name;
            public int Arity;

            public CacheKey(KindEnum kind, string name, int arity = -1)
            {
                this.Kind = kind;
                this.Name = name;
                this.Arity = arity;
            }

            public override int GetHashCode()
            {
                // Variable keys hash case-sensitively. All other kinds hash case-insensitively, to
                // agree with Equals below.
                switch (Kind)
                {
                    case KindEnum.Variable:
                        return StringComparer.Ordinal.GetHashCode(Name);
                    default:
                        // Since + binds tighter than ^, this is hash(name) ^ (Kind + Arity). For
                        // Function with the default arity, that is hash ^ (3 + -1) = hash ^ 2.
                        return StringComparer.OrdinalIgnoreCase.GetHashCode(Name) ^ ((byte)Kind) + Arity;
                }
            }

            public bool Equals(CacheKey other)
            {
                switch (Kind)
                {
                    case KindEnum.Variable:
                        // A variable key equals only another variable key, and the names are
                        // compared through VariableName.
                        return other.Kind == KindEnum.Variable
                            ? new VariableName(Name).Equals(other.Name)
                            : false;
                    default:
                        // Kind and arity must match exactly, so lookups with different static or
                        // subtype flags never share an entry.
                        return this.Kind == other.Kind && this.Arity == other.Arity && StringComparer.OrdinalIgnoreCase.Equals(Name, other.Name);
                }
            }
        }

        [DebuggerDisplay("{ContainingClass,nq}::{Member}")]
        private struct CacheValue
        {
            public object Member;
            public ClassRefNode ContainingClass;

            /// <summary>
            /// The cast relies on the key kind matching the stored member type. Function keys hold
            /// ITableFunction and Constant keys hold ITableConstant. A cached miss holds a null
            /// member, and the cast still succeeds.
            /// </summary>
            public MemberValue<T> ToMemberValue<T>() => new MemberValue<T>(ContainingClass, (T)Member);
        }

        /// <summary>Pseudo constant having value of the type's qualified name.</summary>
        class PseudoClassConst : ITableConstant
        {
            readonly QualifiedName _classname;

            public PseudoClassConst(QualifiedName classname)
            {
                _classname = classname;
            }

            public TypeRefMask GetType(ITypeRefContext ctx, ICallSiteContext binding)
            {
                return ctx.GetStringTypeMask();
            }

            public bool TryGetValue(out object value)
            {
                value = _classname.ToString();
                return true;
            }
        }

        private ITableType[] _lazySubtypes;

        protected ClassRefNode[] _baseTypes;

        private Dictionary<CacheKey, CacheValue> _membersCache;

        /// <summary>
        /// Name of the class.
        /// </summary>
        public QualifiedName QualifiedName { get; }

        /// <summary>
        /// Lazily resolved list of inherited types. Value is always '<see langword="class"/>' or '<see langword="interface"/>'.
        /// In case of generics, these are generic names, not actual types.
        /// </summary>
        public virtual ClassRefNode[] BaseTypes
        {
            get => _baseTypes ?? ArrayUtils.Empty<ClassRefNode>();
            // The getter treats an unset array as empty, so null is not accepted here.
            internal set => _baseTypes = value ?? throw new ArgumentNullException();
        }

        /// <summary>
        /// Gets the parent class or <c>null</c>.
        /// </summary>
        public ClassRefNode BaseClass
        {
            get
            {
                var baseclassname = BaseClassName;
                // The parent is found by matching the declared base class name among the
                // non-interface base types. It is null when no base type matches.
                if (baseclassname.HasValue)
                {
                    foreach (var type in BaseTypes)
                    {
                        if (type.IsInterface == false && type.QualifiedName == (QualifiedName)baseclassname)
                        {
                            return type;
                        }
                    }
                }

                //
                return null;
            }
        }

        /// <summary>
        /// Gets array of types that use this trait.
        /// </summary>
        public ITableType[] GetTraitUsers(ClassRefGraph graph)
        {
            return Exists
                ? graph.SubTypes.GetTraitUsers(this.QualifiedName)
                : EmptyArray<ITableType>.Instance;
        }

        /// <summary>
        /// Gets array of types that inherit from this one if is not final.
        /// </summary>
        public ITableType[] GetSubTypes(ClassRefGraph graph)
        {
            // If two threads race here, the first array stored wins, and both return that stored
            // array.
            if (_lazySubtypes == null)
            {
                var subtypes = EmptyArray<ITableType>.Instance;
                // A final class has no subtypes, so the graph is not queried.
                if (!this.IsFinal)
                {
                    subtypes = graph.SubTypes.GetSubTypes(this.QualifiedName);
                }

                // Publishes the array only if no other thread has stored one yet.
                Interlocked.CompareExchange(ref _lazySubtypes, subtypes, null);
            }

            return _lazySubtypes;
        }

        /// <summary>
        /// Current refresh tag of the node.
        /// </summary>
        public int Tag { get; internal set; }

        /// <summary>
        /// Reference to type definition (class declaration, partial class can have multiple type infos).
        /// Can be either <see cref="SourceTypeNode"/> or table <see cref="ITableType"/> entry.
        /// </summary>
        public ITableType TypeInfo { get; internal set; }

        /// <summary>
        /// Gets value indicating the class is <c>&lt;any&gt;</c> (<see cref="QualifiedName"/> is empty) used in <c><see langword="static"/></c> calls, can have multiple <see cref="TypeInfo"/>.
        /// </summary>
        public bool IsRoot => QualifiedName.IsEmpty();

        /// <summary>
        /// Gets value indicating the class declaration exists and can be used to resolve type members.
        /// </summary>
        public bool Exists => TypeInfo != null;

        /// <summary>
        /// Gets node corresponding to given type in unbound graph (eventually <c>this</c> node).
        /// </summary>
        /// <remarks>Not <c>null</c>.</remarks>
        public virtual ClassRefNode/*!*/OriginalNode => this;

        #region Construction

        internal ClassRefNode(QualifiedName qname)
        {
            QualifiedName = qname;
        }

        /// <summary>
        /// Binds the node to a single type argument.
        /// </summary>
        public ClassRefNode Bind(ClassRefGraph graph, TypeRefContext ctx, TypeRefMask typeArg) => Bind(graph, ctx, new[] { typeArg });

        /// <summary>
        /// Uses information from passed binding.
        /// </summary>
        public ClassRefNode Bind(ClassRefGraph graph, TypeRefContext ctx, TypeRefMask[] typeArgs)
        {
            // Without type arguments the node is returned as is. With them, a new bound node is
            // built over the unbound OriginalNode, so binding an already bound node starts from
            // the generic declaration.
            if (typeArgs != null && typeArgs.Length > 0)
            {
                // sanitize byref types and type arguments count
                typeArgs = TypeRefContext.CorrectTypeArguments(this.QualifiedName, ctx, typeArgs, this.TypeInfo);

                // bind generic
                return new BoundClassRefNode(this.OriginalNode, graph, ctx, typeArgs);
            }

            //
            return this;
        }

        /// <summary>
        /// Associates type table type with the node and enqueues it to the <paramref name="graph"/> analysis.
        /// </summary>
        internal virtual ClassRefNode WithTypeInfo(ClassRefGraph graph, ITableType tinfo)
        {
            // Returns the graph's node for a different type info, so nodes stay shared per type
            // info.
            return this.TypeInfo == tinfo
                ? this
                : graph[tinfo];
        }

        #endregion

        #region ITypeContext

        bool ICallSiteContext2.IsEmptyBinding => true;

        QualifiedName? ICallSiteContext2.GetCallingTypeName() => this.QualifiedName;


        /// <summary>
        /// Gets type info of this class.
        /// </summary>
        /// <param name="ctx">Type context.</param>
        /// <returns>Type reference mask for this class.</returns>
        /// <remarks>
        /// Class can be an undetermined class, look up for the type in the table and eventually use type resolver to determine the static type.
        /// </remarks>
        public TypeRefMask GetTypeRefMask(ITypeRefContext ctx)
        {
            return GetTypeRefMask(ctx, (TypeRefMask[])null);
        }

        /// <summary>
        /// Gets type info of this class.
        /// </summary>
        /// <param name="ctx">Type context.</param>
        /// <param name="typeArgs"></param>
        /// <returns>Type reference mask for this class.</returns>
        /// <remarks>
        /// This is called on the <see cref="Call.TypeRef"/>, <see cref="TypeDeclarationContextAlias"/>.
        /// </remarks>
        public virtual TypeRefMask GetTypeRefMask(ITypeRefContext ctx, TypeRefMask[] typeArgs)
        {
            var retval = ctx.GetTypeMask(QualifiedName, this, (ICallSiteContext)null, typeArgs);

            // A final class cannot have subclasses, so the mask excludes them. Every other class,
            // including one with no TypeInfo, keeps them.
            retval = this.IsFinal
                ? retval.WithoutSubClasses
                : retval.WithSubClasses;

            return retval;
        }

        internal TypeRefMask GetTypeRefMask(ITypeRefContext ctx, FunctionCallContext callCtx)
        {
            // resolve generic arguments in given context
            TypeRefMask[] typeArgs = null;
            // Only template arguments are bound from the call context. An unresolved template
            // becomes AnyType. If no argument is a template, typeArgs stays null.
            if (this.TypeArguments is TypeAliasRef[] tmasks && tmasks.Length != 0)
            {
                using (var shandle = ListPool<TypeRefMask>.Scoped(out var tmp))
                {
                    for (int i = 0; i < tmasks.Length; i++)
                    {
                        if (tmasks[i].IsTemplateTypeArgument)
                        {
                            tmp.Add(callCtx.TryBindTemplateType(tmasks[i].Name, ctx, out var tmask) ? tmask : TypeRefMask.AnyType);
                        }
                    }

                    if (tmp.Count != 0)
                    {
                        typeArgs = tmp.ToArray();
                    }
                }
            }

            return ctx.GetTypeMask(QualifiedName, callCtx, callCtx, typeArgs);
        }

        /// <summary>
        /// Resolves the best matching <c>__construct</c> or <c>class name</c> method.
        /// </summary>
        public MemberValue<ITableFunction> ResolveConstructor()
        {
            // Caps the number of classes dequeued at 16. The walk also stops at the first class
            // without TypeInfo.
            int depth = 16;
            MemberValue<ITableFunction> className = default;
            using (var shandle = QueuePool<ClassRefNode>.Scoped(out var queue))
            {
                queue.Enqueue(this);

                // The walk is breadth-first over non-interface base types. The first __construct
                // found wins over any class-name method, even one recorded at a nearer level.
                while (CollectionUtils.TryDequeue(queue, out var current) && depth-- > 0 && current.TypeInfo != null)
                {
                    // constructor in current scope
                    var construct = current.TypeInfo.GetMethod(Name.SpecialMethodNames.Construct);
                    if (construct != null)
                    {
                        return new MemberValue<ITableFunction>(current, construct);
                    }

                    // class name as constructor (deprecated in PHP8)
                    if (className.Member == null && current.QualifiedName.Namespaces.Length == 0)
                    {
                        var method = current.TypeInfo.GetMethod(current.QualifiedName.Name);
                        if (method is ITableTypeMember member && (member.MemberAttributes & PhpMemberAttributes.Abstract) == 0)
                        {
                            className = new MemberValue<ITableFunction>(current, method);
                        }
                    }

                    // visit direct base types
                    foreach (var b in current.BaseTypes)
                    {
                        if (b.IsInterface == false)
                        {
                            queue.Enqueue(b);
                        }
                    }
                }
            }

            //
            return className;
        }

        TypeRefMask ITypeContext.GetSelfTypeRef(ITypeRefContext ctx) => GetTypeRefMask(ctx);

        TypeRefMask ITypeContext.GetParentTypeRef(ITypeRefContext ctx)
        {
            if (this.TypeInfo != null)
            {
                if (this.TypeInfo is ITypeNode node)
                {
                    // A trait has no fixed parent until it is used, so its parent is left as
                    // AnyType.
                    return this.IsTrait
                        ? TypeRefMask.AnyType // ~static within Traits
                        : ctx.GetTypeMask(node.BaseClassName, NameUtils.CreateNamingContext(node), node, this);
                }

                return this.TypeInfo.GetParentTypeRef(ctx);
            }

            //
            return TypeRefMask.AnyType;
        }

        public virtual bool TryBindTemplateType(Name tname, ITypeRefContext ctx, out TypeRefMask tmask)
        {
            tmask = default;
            return false;   // this node cannot bind and resolve the type
        }

        TypeRefMask ICallSiteContext.GetCallingTypeRef(ITypeRefContext ctx, TypeRefMask[] typeArgs)
        {
            return IsTrait
                ? TypeRefMask.AnyType // ~static within Traits
                : GetTypeRefMask(ctx, typeArgs);
        }

        public bool TryGetTypeArgument(ITypeRefContext ctx, Name name, ICallSiteContext binding, out TypeRefMask tmask)
        {
            if (TypeInfo != null)
            {
                return TypeInfo.TryGetTypeArgument(ctx, name, binding, out tmask);
            }
            else
            {
                tmask = default;
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Overrides default <see cref="IEquatable{Scope}"/> so <c>Distinct</c> works.
        /// </summary>
        public bool Equals(ClassRefNode other)
        {
            // Uses reference equality. Two nodes with the same name (for example, bound variants)
            // hash alike but are not equal.
            return this == other;
        }

        public override int GetHashCode()
        {
            return this.QualifiedName.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ClassRefNode);
        }

        public override string ToString()
        {
            return QualifiedName.ToString();
        }

        #region Caching

        bool LookupCache<T>(CacheKey key, out MemberValue<T> member)
        {
            if (_membersCache != null && _membersCache.TryGetValue(key, out var tmp))
            {
                member = tmp.ToMemberValue<T>();
                return true;
            }

            //
            member = default;
            return false;
        }

        void UpdateCache<T>(CacheKey key, MemberValue<T> member)
        {
            if (_membersCache is null)
            {
                // Most nodes cache only a few members, so the dictionary starts small. Access is
                // not synchronized.
                _membersCache = new Dictionary<CacheKey, CacheValue>(1);
            }

            // Misses are stored too (a default MemberValue), so a failed lookup is not repeated.
            _membersCache[key] = new CacheValue
            {
                ContainingClass = member.ContainingClass,
                Member = member.Member,
            };
        }

        #endregion

        #region Member Lookup

        /// <summary>
        /// The color marks one search. A node already tagged with it, directly or through its
        /// original node, has been visited, and returning empty breaks cycles through mixins and
        /// subtypes. The depth bounds recursion into mixins and subtypes to 16 levels.
        /// </summary>
        MemberValue<ITableFunction> ResolveMethod(Name name, CacheKey.KindEnum flags, ClassRefGraph graph, int color, int depth = 16)
        {
            if (this.Tag == color || this.OriginalNode.Tag == color)
            {
                // visited
                return default;
            }

            var enumerator = graph.GetBaseTypes(this, color).GetEnumerator();
            var mixins = ListPool<MixinClassRefNode>.Allocate();
            try
            {
                do
                {
                    var b = enumerator.Current;
                    // A null entry ends the base-type walk.
                    if (b == null)
                    {
                        break;
                    }

                    if (b.TypeInfo is ITableType t)
                    {
                        var method = t.GetMethod(name);

                        if (method != null)
                        {
                            /* exact match */
                            return new MemberValue<ITableFunction>(b, method);
                        }

                        /* processing mixins */
                        if (t is IClassWithMixins tt && depth > 0)
                        {
                            // Only mixins added for this base type are searched in this pass,
                            // starting after those collected for earlier bases.
                            int i = mixins.Count;
                            tt.CollectMixins(mixins, graph, b, this);

                            //
                            for (; i < mixins.Count; i++)
                            {
                                var tmethod = mixins[i].ClassRefNode.ResolveMethod(name, flags, graph, color, depth - 1);
                                if (tmethod.HasValue)
                                {
                                    /* exact match */
                                    return tmethod;
                                }
                            }
                        }
                    }
                } while (enumerator.MoveNext());
            }
            finally
            {
                // Runs on early returns too, so the pooled list is always given back.
                enumerator.Dispose();
                ListPool<MixinClassRefNode>.Free(mixins);
            }

            /* search in derived classes if the member belongs to visited (or not) class */
            if ((flags & CacheKey.KindEnum.WithSubTypes) != 0 && depth > 0)
            {
                var subtypes = IsTrait
                    ? GetTraitUsers(graph)
                    : GetSubTypes(graph);

                for (int i = 0; i < subtypes.Length; i++)
                {
                    var derived = graph.GetNodeForTableType(subtypes[i]);
                    var tmethod = derived.ResolveMethod(name, flags, graph, color, depth - 1);
                    if (tmethod.HasValue)
                    {
                        return tmethod;
                    }
                }
            }

            //
            return default;
        }

        MemberValue<ITableFunction> ResolveMethod(Name name, CacheKey.KindEnum flags, ClassRefGraph graph)
        {
            // Each top-level lookup gets a fresh color, so marks from earlier searches do not hide
            // nodes.
            return ResolveMethod(name, flags, graph, graph.GetNewColor());
        }

        MemberValue<ITableConstant> ResolveConstant(VariableName name, ClassRefGraph graph)
        {
            // Without TypeInfo the constant cannot be resolved.
            if (this.TypeInfo == null)
            {
                return default;
            }

            var value = this.TypeInfo.GetConstant(name);
            if (value != null)
            {
                return new MemberValue<ITableConstant>(this, value);
            }

            foreach (var b in graph.GetBaseTypes(this))
            {
                value = b.TypeInfo?.GetConstant(name);
                if (value != null)
                {
                    return new MemberValue<ITableConstant>(b, value);
                }
            }

            // PHP 5.5 class constants, case-insensitive constant name
            if (StringUtils.EqualsOrdinalIgnoreCase(name.Value, "class"))
            {
                return new MemberValue<ITableConstant>(this, new PseudoClassConst(this.QualifiedName));
            }

            //
            return default;
        }

        public MemberValue<ITableVar> ResolveField(VariableName name, ClassRefGraph graph)
        {
            var color = graph.GetNewColor();

            // Mixin visiting support (might not be the best approach usable when dealing with varying type bindings)
            using (var shandle = ListPool<MixinClassRefNode>.Scoped(out var queue))
            {
                queue.Add(this);

                // At most 16 queue entries are examined, including the starting class.
                for (int i = 0; i < queue.Count && i < 16; i++)
                {
                    var cref = queue[i].ClassRefNode;

                    // Entries without a declaration, or already visited in this search, are
                    // skipped.
                    if (cref.Exists && cref.Tag != color && cref.OriginalNode.Tag != color)
                    {
                        var enumerator = graph.GetBaseTypes(cref, color).GetEnumerator();
                        try
                        {
                            do
                            {
                                var b = enumerator.Current;
                                if (b == null)
                                {
                                    break;
                                }

                                if (b.TypeInfo is ITableType t)
                                {
                                    var field = t.GetField(name);
                                    if (field != null)
                                    {
                                        /* exact match, stop */
                                        return new MemberValue<ITableVar>(b, field);
                                    }

                                    // Mixins are collected only while walking the starting class.
                                    // Entries added from mixins are searched, but they add no
                                    // further mixins.
                                    if (i == 0 && t is IClassWithMixins tt)
                                    {
                                        // include other mixins recursively
                                        tt.CollectMixins(queue, graph, b, this);
                                    }
                                }
                            } while (enumerator.MoveNext());
                        }
                        finally
                        {
                            enumerator.Dispose();
                        }
                    }
                }
            }

            //
            return default;
        }

        /// <summary>
        /// Gets value indicating the method exists in this class, its base types or optionally in its subtypes.
        /// </summary>
        public bool HasMethod(Name name, bool checkSubTypes, ClassRefGraph graph)
        {
            return GetMethod(name, checkSubTypes, graph).HasValue;
        }

        /// <summary>
        /// Gets the method declared in this class, its base types, mixins or optionally in its subtypes. The result is cached.
        /// </summary>
        public MemberValue<ITableFunction> GetMethod(Name name, bool checkSubTypes, ClassRefGraph graph, bool? @static = null)
        {
            // A trait always searches its users, so a method supplied by the using class can be
            // found.
            checkSubTypes |= IsTrait;

            var kind = CacheKey.KindEnum.Function;
            // The static/instance flag only separates cache entries. The resolution below does not
            // read it.
            kind |= @static.HasValue
                ? (@static.Value ? CacheKey.KindEnum.IsStatic : CacheKey.KindEnum.IsInstance)
                : CacheKey.KindEnum.Undefined;
            kind |= checkSubTypes ? CacheKey.KindEnum.WithSubTypes : CacheKey.KindEnum.Undefined;

            var key = new CacheKey(kind, name.Value);
            if (!LookupCache<ITableFunction>(key, out var member))
            {
                UpdateCache(key, member = ResolveMethod(name, kind, graph));
            }

            return member;
        }

        /// <summary>
        /// Gets the class constant declared in this class or its base types. The result is cached.
        /// </summary>
        public MemberValue<ITableConstant> GetConstant(VariableName name, ClassRefGraph graph)
        {
            var key = new CacheKey(CacheKey.KindEnum.Constant, name.Value);
            if (!LookupCache<ITableConstant>(key, out var member))
            {
                UpdateCache(key, member = ResolveConstant(name, graph));
            }

            return member;
        }

        #endregion

        #region ITableType

        public virtual TypeAliasRef[] TypeArguments => TypeInfo != null
            ? ((ITableWithTypeArguments)TypeInfo).TypeArguments
            : TypeAliasRef.EmptyArray;

        public QualifiedNameSpec BaseClassName => TypeInfo != null
            ? TypeInfo.BaseClassName
            : QualifiedNameSpec.Empty;

        public bool IsInterface => TypeInfo != null && TypeInfo.IsInterface;

        public bool IsEnum => TypeInfo != null && TypeInfo.IsEnum;

        public bool IsTrait => TypeInfo != null && TypeInfo.IsTrait;

        public bool IsFinal => TypeInfo != null && TypeInfo.IsFinal;

        public bool IsAbstract => TypeInfo != null && TypeInfo.IsAbstract;

        public bool IsAnonymous => TypeInfo != null && TypeInfo.IsAnonymous;

        public QualifiedNameSpec[] Implements => TypeInfo != null
            ? TypeInfo.Implements
            : QualifiedNameSpec.EmptyArray;

        public ITableFunction GetMethod(Name name)
        {
            return GetMethod(name, null);
        }

        public ITableFunction GetMethod(Name name, HashSet<QualifiedName> visited)
        {
            return TypeInfo?.GetMethod(name, visited);
        }

        public ITableConstant GetConstant(VariableName name)
        {
            return TypeInfo?.GetConstant(name);
        }

        public ITableVar GetField(VariableName name)
        {
            return TypeInfo?.GetField(name);
        }

        #endregion
    }
}
