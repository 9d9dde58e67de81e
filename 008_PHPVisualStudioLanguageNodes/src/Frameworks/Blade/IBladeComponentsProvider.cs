/*
 * Exposes three lists of Blade component metadata: views, components and Livewire views.
 */
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Blade
{
    public interface IBladeComponentsProvider
    {
        IEnumerable<BladeComponentMeta> Views { get; }

        IEnumerable<BladeComponentMeta> Components { get; }

        IEnumerable<BladeComponentMeta> LivewireViews { get; }
    }
}
