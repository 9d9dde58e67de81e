/*
 * Extends a project with the framework sessions for a given framework type, a flag telling whether
 * loading is still pending, and events raised when references change and when an update completes.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using System;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// Represents a shared code between multiple projects.
    /// </summary>
    public interface ICommonProjectContainer : IProject
    {
        IEnumerable<IPhpFrameworkProjectSession> GetFrameworkSession<TPhpFramework>()
            where TPhpFramework : IPhpFramework;

        event EventHandler ReferencesChanged;

        bool IsLoadPending { get; }
        event EventHandler UpdateCompleted;
    }
}
