using System;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// Associates a table member with a context.
    /// </summary>
    /// <typeparam name="TMember">Type of the member, either <see cref="ITableFunction"/> or <see cref="ITableVar"/>.</typeparam>
    public struct BoundCallContext<TMember> where TMember : class
    {
        /// <summary>
        /// Empty call context.
        /// </summary>
        /// <remarks>
        /// Alias for <c>default(BoundCallContext&lt;TMember&gt;)</c>.
        /// </remarks>
        public static BoundCallContext<TMember> Empty => default(BoundCallContext<TMember>);

        /// <summary>
        /// Type context binder.
        /// Resolves template types into their underlying counterparts based on the current context.
        /// </summary>
        public ITemplateContext TemplateContext { get; set; }

        /// <summary>
        /// Gets reference to the member (variable, function, constant...) being resolved.
        /// </summary>
        public TMember CallSite { get; set; }

        /// <summary>
        /// Type containing the resolved member.
        /// </summary>
        public QualifiedName CallingClassName { get; set; }
    }

    /// <summary>
    /// Factory helpers that fill a BoundCallContext, so callers never receive a null
    /// TemplateContext and the calling class falls back to the member's declaring type.
    /// </summary>
    public static class BoundCallContextExtensions
    {
        /// <summary>
        /// Prepares call context bound to given function and context.
        /// </summary>
        public static BoundCallContext<ITableFunction> CreateCallContext(this ITableFunction function, ITemplateContext binding = null)
        {
            // When the binding is a function call context, its CallingClassName takes precedence
            // over the function's own declaring type.
            var tctx = binding as IFunctionCallContext;
            // CallSite throws on a null function; a null binding becomes the shared empty context.
            // A function that is not a type member and has no call context leaves CallingClassName
            // at its default.
            return new BoundCallContext<ITableFunction>()
            {
                CallSite = function ?? throw new ArgumentNullException(nameof(function)),
                TemplateContext = binding ?? EmptyTemplateContext.GetOrCreate(),
                CallingClassName = tctx != null 
                    ? tctx.CallingClassName
                    : (function as ITableTypeMember)?.MemberOf ?? default(QualifiedName),
            };
        }

        /// <summary>
        /// Prepares call context bound to given variable and specified arguments.
        /// </summary>
        public static BoundCallContext<ITableVar> CreateCallContext(this ITableVar var,
            QualifiedName callingClassName = default(QualifiedName), ITemplateContext binding = null)
        {
            // Unlike the function overload, a null var is stored as is. The supplied class name
            // counts only when its Name value is non-empty; otherwise the var's MemberOf is used,
            // or the default if the var is not a type member.
            return new BoundCallContext<ITableVar>()
            {
                CallSite = var,
                TemplateContext = binding ?? EmptyTemplateContext.GetOrCreate(),
                CallingClassName = !string.IsNullOrEmpty(callingClassName.Name.Value)
                    ? callingClassName
                    : (var as ITableTypeMember)?.MemberOf ?? default(QualifiedName),
            };
        }
    }
}
