/*
 * Supplies the PHP project designer pages through three MEF-exported providers, and their
 * AppliesTo capability expressions decide which ones apply to a project. Every project with both
 * AppDesigner and PHP gets the App, Settings and Events pages. If it also lacks Managed, a second
 * provider adds the Cli page when PHPWebApp is absent or the Server page when it is present.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.VS.Properties;

namespace Renvilia.VisualStudio.ProjectSystem
{
	[Export(typeof(IVsProjectDesignerPageProvider))]
	[AppliesTo("AppDesigner & PHP")]
	internal sealed class PhpProjectDesignerPageProvider : IVsProjectDesignerPageProvider
	{
		public Task<IReadOnlyCollection<IPageMetadata>> GetPagesAsync()
		{
			// The page set is fixed, so an already completed task is returned and no asynchronous
			// work is done.
			return Task.FromResult((IReadOnlyCollection<IPageMetadata>) new[]
			{
				PhpProjectDesignerPage.AppPropertyPage, PhpProjectDesignerPage.SettingsPropertyPage, PhpProjectDesignerPage.EventsPropertyPage
			});

        }
    }

    [Export(typeof(IVsProjectDesignerPageProvider))]
    [AppliesTo("AppDesigner & PHP & !PHPWebApp & !Managed")]
    internal sealed class PhpCliProjectDesignerPageProvider : IVsProjectDesignerPageProvider
    {
        public Task<IReadOnlyCollection<IPageMetadata>> GetPagesAsync()
        {
            return Task.FromResult((IReadOnlyCollection<IPageMetadata>)new[]
            {
                PhpProjectDesignerPage.CliPropertyPage
            });

        }
    }

    [Export(typeof(IVsProjectDesignerPageProvider))]
    [AppliesTo("AppDesigner & PHP & PHPWebApp & !Managed")]
    internal sealed class PhpWebProjectDesignerPageProvider : IVsProjectDesignerPageProvider
    {
        public Task<IReadOnlyCollection<IPageMetadata>> GetPagesAsync()
        {
            return Task.FromResult((IReadOnlyCollection<IPageMetadata>)new[]
            {
                PhpProjectDesignerPage.ServerPropertyPage
            });

        }
    }
}
