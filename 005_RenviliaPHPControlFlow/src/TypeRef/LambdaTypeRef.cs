/*
 * Models a PHP closure or callable type as a return type mask, a "this" type mask, a by-ref-return
 * flag and an ordered parameter list. Three factories build it: from a table function resolved at
 * a call site, from name/type pairs (for example parsed doc types), or from a lambda expression's
 * signature and PHPDoc. All masks belong to the ITypeRefContext captured at construction, so
 * Transfer and GetExpectedParamType re-add them into another context before they are used there.
 * The same instance also serves as an ITableFunction and IFunctionNode, which lets call analysis
 * and tooltips treat a lambda type like a declared function.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Ast;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using static Renvilia.PHP.Syntax.Ast.FormalParam;

namespace Renvilia.PHP.ControlFlow.TypeRef
{
    /// <summary>
    /// A lambda or callable type reference.
    /// Contains information about lambda signature.
    /// </summary>
    public sealed class LambdaTypeRef : ITypeRef, IEquatable<LambdaTypeRef>, ICallableTypeRef, IFunctionNode
    {
        /// <summary>
        /// Context that owns every mask held here; GetExpectedParamType converts out of it, and the
        /// INode members cast it to TypeRefContext to print masks.
        /// </summary>
        ITypeRefContext TypeRefContext { get; }

        /// <summary>
        /// Never null after construction; the array is stored as given, not copied, and may be
        /// shared with another instance by Transfer.
        /// </summary>
        private readonly ParameterInfo[] parameters;

        private struct ParameterInfo: IEquatable<ParameterInfo>
        {
            /// <summary>
            /// Unique name of the parameter, without leading '$' character.
            /// </summary>
            public VariableName Name;
            public TypeRefMask Type;
            public FormalParam.Flags Flags;

            /// <summary>
            /// Gets value indicating the parameter type is irrelevant to the context.
            /// </summary>
            public bool IsImmutable => Type.IsVoidOrAnyType;

            /// <summary>
            /// Compares name, flags and type; the array Equals below uses this to compare whole
            /// parameter lists position by position.
            /// </summary>
            public bool Equals(ParameterInfo other) =>
                Name.Equals(other.Name) && Flags == other.Flags && Type == other.Type;
        }

        /// <summary>
        /// The lambda return type reference.
        /// </summary>
        public TypeRefMask LambdaReturnType { get; }

        /// <summary>
        /// The lambda has reference-returning implementation.
        /// </summary>
        public bool ReturnsByRef { get; }

        /// <summary>
        /// Gets "static" or "this" of the lambda instance.
        /// </summary>
        public TypeRefMask LambdaThisType { get; }

        /// <summary>
        /// A null parameter array is replaced by the shared empty array, so later code can read
        /// parameters.Length without a null check.
        /// </summary>
        private LambdaTypeRef(ITypeRefContext ctx, TypeRefMask returnType, bool returnsByRef, TypeRefMask thisType, ParameterInfo[] parameters)
        {
            this.TypeRefContext = ctx;
            this.LambdaReturnType = returnType;
            this.ReturnsByRef = returnsByRef;
            this.LambdaThisType = thisType;
            this.parameters = parameters ?? EmptyArray<ParameterInfo>.Instance;
        }

        /// <summary>
        /// Resolves parameter types of given function with respect to ambiguity.
        /// </summary>
        public static LambdaTypeRef CreateCallableConvert(TypeRefContext ctx, TypeRefMask returnType, ITableFunction function, ICallSiteContext binding)
        {
            var cnt = function.ParamsCount;
            // With zero parameters the shared empty array is used and the loop below does not run.
            var paramsInfo = (cnt > 0) ? new ParameterInfo[cnt] : EmptyArray<ParameterInfo>.Instance;
            for (int i = 0; i < paramsInfo.Length; i++)
            {
                // The expected type is resolved in ctx with the call-site binding, so generic or
                // context-dependent parameters come out already bound.
                var t = function.GetExpectedParamType(ctx, i, binding);

                // The name comes from the function only if it also implements IFunctionNode;
                // otherwise a null name is passed to VariableName.
                paramsInfo[i] = new ParameterInfo()
                {
                    Name = new VariableName((function as IFunctionNode)?.GetParameterName(i)),
                    Type = t,
                    Flags = ((function.IsParamVariadic(i)) ? Flags.IsVariadic : 0) | ((function.IsParamByRef(i)) ? Flags.IsReference : 0),
                };
            }

            // Whatever the source function declares, the result never returns by reference and its
            // "this" type is AnyType.
            return new LambdaTypeRef(ctx, returnType, false, TypeRefMask.AnyType, paramsInfo);
        }

        /// <summary>
        /// Creates a lambda type reference from given return type, "this" type and arguments.
        /// </summary>
        public static LambdaTypeRef Create(ITypeRefContext ctx, TypeRefMask returnType, TypeRefMask thisType = default, NameElementPair<TypeRefMask>[] arguments = null)
        {
            var paramsInfo = EmptyArray<ParameterInfo>.Instance;

            // AsSpan on a null array yields an empty span, so a missing argument list skips both
            // branches below.
            var ps = arguments.AsSpan();
            // A leading $this entry is taken as the "this" type and removed from the parameters;
            // for arguments [($this, A), ($x, int)] the result has thisType A and one parameter x
            // of type int.
            if (ps.Length > 0 && VariableName.ThisVariableName.Equals(ps[0].name))
            {
                thisType = ps[0].type;
                ps = ps.Slice(1);
            }

            if (ps.Length > 0)
            {
                paramsInfo = new ParameterInfo[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                {
                    var p = ps[i];

                    paramsInfo[i] = new ParameterInfo()
                    {
                        Name = new VariableName(p.name ?? string.Empty),
                        Type = p.type,
                        Flags = p.isSpread ? Flags.IsVariadic : 0,
                    };

                    // Binding

                    if (thisType.IsVoidOrAnyType && VariableName.ThisVariableName.Equals(p.name))
                    {
                        // A $this entry later in the list stays a normal parameter, but also
                        // supplies the "this" type when none was set yet.
                        thisType = p.type;
                    }
                }
            }

            // An uninitialized return mask becomes AnyType, so the stored return type is always
            // initialized.
            return new LambdaTypeRef(ctx, returnType.IsUninitialized ? TypeRefMask.AnyType : returnType, false, thisType, paramsInfo);
        }

        /// <summary>
        /// Creates a lambda type reference from given lambda expression.
        /// </summary>
        public static LambdaTypeRef FromLambdaExpression(TypeRefContext ctx, Analysis.IRoutine routine, TypeRefMask returnType, LambdaFunctionExpr function)
        {
            var paramsInfo = EmptyArray<ParameterInfo>.Instance;

            var parameters = function.Signature.FormalParams;
            if (parameters != null && parameters.Length > 0)
            {
                // Pooled list, since the final count is not known in advance; it is returned to
                // the pool by GetArrayAndFree.
                var pb = ListPool<ParameterInfo>.Allocate();
                var phpdoc = function.PHPDoc;

                for (int i = 0; i < parameters.Length; i++)
                {
                    var p = parameters[i];
                    // Null or unnamed formal parameters are skipped, so indexes in the result can
                    // be lower than the source indexes.
                    if (p != null)
                    {
                        if (!string.IsNullOrEmpty(p.Name.Name.Value))
                        {
                            // The @param tag is looked up by both position and name.
                            var ptag = PHPDoc.GetParamTag(phpdoc, i, p.Name);
                            // Type order: the PHPDoc @param type first, then the declared type
                            // hint, else AnyType.
                            var type = (ptag?.TypeName != null)
                                ? PHPDoc.GetTypeMask(ctx, ptag.TypeName, routine.NamingCtx, routine, null)
                                : p.TypeHint != null ? ctx.GetTypeMask(p.TypeHint, routine, null) : TypeRefMask.AnyType;

                            var flags = (p.IsVariadic ? Flags.IsVariadic : 0) | (p.PassedByRef ? Flags.IsReference : 0);

                            pb.Add(new ParameterInfo
                            {
                                Name = p.Name.Name,
                                Type = type,
                                Flags = flags,
                            });
                        }
                    }
                }


                paramsInfo = pb.GetArrayAndFree();
            }

            // AliasReturn (the "&" before the parameter list) becomes ReturnsByRef; the "this"
            // type is left as AnyType.
            return new LambdaTypeRef(ctx, returnType, function.Signature.AliasReturn, TypeRefMask.AnyType, paramsInfo);
        }

        /// <summary>
        /// Out-of-range indexes give a default struct whose flags are zero, so the flag queries
        /// below answer false for them.
        /// </summary>
        ParameterInfo GetParameterOrDefault(int index)
        {
            if (index < 0 || index >= parameters.Length)
            {
                return default;
            }

            return parameters[index];
        }

        #region ITypeRef

        /// <summary>
        /// Every lambda type reports the special Closure name, which IHasName.Name also returns.
        /// </summary>
        public QualifiedName QualifiedName => NameUtils.SpecialNames.Closure;

        public bool IsObject => true;
        public bool IsArray => false;
        public bool IsPrimitiveType => false;
        public bool IsLambda => true;
        public bool IsTemplateArgument => false;

        public KeyValuePair<TypeRefElementKey, TypeRefMask>[] ArrayItems => null;
        /// <summary>
        /// A lambda has no element type; callers must check IsArray before asking.
        /// </summary>
        public TypeRefMask ElementType => throw new InvalidOperationException();
        TypeRefMask[] ITypeRef.TypeArguments => EmptyArray<TypeRefMask>.Instance;

        public PhpDataType TypeCode => PhpDataType.Lambda;

        /// <summary>
        /// Returns an equivalent type whose masks live in target instead of source.
        /// </summary>
        public ITypeRef Transfer(ITypeRefContext source, ITypeRefContext target, int nested = 0)
        {
            if (source == target)
                return this;

            // With only void/any return and "this" types and no parameters, nothing depends on the
            // source context, so the instance is reused.
            if (LambdaReturnType.IsVoidOrAnyType && LambdaThisType.IsVoidOrAnyType && parameters.Length == 0)
                return this;

            // Return and "this" masks are added at nested + 1, while parameter masks below use
            // nesting 0.
            return new LambdaTypeRef(
                    target,
                    target.AddToContext(source, LambdaReturnType, nested + 1),
                    ReturnsByRef,
                    target.AddToContext(source, LambdaThisType, nested + 1),
                    Transfer(source, target, parameters));
        }

        /// <summary>
        /// Parameter lists made only of void/any types are returned as the same array; otherwise
        /// each type is re-added into target.
        /// </summary>
        static ParameterInfo[] Transfer(ITypeRefContext source, ITypeRefContext target, ParameterInfo[] parameters)
        {
            if (parameters == null || parameters.Length == 0)
            {
                return EmptyArray<ParameterInfo>.Instance;
            }

            var atomic = true; // whether all parameter types are immutable
            for (int i = 0; i < parameters.Length; i++)
            {
                if (!parameters[i].IsImmutable)
                {
                    atomic = false;
                    break;
                }
            }
            if (atomic)
            {
                // Immutable types mean the same thing in every context, so the array can be shared
                // instead of copied.
                return parameters;
            }

            var r = new ParameterInfo[parameters.Length];

            for (int i = 0; i < parameters.Length; i++)
            {
                var p = parameters[i];

                r[i] = new ParameterInfo()
                {
                    Name = p.Name,
                    Flags = p.Flags,
                    Type = target.AddToContext(source, p.Type, 0),
                };
            }

            return r;
        }

        /// <summary>
        /// Checks each lambda type in tmask: its return type and, position by position, this
        /// lambda's parameters against the candidate's parameter types, all accumulating into b.
        /// </summary>
        public bool IsAssignableFrom(ITypeRefContext typeCtx, TypeRefMask tmask, IAstNode expression, object classGraphObj, ref TypeRefBinding binding)
        {
            var tctx = (TypeRefContext)typeCtx;

            var b = true;
            foreach (var ti in tctx.GetTypes(tmask))
            {
                if (ti.IsLambda)
                {
                    b &= TypeRefHelpers.IsAssignableFrom(typeCtx, LambdaReturnType, ti.LambdaReturnType, null, classGraphObj, ref binding);

                    if (ti is ICallableTypeRef callee)
                    {
                        for (int i = 0; i < this.parameters.Length; i++)
                        {
                            // The loop runs over this lambda's parameter count; the candidate's
                            // GetParameterType answers indexes past its own list from a variadic
                            // last parameter or with AnyType.
                            b &= TypeRefHelpers.IsAssignableFrom(typeCtx, parameters[i].Type, callee.GetParameterType(i), null, classGraphObj, ref binding);
                        }
                    }
                }
            }

            // Because && binds tighter than ||, any mask containing an array type passes
            // regardless of b; otherwise b must hold and the mask must contain a lambda.
            return b && typeCtx.IsLambda(tmask) // Is it also a lambda?
                || typeCtx.IsArray(tmask); // Callable Typed Array
        }

        #endregion

        #region IEquatable

        /// <summary>
        /// Only the return type feeds the hash, which stays consistent with Equals because equal
        /// instances have equal return types.
        /// </summary>
        public override int GetHashCode() => LambdaReturnType.GetHashCode() ^ 0x777;

        public override bool Equals(object obj) => ReferenceEquals(this, obj) || Equals(obj as LambdaTypeRef);

        public bool Equals(ITypeRef other) => Equals(other as LambdaTypeRef);

        public bool Equals(LambdaTypeRef other)
        {
            if (other != null)
            {
                if (other.LambdaReturnType.Equals(this.LambdaReturnType))
                {
                    if (other.LambdaThisType.Equals(this.LambdaThisType))
                    {
                        // Reached only after return and "this" types match; ReturnsByRef is not
                        // part of equality.
                        return Equals(other.parameters, this.parameters);
                    }
                }
            }
            
            return false;
        }

        /// <summary>
        /// The reference check also covers both sides holding the shared empty array; neither array
        /// is null because the constructor replaces null.
        /// </summary>
        static bool Equals(ParameterInfo[] a, ParameterInfo[] b)
        {
            if (a == b)
            {
                return true;
            }
            
            if (a.Length != b.Length)
            {
                return false;
            }

            for (var i = 0; i < a.Length; i++)
            {
                if (!a[i].Equals(b[i]))
                {
                    return false;
                }
            }

            return true;
        }

        #endregion

        #region ICallableTypeRef

        public int ParamsCount => parameters.Length;

        public string GetParameterName(int index) => GetParameterOrDefault(index).Name.Value;

        /// <summary>
        /// For parameters (int $a, string ...$rest), index 5 gives string from the variadic last
        /// parameter; without a variadic, or for a negative index, AnyType is returned.
        /// </summary>
        public TypeRefMask GetParameterType(int index)
        {
            if (index < 0 || index >= parameters.Length)
            {
                if (index >= parameters.Length && (EnumerationUtils.LastOrDefault(parameters).Flags & FormalParam.Flags.IsVariadic) != 0)
                {
                    // If the last parameter is variadic, all following parameters are assumed to be of the same type
                    return EnumerationUtils.LastOrDefault(parameters).Type;
                }

                return TypeRefMask.AnyType;
            }

            return parameters[index].Type;
        }

        TypeRefMask ICallableTypeRef.GetReturnType() => LambdaReturnType;

        /// <summary>
        /// True only when a concrete "this" type is known, i.e. neither void nor any.
        /// </summary>
        bool ICallableTypeRef.HasThisType(out TypeRefMask tmask)
        {
            tmask = LambdaThisType;
            return !tmask.IsVoidOrAnyType;
        }

        #endregion

        #region ITableFunction

        bool ITableFunction.ReturnsStatic => false;

        bool? ITableFunction.IsPure => null;

        NoReturnFlags ITableFunction.NoReturnFlags => 0;

        /// <summary>
        /// Counts parameters before the first variadic one; for (a, b, ...c) it returns 2 and with
        /// no variadic it returns the full count, since no default values are stored.
        /// </summary>
        int ITableFunction.RequiredParamsCount
        {
            get
            {
                int i;
                for (i = 0; i < parameters.Length; i++)
                {
                    if ((parameters[i].Flags & FormalParam.Flags.IsVariadic) != 0) break;
                }

                return i;
            }
        }

        TypeAliasRef[] ITableWithTypeArguments.TypeArguments => TypeAliasRef.EmptyArray;

        TypeRefMask ITableFunction.GetReturnType(ITypeRefContext ctx, ICallSiteContext binding, ref AnalysisContext state) => LambdaReturnType;

        /// <summary>
        /// Linear search returning the first matching name, or -1 and false when none matches.
        /// </summary>
        bool ITableFunction.TryGetParamByName(string name, out int index)
        {
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].Name.Equals(name))
                {
                    index = i;
                    return true;
                }
            }

            index = -1;
            return false;
        }

        /// <summary>
        /// The mask is converted from this lambda's own context into the caller's context; indexes
        /// past the end follow the variadic rule of GetParameterType.
        /// </summary>
        TypeRefMask ITableFunction.GetExpectedParamType(ITypeRefContext typeCtx, int index, ICallSiteContext binding) => typeCtx.AddToContext(this.TypeRefContext, this.GetParameterType(index), 0);

        /// <summary>
        /// Out-of-range indexes read zero flags and so return false.
        /// </summary>
        bool ITableFunction.IsParamByRef(int index) => (GetParameterOrDefault(index).Flags & FormalParam.Flags.IsReference) != 0;

        bool ITableFunction.IsParamVariadic(int index) => (GetParameterOrDefault(index).Flags & FormalParam.Flags.IsVariadic) != 0;

        #endregion

        #region INode

        /// <summary>
        /// The Signature kind always gives the default value, since a lambda type has no declared
        /// signature; other kinds print the return mask unless it is void or any.
        /// </summary>
        public TypeHintValue GetReturnType(TypeHintKind kind = TypeHintKind.Inferred)
        {
            if (kind != TypeHintKind.Signature)
            {
                var rt = LambdaReturnType;
                if (!rt.IsVoidOrAnyType)
                {
                    // The cast assumes the stored context is a TypeRefContext.
                    return new TypeHintValue(((TypeRefContext)this.TypeRefContext).ToString(rt, true, false, true), null, TypeContextExtensions.EmptyTypeContext);
                }
            }

            return TypeHintValue.Default;
        }

        public string ReturnSummary => null;

        /// <summary>
        /// Same rule as the return type, applied to GetParameterType(index), so variadic expansion
        /// also shows here.
        /// </summary>
        public TypeHintValue GetParameterType(int index, TypeHintKind kind = TypeHintKind.Inferred)
        {
            if (kind != TypeHintKind.Signature)
            {
                var pt = GetParameterType(index);
                if (!pt.IsVoidOrAnyType)
                {
                    return new TypeHintValue(((TypeRefContext)this.TypeRefContext).ToString(pt, true, false, true), null, TypeContextExtensions.EmptyTypeContext);
                }
            }
            
            return TypeHintValue.Default;
        }

        public string GetParameterSummary(int index) => null;

        public string GetParameterInitValue(int index) => null;

        string IHasName.Name => this.QualifiedName.ToString();

        string INode.Summary => null;

        /// <summary>
        /// Reports itself as a type-reference node rather than a declared function.
        /// </summary>
        NodeKind INode.Kind => NodeKind.TypeRefNode;

        #endregion
    }
}
