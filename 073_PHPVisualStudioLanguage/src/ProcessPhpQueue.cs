using System;
using System.IO;
using System.Threading;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.VisualStudio.Shell;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// Background queue that reads PHP files from disk, parses them and puts them into their projects.
    /// </summary>
    internal sealed class ProcessPhpQueue : QueueWithProgress<ProcessPhpQueue.Task>
    {
        /// <summary>
        /// A file to be parsed into a project.
        /// </summary>
        internal sealed class Task
        {
            public Task(string fileName, ProjectContainer project, bool force, ContainerUpdateFlags flags)
            {
                FileName = fileName ?? throw new ArgumentNullException(nameof(fileName));
                Project = project ?? throw new ArgumentNullException(nameof(project));
                Force = force;
                Flags = flags;
            }

            public string FileName { get; }

            public ProjectContainer Project { get; }

            /// <summary>Whether the file is read again when the project has it already; otherwise only missing files are read.</summary>
            public bool Force { get; }

            /// <summary>Flags of the project update.</summary>
            public ContainerUpdateFlags Flags { get; }

            /// <summary>Whether the project did not have the file when the task was queued.</summary>
            internal bool IsNew { get; set; }
        }

        /// <summary>
        /// Gets the global queue.
        /// </summary>
        public static ProcessPhpQueue Instance => QueueBaseFactory.GetOrCreateQueue<ProcessPhpQueue>();

        /// <summary>
        /// Queues <paramref name="fileName"/> to be parsed into <paramref name="project"/>.
        /// </summary>
        public static void Enqueue(string fileName, ProjectContainer project, bool force, ContainerUpdateFlags flags)
        {
            Instance.Enqueue(new Task(fileName, project, force, flags));
        }

        /// <summary>
        /// Raised after a file was parsed and put into its project.
        /// </summary>
        public event EventHandler<SourceUnit> OnParsedCode;

        int _newItemsPending;

        /// <summary>
        /// Count of queued files that their projects do not have yet (the projects are still loading).
        /// </summary>
        public int NewItemsPending => _newItemsPending;

        protected override string Name => "PHP Parser";

        protected override string FormatProgressText(int done, int total) => $"Parsing PHP files ({done} of {done + total})";

        protected override void Added(Task task)
        {
            task.IsNew = task.Project.GetNode(task.FileName) == null;
            if (task.IsNew)
            {
                Interlocked.Increment(ref _newItemsPending);
            }

            base.Added(task);
        }

        protected override void Finally(Task task, bool succeeded)
        {
            if (task.IsNew)
            {
                Interlocked.Decrement(ref _newItemsPending);
            }

            base.Finally(task, succeeded);
        }

        protected override void Invoke(Task task)
        {
            var project = task.Project;
            if (project.IsDisposed)
            {
                return;
            }

            if (!File.Exists(task.FileName))
            {
                // the file was deleted or renamed meanwhile
                project.RemoveNode(task.FileName);
                return;
            }

            if (!task.Force && project.GetNode(task.FileName) != null)
            {
                // the project has read the file already (e.g. from an open editor)
                return;
            }

            var code = File.ReadAllText(task.FileName);
            var unit = CodeParserHelper.ParseCode(project, task.FileName, code, out _);
            if (unit.Ast != null && !project.IsDisposed)
            {
                project.UpdateNode(GlobalCodeNode.GetNode(unit.Ast), code, task.Flags);
                GuardedOperations.RaiseEvent(this, OnParsedCode, unit);
            }
        }
    }

    /// <summary>
    /// Background queue that runs the code analysis of files and reports their errors to their projects.
    /// </summary>
    internal sealed class AnalysisQueue : QueueBase<IFileInfo>
    {
        /// <summary>
        /// Gets the global queue.
        /// </summary>
        public static AnalysisQueue Instance => QueueBaseFactory.GetOrCreateQueue<AnalysisQueue>();

        protected override string Name => "PHP Code Analysis";

        /// <summary>
        /// Raised after a file was analysed.
        /// </summary>
        public event EventHandler<IFileInfo> FileAnalysed;

        protected override void Invoke(IFileInfo file)
        {
            if (file is GlobalCodeNode node && node.Project is ProjectContainer project && !project.IsDisposed)
            {
                project.Analysis.AnalyseNode(node);
                GuardedOperations.RaiseEvent(this, FileAnalysed, file);
            }
        }
    }
}
