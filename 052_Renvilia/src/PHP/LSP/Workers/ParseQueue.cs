/*
 * Background queue that parses PHP source text and hands each result to the project, batching
 * through QueueBase. It also counts the items that belong to a load operation. Added raises that
 * count as items are queued, and Finally lowers it after each attempt and asks the project for a
 * load status update.
 */
using Renvilia.PHP.LSP.Threading;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LSP;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.Text.Snapshot;
using Throw = System.Diagnostics.Contracts.Contract;
using Renvilia.LanguageServer.TextDocument;

namespace Renvilia.PHP.LSP.Workers
{
    sealed class ParseQueue : QueueBase<ParseQueue.Data>
    {
        /// <summary>
        /// Work item to parse.
        /// </summary>
        public struct Data
        {
            public ClientUri Uri;
            public string Code;
            public VersionStamp Version;
            public bool IsLoadingOperation;
        }

        int _pending_load;

        public int PendingLoad => _pending_load;

        public WorkspaceProject Project { get; }

        public ParseQueue(IWorkerFactory worker, CancellationToken cancellation, WorkspaceProject project, int? degreeOfParallelism)
            : base(worker, cancellation, degreeOfParallelism ?? Environment.ProcessorCount * 2)
        {
            Project = project ?? throw new ArgumentNullException(nameof(project));
        }

        protected override void Invoke(Data p)
        {
            // Builds a text snapshot from the queued code and guesses language features from the
            // same text. It then passes the document with its version to UpdateNode.
            var source = new PhpTextDocument(Project, p.Uri, TextSnapFactory.CreateTextSnapshot(null, p.Code), Project.GuessLanguageFeatures(p.Code), p.Version);

            Project.UpdateNode(source, nameof(ParseQueue));
        }

        protected override void Added(Data p)
        {
            if (p.IsLoadingOperation)
            {
                // Interlocked is needed because Added runs on producer threads while Finally may
                // run at the same time inside a parallel batch.
                System.Threading.Interlocked.Increment(ref _pending_load);
            }
        }

        protected override void Finally(Data p, bool valueCreated)
        {
            // valueCreated is false when Invoke threw; QueueBase swallowed the exception, so only
            // the uri is logged.
            if (!valueCreated)
            {
                Project.Logger?.Log(true, $"File {p.Uri} could not be parsed due to exception.");
            }

            if (p.IsLoadingOperation)
            {
                System.Threading.Interlocked.Decrement(ref _pending_load);
                Project.ScheduleLoadStatusUpdate();
            }
        }
    }
}
