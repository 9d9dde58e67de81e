/*
 * Exposes the type alias tags defined in a PHPStan configuration.
 */
using Renvilia.PHP.DocComments.Tags;

namespace PHP.VisualStudio.Language.Nodes.Frameworks
{
    public interface IPhpStanConfigurationContext
    {
        public TypeAliasTag[] TypeDefs { get; }
    }
}
