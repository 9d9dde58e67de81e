/*
 * Background queue that runs project analysis over queued files, using the batching and
 * parallelism of QueueBase.
 */
using Renvilia.PHP.LSP.Threading;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LSP;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.PHP.LSP.Workers
{
    sealed class AnalysisQueue : QueueBase<IFileInfo>
    {
        public IProjectAnalysis Analysis { get; }

        /// <summary>
        /// Without an explicit degree of parallelism it uses twice the processor count, for example
        /// 16 on an 8-core machine; a null analysis throws.
        /// </summary>
        public AnalysisQueue(IWorkerFactory worker, CancellationToken cancellation, IProjectAnalysis analysis, int? degreeOfParallelism)
            : base(worker, cancellation, degreeOfParallelism ?? Environment.ProcessorCount * 2)
        {
            Analysis = analysis ?? throw new ArgumentNullException(nameof(analysis));
        }

        protected override void Invoke(IFileInfo p)
        {
            // Only GlobalCodeNode items are analysed; any other file info is dequeued and dropped
            // silently.
            if (p is GlobalCodeNode node)
            {
                Analysis.AnalyseNode(node);
            }
        }
    }
}
