/*
 * Holds the identity and order of one project designer page as the IPageMetadata that the page
 * providers return, with every value fixed at construction.
 */
using System;
using Microsoft.VisualStudio.ProjectSystem.VS.Properties;

namespace Renvilia.VisualStudio.ProjectSystem
{
    internal class ProjectDesignerPageMetadata : IPageMetadata
    {
        public string Name { get; }

        public bool HasConfigurationCondition { get; }

        public Guid PageGuid { get; }

        public int PageOrder { get; }

        public ProjectDesignerPageMetadata(Guid pageGuid, int pageOrder, bool hasConfigurationCondition)
        {
            // An empty GUID cannot identify a page, so it is rejected with an ArgumentException
            // that names pageGuid and carries the default message.
            if (pageGuid == Guid.Empty)
            {
                throw new ArgumentException(null, nameof(pageGuid));
            }

            PageGuid = pageGuid;
            PageOrder = pageOrder;
            HasConfigurationCondition = hasConfigurationCondition;
        }
    }
}
