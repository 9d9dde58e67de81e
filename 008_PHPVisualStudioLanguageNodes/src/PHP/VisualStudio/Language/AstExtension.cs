using System;
using System.Collections.Generic;
using Renvilia.PHP.Syntax;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// Well-known names the code model uses on top of the syntax tree.
    /// </summary>
    public static partial class AstExtension
    {
        /// <summary>
        /// Name of the constructor method, <c>__construct</c>.
        /// </summary>
        public static readonly string ConstructorName = Name.SpecialMethodNames.Construct.Value;

        /// <summary>
        /// Constants PHP declares itself and that cannot be declared again (case-insensitive).
        /// </summary>
        public static readonly HashSet<string> ReservedConstName = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "true", "false", "null" };

        /// <summary>
        /// The collection interface of Doctrine ORM relations, <c>Doctrine\Common\Collections\Collection</c>.
        /// </summary>
        public static readonly QualifiedName ORM_Collection = QualifiedName.Parse(@"Doctrine\Common\Collections\Collection", true);
    }
}
