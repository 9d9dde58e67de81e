using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.VS.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;

namespace Renvilia.VisualStudio.Workspace
{
    /// <summary>
    /// Describes project designer page metadata.
    /// </summary>
    internal class ProjectDesignerPageMetadata : IPageMetadata
    {
        public string Name 
        { 
            get;
        }

        /// <summary>
        /// Always false for the pages defined here, so these pages do not vary by build
        /// configuration.
        /// </summary>
        public bool HasConfigurationCondition
        {
            get;
        }

        public Guid PageGuid
        {
            get;
        }
        /// <summary>
        /// CLI and server pages both use order 2. Their providers' conditions differ only by
        /// PHPWebApp versus !PHPWebApp, so a project never gets both and they never compete for the
        /// slot. The general page uses 1 and the settings page 10, so the type-specific page sorts
        /// between them.
        /// </summary>
        public int PageOrder
        {
            get;
        }

        public ProjectDesignerPageMetadata(Guid pageGuid, int pageOrder, bool hasConfigurationCondition)
        {
            // An empty GUID cannot identify a page, so construction fails here rather than when
            // the designer loads the page.
            if (pageGuid == Guid.Empty) { throw new ArgumentException(null, nameof(pageGuid)); }
            PageGuid = pageGuid;
            PageOrder = pageOrder;
            HasConfigurationCondition = hasConfigurationCondition;
        }
    }

    /// <summary>
    /// Defines PHP project designer pages.
    /// </summary>
    internal sealed class PhpProjectDesignerPage
    {
        /// <summary>
        /// Defines general project settings page.
        /// </summary>
        public static readonly ProjectDesignerPageMetadata AppPropertyPage = new ProjectDesignerPageMetadata(
            new Guid("4F60C6A0-F5A8-4442-8C95-3A0A30CFF4B3"),   // named "AppPropertyPage" in project file
            1,                                                  // Note: General page cannot be the only property page
            hasConfigurationCondition: false);

        /// <summary>
        /// Defines CLI page.
        /// </summary>
        public static readonly ProjectDesignerPageMetadata CliPropertyPage = new ProjectDesignerPageMetadata(
            new Guid("4F60C6A0-F5A8-4442-8C95-3A0A30CFF4B2"),   // named "ConsoleProperties" in project file
            2,
            hasConfigurationCondition: false);

        /// <summary>
        /// Defines Server page.
        /// </summary>
        public static readonly ProjectDesignerPageMetadata ServerPropertyPage = new ProjectDesignerPageMetadata(
            new Guid("4F60C6A0-F5A8-4442-8C95-3A0A30CFF4C2"),   // named "WebProperties" in project file
            2,
            hasConfigurationCondition: false);

        /// <summary>
        /// Build CI settings page.
        /// </summary>
        public static readonly ProjectDesignerPageMetadata SettingsPropertyPage = new ProjectDesignerPageMetadata(
            new Guid("E1EA136E-4B43-43CE-BA2B-6EFAF397B1F6"),   // named "SettingsPropertyPage" in project file
            10,
            hasConfigurationCondition: false);
    }

    /// <summary>
    /// Provides project designer pages for all php projects.
    /// </summary>
    [Export(typeof(IVsProjectDesignerPageProvider))]
    [AppliesTo("AppDesigner & PHP")]
    internal sealed class PhpProjectDesignerPageProvider : IVsProjectDesignerPageProvider
    {
        /// <summary>
        /// Every PHP project gets these two pages. One of the CLI or web providers adds a third, so
        /// the designer shows three pages: general, then CLI or server, then settings.
        /// </summary>
        public Task<IReadOnlyCollection<IPageMetadata>> GetPagesAsync() => Task.FromResult<IReadOnlyCollection<IPageMetadata>>(new[]
        {
            PhpProjectDesignerPage.AppPropertyPage,
            PhpProjectDesignerPage.SettingsPropertyPage,
        });
    }

    /// <summary>
    /// Provides project designer pages for PHP projects running in the CLI.
    /// </summary>
    [Export(typeof(IVsProjectDesignerPageProvider))]
    [AppliesTo("AppDesigner & PHP & !PHPWebApp")]
    internal sealed class PhpCliProjectDesignerPageProvider : IVsProjectDesignerPageProvider
    {
        /// <summary>
        /// Matches any PHP project without the PHPWebApp capability, so every non-web PHP project
        /// is treated as a CLI project.
        /// </summary>
        public Task<IReadOnlyCollection<IPageMetadata>> GetPagesAsync() => Task.FromResult<IReadOnlyCollection<IPageMetadata>>(new[]
        {
            PhpProjectDesignerPage.CliPropertyPage,
        });
    }


    /// <summary>
    /// Provides project designer pages for PHP web application projects.
    /// </summary>
    [Export(typeof(IVsProjectDesignerPageProvider))]
    [AppliesTo("AppDesigner & PHP & PHPWebApp")]
    internal sealed class PhpWebProjectDesignerPageProvider : IVsProjectDesignerPageProvider
    {
        /// <summary>
        /// This condition is the exact complement of the CLI provider's, so each PHP project gets
        /// exactly one of the CLI or server pages.
        /// </summary>
        public Task<IReadOnlyCollection<IPageMetadata>> GetPagesAsync() => Task.FromResult<IReadOnlyCollection<IPageMetadata>>(new[]
        {
            PhpProjectDesignerPage.ServerPropertyPage,
        });
    }
}
