using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.Text;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using PHP.VisualStudio.Language.Nodes.Ast;
using System;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// Represents a type analysis state machine.
    /// </summary>
    public interface IProjectAnalysis
    {
        /// <summary>
        /// Node tables that analysis reads from and writes to.
        /// </summary>
        INodesCollection Tables { get; }

        /// <summary>
        /// Makes sure the routine has been analysed and returns its local variables table; the
        /// analysis context is passed by reference so the callee may update it.
        /// </summary>
        LocalsTable EnsureRoutineAnalysed(IRoutine node, ref AnalysisContext context);

        /// <summary>
        /// True when the routine is still waiting for analysis.
        /// </summary>
        bool IsPendingAnalysis(IRoutine routine);

        /// <summary>
        /// Analyses global code directly instead of through a routine.
        /// </summary>
        void AnalyseNode(GlobalCodeNode node);

        /// <summary>
        /// Marks every file to be analysed again (vendor files only when
        /// <paramref name="includevendor"/> is set); the files are queued later.
        /// </summary>
        void ReanalyseAll(bool includevendor);

        /// <summary>
        /// Queues the files marked dirty for analysis; false when there was nothing to queue.
        /// </summary>
        bool EnqueueDirty();
    }

    /// <summary>
    /// Controller providing analysis computation tasks.
    /// </summary>
    public interface IProjectAnalysisDriver
    {
        /// <summary>
        /// Warning flags to apply to the given source unit.
        /// </summary>
        ErrorAnalysisSettings.Flags WarningFlags(SourceUnit unit);

        /// <summary>
        /// Replaces the analysis errors recorded for the file with the given items.
        /// </summary>
        void UpdateAnalysisErrors(IFileInfo node, CommonError[] erritems);

        /// <summary>
        /// Queues one file for analysis.
        /// </summary>
        void EnqueueNode(IFileInfo file);

        /// <summary>
        /// Queues several files; isreanalysis marks a repeated pass over files that were analysed
        /// before.
        /// </summary>
        void EnqueueNodes(IEnumerable<IFileInfo> files, bool isreanalysis);

        /// <summary>
        /// True while the user is idle.
        /// </summary>
        bool IsUserIdle { get; }
    }
}
