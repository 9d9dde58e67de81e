using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.DocComments.Parser;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// Base for type-only tags: a variable name is not accepted, and the extended type-name syntax
    /// is switched on.
    /// </summary>
    public abstract class ExtendsImplementsTag : TypeVarDescTag
    {
        protected override bool AllowsVariableName => false;

        protected override bool ExtendedTypeNameSyntax => true;

        /// <summary>
        /// The tag requires the using class to extend or implement the type.
        /// </summary>
        public abstract bool IsRequire { get; }
    }
}
