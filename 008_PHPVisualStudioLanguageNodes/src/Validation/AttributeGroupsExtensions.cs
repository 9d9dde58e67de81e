/*
 * Searches the attribute groups of a declaration for the Override attribute by comparing each
 * element's qualified class name with one fixed name.
 */
using System.Collections.Generic;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace PHP.VisualStudio.Language.Nodes.Validation
{
    internal static class AttributeGroupsExtensions
    {
        /// <summary>
        /// Built once and reused for every comparison; the name carries no namespace parts.
        /// </summary>
        static readonly QualifiedName s_Override = new QualifiedName(new Name("Override"));

        /// <summary>
        /// Finds the <c>#[\Override]</c> attribute (PHP 8.3) among the attribute groups of a declaration.
        /// </summary>
        public static bool TryGetOverride(this IReadOnlyList<IAttributeGroup> groups, out IAttributeElement attribute)
        {
            for (int i = 0; i < groups.Count; i++)
            {
                foreach (var element in groups[i].Attributes)
                {
                    // Elements whose ClassRef or qualified name is null fail the pattern and are
                    // skipped. The first match across all groups wins.
                    if (element.ClassRef?.QualifiedName is QualifiedName qname && qname.Equals(s_Override))
                    {
                        attribute = element;
                        return true;
                    }
                }
            }

            // When nothing matches, the out value is null and the result is false.
            attribute = null;
            return false;
        }
    }
}
