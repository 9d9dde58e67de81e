/*
 * Holds one call's function, calling class name and template binding, and answers template lookups
 * by forwarding them to that binding. A null binding becomes the shared empty context, so lookups
 * then return false instead of throwing.
 */
using System;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// Represents information carried during resolving any function or method call context.
    /// </summary>
    public sealed class DefaultFunctionCallContext : IFunctionCallContext
    {
        public DefaultFunctionCallContext(QualifiedName callingClassName, ITableFunction function, ITemplateContext binding)
        {
            this.CallingClassName = callingClassName;
            this.Function = function ?? throw new ArgumentNullException(nameof(function));
            this.Binding = binding ?? EmptyTemplateContext.GetOrCreate();
        }

        /// <summary>
        /// Stored exactly as passed; unlike CreateCallContext, nothing falls back to the function's
        /// declaring class when this is empty.
        /// </summary>
        public QualifiedName CallingClassName { get; }

        public ITableFunction Function { get; }

        public ITemplateContext Binding { get; }

        public ITableType BoundClass => Binding.BoundClass;

        public bool TryBindTemplateType(Name tname, ITypeRefContext ctx, out TypeRefMask tmask)
        {
            return Binding.TryBindTemplateType(tname, ctx, out tmask);
        }
    }
}
