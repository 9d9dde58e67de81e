/*
 * Error List table with two sources, standard errors and analysis errors, each holding per-file
 * ErrorItemsSnapshot objects. Both sources are registered at construction; on disposal they are
 * emptied and then unregistered. Update re-evaluates every stored snapshot on a thread-pool task
 * and chains onto the previous update, so runs never overlap.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.TableManager;

namespace PHP.VisualStudio.Language.Navigation.TableDataSource
{
    /// <summary>
    /// Represents a table of errors which appear in the error list window.
    /// </summary>
    sealed class VisualStudioErrorListTable : AbstractTable, IDisposable
    {
        sealed class StandardErrorTableDataSource : AbstractTableDataSource<ErrorItemsSnapshot>
        {
            /// <summary>
            /// Both error sources share this source type identifier and differ only in Identifier
            /// and DisplayName.
            /// </summary>
            public override string SourceTypeIdentifier => "Error_TaskProvider";

            public override string Identifier => "StandardErrorTableDataSource";
            public override string DisplayName => "Errors";
        }
        sealed class AnalysisTableDataSource : AbstractTableDataSource<ErrorItemsSnapshot>
        {
            public override string SourceTypeIdentifier => "Error_TaskProvider";

            public override string Identifier => "AnalysisTableDataSource";

            public override string DisplayName => "Analysis Errors";
        }

        public AbstractTableDataSource<ErrorItemsSnapshot> StandardErrors { get; } = new StandardErrorTableDataSource();

        /// <summary>Provider of errors from the analysis process.</summary>
        public AbstractTableDataSource<ErrorItemsSnapshot> AnalysisErrors { get; } = new AnalysisTableDataSource();

        /// <summary>
        /// A file's errors are removed from both sources; a file with no entry in a source is
        /// ignored there.
        /// </summary>
        public void RemoveErrors(string fname)
        {
            StandardErrors.RemoveSnapshot(fname);
            AnalysisErrors.RemoveSnapshot(fname);
        }

        internal override IReadOnlyCollection<string> Columns => s_columns;

        /// <summary>
        /// Column keys this table shows, in display order.
        /// </summary>
        static readonly string[] s_columns = new[]
        {
            "errorseverity",                 // __VSERRORCATEGORY
            "errorcode",
            "text",
            "errorcategory",
            "projectname",
            "documentname",
            "line",
        };

        [ImportingConstructor]
        public VisualStudioErrorListTable(ITableManagerProvider provider) : base(provider, "ErrorsTable")
        {
            AddTableSource(StandardErrors);
            AddTableSource(AnalysisErrors);
        }

        public void Dispose()
        {
            StandardErrors.RemoveSnapshots();
            AnalysisErrors.RemoveSnapshots();

            RemoveTableSource(StandardErrors);
            RemoveTableSource(AnalysisErrors);
        }

        Task _update_task = System.Threading.Tasks.Task.CompletedTask;

        readonly object _update_lock = new object();

        /// <summary>
        /// Runs in the background; a second call runs after a running one completes.
        /// </summary>
        public void Update()
        {
            // The lock makes the read and replace of _update_task atomic, so two concurrent calls
            // both chain on and neither continuation is lost.
            lock (_update_lock)
            {
                // ContinueWith runs even if the previous update faulted or was cancelled, so one
                // failure does not stop later updates.
                _update_task = _update_task.ContinueWith(_ =>  // do not block UI thread while updating
                {

                    StandardErrors.UpdateSnapshots();
                    AnalysisErrors.UpdateSnapshots();
                }, TaskScheduler.Default);
            }
        }
    }
}
