using System;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.TypeRef
{
    /// <summary>
    /// One analysed call: the called function, its arguments, the classes it is called on and
    /// the template types its arguments bind.
    /// </summary>
    public class FunctionCallContext : IFunctionCallContext, ITypeContext
    {
        readonly TypeRefContext _typeCtx;

        /// <summary>
        /// Binding of the declaring class to the calling class, or <c>null</c> for a global function.
        /// </summary>
        readonly ICallSiteContext _classBinding;

        ClassRefGraph _lazyGraph;

        /// <summary>
        /// Template types bound by the arguments so far; masks are in the analysis' type context.
        /// </summary>
        public TypeRefBinding TypeRefBinding;

        public ITableFunction Function { get; }

        public ActualParam[] Parameters { get; }

        public ITables Tables { get; }

        /// <summary>
        /// Environment the code runs in.
        /// </summary>
        public PhpEnvironmentId Environment { get; }

        public ClassRefGraph Graph => _lazyGraph ?? (_lazyGraph = ClassRefGraph.Get(Tables));

        /// <summary>
        /// The class declaring the called method, or <c>null</c>.
        /// </summary>
        public ClassRefNode CallerType { get; }

        /// <summary>
        /// The class the method is called on (what <c>static</c> means in the call), or <c>null</c>.
        /// </summary>
        public ClassRefNode SelfType { get; }

        /// <summary>
        /// The call is a first-class callable creation, <c>f(...)</c>; no arguments are passed.
        /// Set by the caller from the call signature (<see cref="CallSignature.IsCallableConvert"/>).
        /// </summary>
        public bool IsCallableConvert { get; set; }

        public FunctionCallContext(ITables tables, PhpEnvironmentId environment, ITableFunction function, TypeRefContext typeCtx, ActualParam[] parameters, ClassRefNode callingClass = null, ClassRefNode declaringClass = null)
        {
            Tables = tables;
            Environment = environment;
            Function = function ?? throw new ArgumentNullException(nameof(function));
            Parameters = parameters ?? EmptyArray<ActualParam>.Instance;
            IsCallableConvert = Array.Exists(Parameters, p => p.IsCallableConvert);
            SelfType = callingClass;
            CallerType = declaringClass;

            _typeCtx = typeCtx;
            _classBinding = declaringClass != null ? declaringClass.With(callingClass, null) : callingClass;
        }

        public bool TryBindTemplateType(Name tname, ITypeRefContext ctx, out TypeRefMask tmask)
        {
            // bound by the arguments of this call
            if (TypeRefBinding.TryGetTemplateType(tname, out var bound))
            {
                tmask = ReferenceEquals(ctx, _typeCtx) ? bound : ctx.AddToContext(_typeCtx, bound);
                return true;
            }

            // bound by the classes
            if (_classBinding != null)
            {
                return _classBinding.TryBindTemplateType(tname, ctx, out tmask);
            }

            tmask = default;
            return false;
        }

        public TypeRefMask GetCallingTypeRef(ITypeRefContext ctx, TypeRefMask[] typeArgs = null)
        {
            return _classBinding != null
                ? _classBinding.GetCallingTypeRef(ctx, typeArgs)
                : TypeRefMask.AnyType;
        }

        public bool IsEmptyBinding => TypeRefBinding.IsEmpty && (_classBinding == null || (_classBinding as ICallSiteContext2)?.IsEmptyBinding == true);

        public QualifiedName? GetCallingTypeName() => SelfType?.QualifiedName ?? (_classBinding as ICallSiteContext2)?.GetCallingTypeName();

        #region ITypeContext: the declaring class

        TypeRefMask ITypeContext.GetSelfTypeRef(ITypeRefContext ctx) => CallerType != null ? ((ITypeContext)CallerType).GetSelfTypeRef(ctx) : TypeRefMask.AnyType;

        TypeRefMask ITypeContext.GetParentTypeRef(ITypeRefContext ctx) => CallerType != null ? ((ITypeContext)CallerType).GetParentTypeRef(ctx) : TypeRefMask.AnyType;

        bool ITypeContext.TryGetTypeArgument(ITypeRefContext ctx, Name name, ICallSiteContext binding, out TypeRefMask tmask) => TryBindTemplateType(name, ctx, out tmask);

        #endregion
    }
}
