/*
 * Exposes the shared PhpManualCollection singleton's references as the reference set of one
 * project and relays the collection's change events under that project. The constructor subscribes
 * to the singleton and Dispose unsubscribes, so an undisposed instance stays reachable from the
 * singleton and keeps reacting to changes.
 */
using System;
using System.Collections.Generic;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Text;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.LanguageServer.Project
{
    /// <summary>
    /// Acts as an PHP support collection and listens on its changes to reanalyse opened documents in the project.
    /// </summary>
    class PhpManualReferences : IProjectReferences, IDisposable
    {
        readonly IProject _project;

        /// <summary>
        /// Not cached: each read goes straight to the current collection.
        /// </summary>
        IEnumerable<IReference> IProjectReferences.References => PhpManualCollection.Instance.References;

        public event EventHandler<RefrencesChangedEventArgs>? ReferencesChanged;

        public PhpManualReferences(IProject/*!*/project)
        {
            _project = project;
            PhpManualCollection.Instance.ReferencesChanged += OnReferencesChanged;
        }

        void OnReferencesChanged(object/*!*/sender, RefrencesChangedEventArgs args)
        {
            // Listeners receive this project in the arguments, not the sender's original
            // arguments.
            ReferencesChanged?.Invoke(this, new RefrencesChangedEventArgs(_project));

            // reanalyse opened documents immediately:
            if (_project is WorkspaceProject project)
            {
                // Only a WorkspaceProject is reanalysed; other IProject types just get the event.
                // Opened documents are queued before ReanalyseAll runs.
                project.EnqueueOpenedDocuments();
                ((ProjectAnalysis)project.Analysis).ReanalyseAll(true);
            }
        }

        public void Dispose()
        {
            PhpManualCollection.Instance.ReferencesChanged -= OnReferencesChanged;
        }
    }
}
