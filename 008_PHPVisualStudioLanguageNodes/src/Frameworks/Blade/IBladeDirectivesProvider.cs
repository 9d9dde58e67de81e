/*
 * Exposes the Blade directives a provider knows, as keyword metadata.
 */
using Renvilia.PHP.Blade.Keywords;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Blade
{
    public interface IBladeDirectivesProvider
    {
        IEnumerable<BladeKeywordMeta> Directives { get; }
    }
}
