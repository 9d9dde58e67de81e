/*
 * Exports a Navigate To provider factory that passes the service provider to the NavigateTo
 * factory of the same name and returns its result and out value unchanged.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.NavigateTo.Interfaces;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.Navigation.NavigateTo;

namespace PHP.VisualStudio.Language.MEF
{
    [Export(typeof(INavigateToItemProviderFactory))]
    internal sealed class NavigateToItemProviderFactory : INavigateToItemProviderFactory
    {

        bool INavigateToItemProviderFactory.TryCreateNavigateToItemProvider(
            IServiceProvider serviceProvider,
            out INavigateToItemProvider navigateToItemProvider)
        {
            // Fully qualified because this class shares that factory's name.
            return PHP.VisualStudio.Language.Navigation.NavigateTo.NavigateToItemProviderFactory
                    .TryCreateNavigateToItemProvider(serviceProvider, out navigateToItemProvider);
        }
    }
}
