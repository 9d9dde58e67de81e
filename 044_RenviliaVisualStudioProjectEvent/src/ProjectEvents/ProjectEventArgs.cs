using System;

namespace Renvilia.VisualStudio.ProjectEvents.ProjectEvents
{
    /// <summary>
    /// Arguments of a project or solution build event.
    /// </summary>
    public class ProjectEventArgs : EventArgs
    {
    }
}
