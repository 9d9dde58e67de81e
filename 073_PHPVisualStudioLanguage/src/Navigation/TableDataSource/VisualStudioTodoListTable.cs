/*
 * Task List table with a single source of per-file comment task snapshots, registered at
 * construction. Removing a file's tasks drops its snapshot from that source.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell.TableManager;

namespace PHP.VisualStudio.Language.Navigation.TableDataSource
{
    /// <summary>
    /// Represents a table of tasks which appear in the task list window.
    /// </summary>
    sealed class VisualStudioTodoListTable : AbstractTable, IDisposable
    {
        sealed class TasksFromCommentsTableDataSource : AbstractTableDataSource<TaskItemsSnapshot>
        {
            public override string SourceTypeIdentifier => "Comments_TaskProvider";

            public override string Identifier => "TasksFromCommentsTableDataSource";
            public override string DisplayName => "Tasks";
        }

        public AbstractTableDataSource<TaskItemsSnapshot> TasksFromComments { get; } = new TasksFromCommentsTableDataSource();

        /// <summary>
        /// A file with no snapshot is ignored.
        /// </summary>
        public void RemoveTasks(string fname) => TasksFromComments.RemoveSnapshot(fname);


        [ImportingConstructor]
        public VisualStudioTodoListTable(ITableManagerProvider provider) : base(provider, "TaskTable")
        {
            AddTableSource(TasksFromComments);
        }

        internal override IReadOnlyCollection<string> Columns => s_columns;

        static readonly string[] s_columns = new[]
        {
            "priority",
            "text",
            "projectname",
            "documentname",
            "line",
            "column",
        };

        public void Dispose()
        {
            // Clearing runs on a thread-pool task that is not awaited, so the source may be
            // unregistered before or after its snapshots are cleared.
            System.Threading.Tasks.Task.Run(() =>  // do not block UI thread while disposing
            {
                TasksFromComments.RemoveSnapshots();
            });

            RemoveTableSource(TasksFromComments);
        }
    }
}
