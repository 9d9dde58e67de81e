using System;
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.Shell;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// Background queue that opens the PHAR archives referenced by projects and adds them to the projects' references.
    /// </summary>
    internal sealed class ProcessPharFileQueue : QueueWithProgress<ProcessPharFileQueue.Task>
    {
        /// <summary>
        /// An archive to be opened for a project.
        /// </summary>
        internal sealed class Task
        {
            public Task(string fileName, PharReferencesProvider.PharReferences references)
            {
                FileName = fileName ?? throw new ArgumentNullException(nameof(fileName));
                References = references ?? throw new ArgumentNullException(nameof(references));
            }

            /// <summary>Full path of the archive.</summary>
            public string FileName { get; }

            /// <summary>The PHAR references of the project the archive belongs to.</summary>
            public PharReferencesProvider.PharReferences References { get; }

            /// <summary>The opened archive; <c>null</c> when it could not be read.</summary>
            public IPharProject Result { get; internal set; }
        }

        /// <summary>
        /// Raised when an archive was processed (<see cref="Task.Result"/> is <c>null</c> when it could not be read).
        /// </summary>
        public event EventHandler<Task> OnComplete;

        protected override string Name => "PHAR Parser";

        protected override string FormatProgressText(int done, int total) => $"Parsing PHAR archives ({done} of {done + total})";

        protected override void Invoke(Task task)
        {
            var phar = PharProject.TryCreate(task.FileName);
            if (phar != null)
            {
                task.References.AddPhar(phar);
            }

            task.Result = phar;
            GuardedOperations.RaiseEvent(this, OnComplete, task);
        }
    }
}
