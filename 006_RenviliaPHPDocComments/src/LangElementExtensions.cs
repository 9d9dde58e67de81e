using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.DocComments
{
    internal static class LangElementExtensions
    {
        /// <summary>
        /// Naming context (current namespace and aliases) in effect at <paramref name="element"/>;
        /// <c>null</c> for an element that is not in a syntax tree.
        /// </summary>
        public static NamingContext GetNamingContext(this ILangElement element)
        {
            for (var el = element; el != null; el = el.ContainingElement)
            {
                if (el is NamespaceDecl ns)
                {
                    return ns.Naming;
                }

                if (el is GlobalCode gc)
                {
                    return gc.ContainingSourceUnit?.Naming;
                }
            }

            return null;
        }
    }
}
