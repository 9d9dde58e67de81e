using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// Additional data for bound type resolving.
    /// </summary>
    public struct BoundTypesContext
    {
        /// <summary>
        /// Scope in which the types are being resolved.
        /// </summary>
        public QualifiedName CallingClassName;

        /// <summary>
        /// Gets the referencing class, the class of the current context.
        /// </summary>
        public QualifiedName SelfClassName;

        /// <summary>
        /// Gets the base class name of the referencing class to replace <c>parent::</c> with.
        /// </summary>
        public QualifiedNameSpec ParentClassName;

        /// <summary>
        /// Empty context.
        /// </summary>
        public static BoundTypesContext Empty => default(BoundTypesContext);

        /// <summary>
        /// Scope in which the types are being resolved.
        /// </summary>
        public ITemplateContext TemplateContext { get; set; }
    }
}
