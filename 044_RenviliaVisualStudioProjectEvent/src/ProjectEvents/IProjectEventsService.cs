/*
 * Declares project-event, solution-done and solution-cancel events; the first two carry
 * ProjectEventArgs.
 */
using System;

namespace Renvilia.VisualStudio.ProjectEvents.ProjectEvents
{
    public interface IProjectEventsService
    {
        event EventHandler<ProjectEventArgs> OnProjectEvent;

        event EventHandler<ProjectEventArgs> OnSolutionDone;

        event EventHandler OnSolutionCancel;
    }
}
