/*
 * Shared base for library functions and methods described by the manual. It builds a fixed
 * description of name, return types, parameters, doc annotations, compatibility and summaries,
 * either from a manual model Function or from explicit values. It then answers the signature
 * queries of IFunctionNode and the flow-analysis interfaces from that data. Each type lookup
 * prefers the doc-comment annotated type over the original type hint when the requested
 * TypeHintKind allows it. GetExpectedParamType turns parameter types into TypeRefMask values and
 * calls the virtual GetExpectedParamTypeFallback when no type text is known. Subclasses supply
 * name storage through StoreName and QualifiedName, and may supply their own TypeContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Common;
using PHP.VisualStudio.Language.Nodes.Helpers;
using Resx = PHP.VisualStudio.Language.Nodes.Resources;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    /// <summary>
    /// Represents a function node.
    /// </summary>
    public abstract class LibraryFunctionNodeBase : BaseLibraryNode, IFunctionNode, IFlowThroughBehavior, IFlowContextNode, ITypeContext, INodeWithThrows
    {
        #region ReturnType

        /// <summary>
        /// Doc-comment return type from the manual; ReturnType and GetReturnType prefer it over
        /// _originalReturnType, and NoReturnFlags checks both for the never type.
        /// </summary>
        protected readonly string _annotatedReturnType;
        protected readonly string _originalReturnType;

        public string ReturnType => _annotatedReturnType ?? _originalReturnType;
        
        /// <summary>
        /// Template type parameters declared by the function; filled only by the manual-model
        /// constructor and searched by TryGetTypeArgument when resolving a type name.
        /// </summary>
        public TypeAliasRef[] TypeArguments { get; } = TypeAliasRef.EmptyArray;

        #endregion

        #region Params

        /// <summary>
        /// Compact per-parameter record: annotated type and original hint are kept apart so callers
        /// can ask for either, and the by-ref and variadic bits share one byte flag field.
        /// </summary>
        public struct ParameterNode
        {
            [Flags]
            enum ParameterNodeFlags : byte
            {
                Default = 0,
                IsByRef = 1,
                IsVarArg = 2,
            }

            ParameterNodeFlags _flags;
            public string Name;
            public string AnnotatedType;
            public string OriginalTypeHint;
            public string InitValue;

            /// <summary>
            /// Effective type used by GetExpectedParamType: the annotation when present, else the
            /// declared hint, else null.
            /// </summary>
            public string Type => AnnotatedType ?? OriginalTypeHint;
            public bool IsByRef => (_flags & ParameterNodeFlags.IsByRef) != 0;
            public bool IsVarArg => (_flags & ParameterNodeFlags.IsVarArg) != 0;

            /// <summary>
            /// Copies a manual parameter, interning every string through the owning node and
            /// setting both flag bits from the model, so a variadic by-reference parameter gets
            /// IsVarArg | IsByRef.
            /// </summary>
            public static ParameterNode Parse(Renvilia.PHP.Manual.Model.FunctionParameter p, LibraryFunctionNodeBase parent)
                => new()
                {
                    Name = parent.Intern(p.Name),
                    AnnotatedType = parent.Intern(NormalizeTypeName(p.Type)),
                    OriginalTypeHint = parent.Intern(NormalizeTypeName(p.TypeHint)),
                    InitValue = parent.Intern(p.InitialValue),
                    _flags = (p.IsVariadic ? ParameterNodeFlags.IsVarArg : ParameterNodeFlags.Default)
                        | (p.IsByRef ? ParameterNodeFlags.IsByRef : ParameterNodeFlags.Default)

                };

            /// <summary>
            /// Explicit-value construction: only the vararg argument affects the flags, so a
            /// parameter built this way reports IsByRef as false.
            /// </summary>
            public ParameterNode(
                string name,
                string type,
                string? originalTypeHint = null,
                bool reserved1 = false,
                string? initvalue = null,
                bool vararg = false)
            {
                _flags = ParameterNodeFlags.Default;
                Name = name;
                AnnotatedType = type;
                OriginalTypeHint = originalTypeHint;
                InitValue = initvalue;
                if (vararg)
                {
                    _flags |= ParameterNodeFlags.IsVarArg;
                }
            }
        }

        /// <summary>
        /// Non-null after either constructor, since both fall back to an empty array; the index
        /// checks below can therefore read Length directly.
        /// </summary>
        readonly ParameterNode[] _parameters;

        #endregion

        /// <summary>
        /// Doc-block entries parsed from the manual's annotation lines, or null when there were
        /// none; IsPure, IFlowContextNode.Entries and PostFlow read it.
        /// </summary>
        readonly IDocEntry _annotations;
        private readonly LibraryNodeCompatibility _compatibility;

        /// <summary>
        /// Called first in both constructors, before any subclass constructor body runs, so
        /// implementations may only assign their own name field.
        /// </summary>
        protected abstract void StoreName(string name);
        public abstract QualifiedName QualifiedName { get; }

        /// <summary>
        /// Context in which parameter type names are resolved; a subclass can return itself with
        /// its own ITypeContext so self, parent and type arguments resolve against a declaring
        /// type.
        /// </summary>
        protected virtual ITypeContext TypeContext => this;
        /// <summary>
        /// The name is stored before anything else; then come annotations, compatibility, texts,
        /// return types, parameters and type arguments.
        /// </summary>
        protected LibraryFunctionNodeBase(Renvilia.PHP.Manual.Model.Function node, BaseNode scope) : base(scope)
        {
            StoreName(node.Name);

            // Rebuilds a doc comment from the raw annotation lines: opening marker, each line
            // prefixed with " * ", then the closing marker, so the standard doc-block parser can
            // read them; Span.Invalid gives the block no source position.
            if (node.Annotations != null && node.Annotations.Length > 0)
            {
                var sb = StringBuilderPool.Allocate();
                sb.AppendLine(DocCommentFacts.DocCommentPrefix);
                foreach (var line in node.Annotations)
                {
                    sb.Append(" * ");
                    sb.AppendLine(line);
                }
                sb.AppendLine(DocCommentFacts.DocCommentSuffix);

                // The null-conditional leaves _annotations null if the factory returns no block.
                _annotations = DocBlockFactory.Instance.CreateDocBlock(
                    Span.Invalid,
                    sb.GetStringAndFree())?.Entries;
            }


            // A missing or unusable compatibility record becomes the shared any-version instance,
            // so this constructor never leaves _compatibility null.
            _compatibility = LibraryNodeCompatibility.TryCreate(node.Compatibility) ?? LibraryNodeCompatibility.AnySingleton;
            StoreUri(node.Uri);
            StoreSummary(node.Summary);
            StoreReturnSummary(node.ReturnSummary);
            StoreSeeAlso(node.SeeAlso);
            StoreThrows(node.Throws);

            // Either return type may end up null when the manual gives none, which GetReturnType
            // reports as TypeHintValue.Default.
            _annotatedReturnType = Intern(NormalizeTypeName(node.ReturnType));
            _originalReturnType = Intern(NormalizeTypeName(node.ReturnTypeHint));

            var parameters = node.Parameters;
            if (parameters != null && parameters.Length > 0)
            {
                // Each parameter's summary is stored by index next to its parsed record, so
                // ResolveParamSummary(i) describes _parameters[i].
                var pinfos = new ParameterNode[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    StoreParamSummary(parameters[i].Summary, i);
                    pinfos[i] = ParameterNode.Parse(parameters[i], this);
                }

                this._parameters = pinfos;
            }
            else
            {
                this._parameters = Array.Empty<ParameterNode>();
            }

            TypeArguments = CollectTypeArguments(node);
        }

        /// <summary>
        /// Wraps each declared type-argument name, interned, as a template type reference; returns
        /// the shared empty array when there are none.
        /// </summary>
        private TypeAliasRef[] CollectTypeArguments(Renvilia.PHP.Manual.Model.Member node)
        {
            var typeArguments = node.TypeArguments;
            if (typeArguments == null || typeArguments.Length == 0)
            {
                return TypeAliasRef.EmptyArray;
            }

            var result = new TypeAliasRef[typeArguments.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = TypeAliasRef.CreateTemplateTypeRef(new Name(Intern(typeArguments[i])));
            }

            return result;
        }

        /// <summary>
        /// No annotations, original hints or type arguments are set on this path, so the return
        /// type lives only in the annotated slot and IsPure reports null.
        /// </summary>
        protected LibraryFunctionNodeBase(
            // required,
            string name,
            // utilities,
            Func<string>? summary = null,
            string? returnType = null,
            Func<string>? returnSummary = null,
            // positional:
            string? extension = null,
            string? phpversion = null,
            string? deprecatedversion = null,
            // internal ctor:
            BaseNode? scope = null,
            // final ones:
            ParameterNode[]? parameters = null
        ) : base(scope)
        {
            StoreName(name);

            _compatibility = LibraryNodeCompatibility.TryCreate(new Renvilia.PHP.Manual.Model.CompatibilityInfo() { AvailableVersionRange = phpversion, DeprecatedFrom = deprecatedversion }) ?? LibraryNodeCompatibility.AnySingleton;

            _annotatedReturnType = Intern(returnType);
            _parameters = parameters ?? [];
            
            StoreSummary(summary);
            StoreReturnSummary(returnSummary);
        }

        #region BaseNode

        public override string Name => QualifiedName.ToString();
        public override NodeKind Kind => NodeKind.Function;

        /// <summary>
        /// Emits a PHP stub declaration: the doc comment lines, then one header line written with
        /// original type hints and the scope's naming context.
        /// </summary>
        public override void GenerateCode(List<string> lines, INode at, ref int atLine)
        {
            var naming = (Scope as ITypeNode).CreateNamingContext();

            // docblock
            this.GenerateDocComment(lines, string.Empty, naming);

            // Taken after the doc comment is added, so when this node is the requested position
            // atLine is the index the header line is about to take.
            if (ReferenceEquals(at, this))
                atLine = lines.Count;

            var header = this.HeaderString(true, TypeHintKind.Original, TypeHintKind.Original, true, false, false, ~PhpMemberAttributes.None, naming: naming);

            var hasbody = true;
            // Only a type member inside a type node can lose its body; any other node gets the
            // placeholder body text.
            if (this is ITableTypeMember func && Scope is ITypeNode tscope)
            {
                // function in interfaces doesn't have a body:
                if (tscope.IsInterface)
                    hasbody = false;
                else if (func.MemberAttributes.IsAbstract())    // body is specified by inherited types
                    hasbody = false;
            }

            if (hasbody)
            {
                header += " { " + Resx.Texts.Autogenerated_UnknownFuncBody + " }";
            }
            else
            {
                header += ";";
            }

            lines.Add(header);
        }

        #endregion

        internal override LibraryNodeCompatibility Compatibility => _compatibility;

        #region IFunctionSymbol

        /// <summary>
        /// Annotated type when the kind includes DocComment and one exists, otherwise the original
        /// hint when the kind includes a type hint, else TypeHintValue.Default. E.g. annotation
        /// "int[]" with hint "array": the default kind gives "int[]", Original alone gives "array".
        /// </summary>
        public virtual TypeHintValue GetReturnType(TypeHintKind kind = TypeHintKind.Original | TypeHintKind.DocComment)
        {
            if (kind.IsDocComment() && _annotatedReturnType != null)
            {
                return new TypeHintValue(_annotatedReturnType, null, this);
            }

            if (kind.IsTypeHint() && _originalReturnType != null)
            {
                return new TypeHintValue(_originalReturnType, null, this);
            }

            return TypeHintValue.Default;
        }

        public virtual string ReturnSummary => ResolveReturnSummary();

        /// <summary>
        /// Returns null for an index outside the declared parameters; extra arguments are not
        /// mapped onto a variadic one here.
        /// </summary>
        public string GetParameterName(int index)
        {
            var parameters = _parameters;
            if (index < 0 || index >= parameters.Length)
            {
                return null;
            }

            return parameters[index].Name;
        }

        /// <summary>
        /// Indexes past the end map to the last parameter only when it is variadic, so every extra
        /// argument to a by-ref variadic is by-ref. On an empty list LastOrDefault yields a default
        /// struct whose IsVarArg is false, giving false.
        /// </summary>
        public bool IsParamByRef(int index)
        {
            if (index >= 0)
            {
                if (index < _parameters.Length)
                {
                    return _parameters[index].IsByRef;
                }
                else if (_parameters.LastOrDefault().IsVarArg)
                {
                    return _parameters.LastOrDefault().IsByRef;
                }
            }

            return false;
        }

        /// <summary>
        /// Same preference order as GetReturnType, but only for declared indexes; a variadic tail
        /// is not extended here.
        /// </summary>
        public TypeHintValue GetParameterType(int index, TypeHintKind kind = TypeHintKind.Original | TypeHintKind.DocComment)
        {
            if (index >= 0 && index < _parameters.Length)
            {
                var p = _parameters[index];
                if (kind.IsDocComment() && p.AnnotatedType != null)
                {
                    return new TypeHintValue(p.AnnotatedType, null, this);
                }

                if (kind.IsTypeHint() && p.OriginalTypeHint != null)
                {
                    return new TypeHintValue(p.OriginalTypeHint, null, this);
                }
            }

            return TypeHintValue.Default;
        }

        public string GetParameterSummary(int index) => ResolveParamSummary(index);

        public string GetParameterInitValue(int index)
        {
            if (index < 0 || index >= _parameters.Length)
            {
                return null;
            }

            return _parameters[index].InitValue;
        }

        /// <summary>
        /// The default kind lets the annotation win over the hint; the mask is flagged as coming
        /// from a hint, and a function with no declared return type gives any type.
        /// </summary>
        public TypeRefMask GetReturnType(ITypeRefContext ctx, ICallSiteContext? binding, ref AnalysisContext state)
        {
            var rtype = this.GetReturnType();   // resolved out of "return" or "@return"
            if (rtype.HasValue)
            {
                return rtype.GetTypeMask(ctx, binding: binding).WithHintFlag;
            }

            return TypeRefMask.AnyType;
        }

        bool ITableFunction.ReturnsStatic => false;

        bool ITableFunction.ReturnsByRef => false;

        /// <summary>
        /// Taken from the first pure tag in the annotations; null means the annotations are silent,
        /// not that the function is impure.
        /// </summary>
        bool? ITableFunction.IsPure
        {
            get
            {
                if (_annotations != null)
                {
                    var e = new DocBlockEntriesEnumerator<IPureTag>(_annotations);
                    if (e.MoveNext())
                    {
                        return e.Current.IsPure;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// The never flag is set when either the hint or the annotation equals the never type name
        /// exactly.
        /// </summary>
        NoReturnFlags ITableFunction.NoReturnFlags
        {
            get
            {
                var flags = NoReturnFlags.None;

                if (_originalReturnType == PHPDoc.NeverTypeName || _annotatedReturnType == PHPDoc.NeverTypeName)
                {
                    flags |= NoReturnFlags.NeverType;
                }

                return flags;
            }
        }

        public int ParamsCount => _parameters.Length;

        /// <summary>
        /// Counts leading parameters up to the first one with a default value, skipping variadic
        /// ones. E.g. (a, b, c = 1) gives 2; (a, ...rest) gives 1; (a = 1, b) gives 0 because the
        /// loop stops at a.
        /// </summary>
        public int RequiredParamsCount
        {
            get
            {
                int c = 0;

                for(int i = 0;  i < _parameters.Length && _parameters[i].InitValue == null; i++)
                {
                    if (!_parameters[i].IsVarArg)
                        c++;
                }

                return c;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the stored name; on failure index is 0, so only the
        /// return value tells whether a match was found.
        /// </summary>
        public bool TryGetParamByName(string name, out int index)
        {
            for (int i = 0; i < _parameters.Length; i++)
            {
                if (_parameters[i].Name == name)
                {
                    index = i;
                    return true;
                }
            }

            index = 0;
            return false;
        }

        protected virtual TypeRefMask GetExpectedParamTypeFallback(ITypeRefContext ctx, int index, ICallSiteContext? binding) => TypeRefMask.AnyType;

        /// <summary>
        /// Negative indexes give any type, indexes past the end reuse the last parameter only if it
        /// is variadic, and a parameter with no type text goes to GetExpectedParamTypeFallback.
        /// </summary>
        public TypeRefMask GetExpectedParamType(ITypeRefContext ctx, int index, ICallSiteContext? binding)
        {
            if (index < 0)
            {
                return TypeRefMask.AnyType;
            }

            var parameters = _parameters;

            ParameterNode p;
            if (index < parameters.Length)
            {
                p = parameters[index];
            }
            else
            {
                p = parameters.LastOrDefault();
                if (!p.IsVarArg)
                {
                    // index out of range
                    return TypeRefMask.AnyType;
                }
            }


            string phpdoctype = p.Type;
            if (!string.IsNullOrEmpty(phpdoctype))
            {
                var tmask = PHPDoc.GetTypeMask(ctx, phpdoctype, null, TypeContext, binding, false);

                // When the variadic is followed by another parameter, that parameter's type is
                // joined in, and the null and iterable widening below is skipped.
                if (p.IsVarArg && index + 1 < parameters.Length)
                {
                    // hack for func(...$params) having type annotation param
                    phpdoctype = parameters[index + 1].Type;
                    if (phpdoctype != null)
                    {
                        tmask |= PHPDoc.GetTypeMask(ctx, phpdoctype, null, TypeContext, binding, false);
                    }
                }
                else
                {
                    // expected type is only marked as given by the annotation
                    // but it could actually be null!
                    if (!tmask.IsAnyType)
                    {
                        // A default of null, in any letter case, adds null to the mask; a hint of
                        // iterable adds Traversable, e.g. annotation "array" with hint "iterable"
                        // accepts an array or a Traversable.
                        if (string.Equals(p.InitValue, "null", StringComparison.OrdinalIgnoreCase))
                        {
                            tmask |= ctx.GetNullTypeMask();
                        }

                        if (p.OriginalTypeHint == "iterable")
                        {
                            tmask |= ctx.GetTypeMask(NameUtils.SpecialNames.Traversable, TypeContext);
                        }
                    }
                }

                // in case of ...$params => join array type with element type annotation
                if (p.IsVarArg && ctx.IsArray(tmask) && p.AnnotatedType != null)
                {
                    // An annotation such as "int[]" or "array<int>" describes the whole variadic
                    // pack, so one argument's expected type is the element type, int.
                    if (p.AnnotatedType.EndsWith("[]", StringComparison.Ordinal) ||
                        p.AnnotatedType.StartsWith("array", StringComparison.Ordinal))
                    {
                        tmask = ctx.GetElementType(tmask);
                    }
                }

                return tmask;
            }

            // With no annotation or hint, the base fallback returns any type; subclasses may look
            // elsewhere.
            return GetExpectedParamTypeFallback(ctx, index, binding);
        }

        /// <summary>
        /// Checks declared indexes only; an index past the end gives false even when the last
        /// parameter is variadic.
        /// </summary>
        public bool IsParamVariadic(int index)
        {
            var parameters = _parameters;
            return index >= 0 && index < parameters.Length && parameters[index].IsVarArg;
        }

        #endregion

        #region IFlowContext

        IDocEntry IFlowContextNode.Entries => _annotations;
        NamingContext? IFlowContextNode.Naming => null;

        /// <summary>
        /// Whether annotations exist is passed as the assert-tag indicator; library functions never
        /// report a global tag.
        /// </summary>
        bool IFlowThroughBehavior.PostFlow(
            IRoutine? routine,
            LocalsState? state,
            ICallSiteContext? binding,
            List<PostFlowAssertion>? assertions)
            => FlowTroughBehavior.PostFlow(this, hasGlobalTag: false, hasAssertTag: _annotations != null, routine, state, binding, assertions);

        #endregion

        IEnumerable<KeyValuePair<string, string>> INodeWithThrows.Exceptions => ResolveThrows();

        #region ITypeContext

        /// <summary>
        /// The base returns the default mask for both self and parent; LibraryMethodNode supplies
        /// its own implementation.
        /// </summary>
        TypeRefMask ITypeContext.GetSelfTypeRef(ITypeRefContext ctx) => default;

        TypeRefMask ITypeContext.GetParentTypeRef(ITypeRefContext ctx) => default;

        /// <summary>
        /// A matching type argument that is imported is treated as any type rather than resolved.
        /// </summary>
        bool ITypeContext.TryGetTypeArgument(ITypeRefContext ctx, Name name, ICallSiteContext? binding, out TypeRefMask tmask)
        {
            if (TypeArguments.TryFind(name, out var argument))
            {
                tmask = argument.IsImportedType ? TypeRefMask.AnyType : ctx.GetTypeMask(argument);
                return true;
            }

            tmask = default;
            return false;
        }

        #endregion

        /// <summary>
        /// Debug text with a fixed prefix, built without a naming context.
        /// </summary>
        public override string ToString()
        {
            return "Library: " + this.HeaderString(false, TypeHintKind.Original, TypeHintKind.Original, false, true, true, PhpMemberAttributes.None);
        }
    }
}
