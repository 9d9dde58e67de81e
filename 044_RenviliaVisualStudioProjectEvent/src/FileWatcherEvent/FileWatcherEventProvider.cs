/*
 * Exported through MEF. It creates one FileWatcherEvent per controller, but only when the project
 * supplies an IProjectFolderContentService; otherwise it yields no events.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Renvilia.PHP.ProjectEvents;
using Renvilia.VisualStudio.ProjectEvents.FileWatcherEvent;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.VisualStudio.ProjectEvents.FileWatcherEvent
{
    [Export(typeof(IProjectEventsProvider))]
    internal sealed class FileWatcherEventProvider : IProjectEventsProvider
    {
        public IEnumerable<IProjectEvent> CreateEvents(IProjectEventsController controller)
        {
            // This service's FileEvent is the source of the change notifications the event
            // watches.
            var projfolder = controller.Project.GetService<IProjectFolderContentService>();
            if (projfolder != null)
            {
                yield return new FileWatcherEvent(controller, projfolder);
            }
        }
    }
}
