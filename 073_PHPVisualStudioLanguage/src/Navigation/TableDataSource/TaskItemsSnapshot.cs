/*
 * Table snapshot of the comment tasks found in one file, answering the task-list window's column
 * queries row by row. Items are fixed at construction, line and column are computed from each
 * item's span when asked, and the category is always comments.
 */
using System;
using Renvilia.PHP.Syntax;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell.TableManager;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;

namespace PHP.VisualStudio.Language.Navigation.TableDataSource
{
    internal sealed class TaskItemsSnapshot : TableEntriesSnapshotBase
    {
        #region Fields & Properties

        /// <summary>
        /// Shared snapshot with no project, file or items. Its Count is 0, so every query returns
        /// false before the null project is touched.
        /// </summary>
        public static readonly TaskItemsSnapshot Empty = new TaskItemsSnapshot(null, null, null);

        TaskItem[] Items { get; }

        SourceUnit SourceUnit { get; }

        ProjectContainer ProjectContainer { get; }

        TaskItem GetItem(int index) => (index >= 0 && index < Items.Length) ? Items[index] : null;

        #endregion

        #region TableEntriesSnapshotBase

        public override int Count => Items.Length;

        /// <summary>
        /// Returns false for an out-of-range row or an unknown column key, and otherwise gives the
        /// cell value.
        /// </summary>
        public override bool TryGetValue(int index, string columnName, out object content)
        {
            var item = GetItem(index);
            if (item == null)
            {
                content = null;
                return false;
            }
            else if (columnName == "priority")
            {
                // The priority is boxed on each call, unlike the pre-boxed category below.
                content = item.Priority;
            }
            else if (columnName == "text")
            {
                content = item.Text;
            }
            else if (columnName == "documentname")
            {
                content = SourceUnit?.FilePath;
            }
            else if (columnName == "line")
            {
                content = new SourceUnitSpan(SourceUnit, item.Span).GetCurrentTopPosition().Line;
            }
            else if (columnName == "column")
            {
                content = new SourceUnitSpan(SourceUnit, item.Span).GetCurrentTopPosition().Column;
            }
            else if (columnName == "taskcategory")
            {
                content = Boxes2.VSTASKCATEGORY_CAT_COMMENTS;
            }
            else if (columnName == "projectguid")
            {
                // Projects that are not a ProjectHierarchy report an empty GUID.
                content = ((ProjectContainer as ProjectHierarchy)?.ProjectGuid ?? System.Guid.Empty);  // it can be __VSHPROPID2.VSHPROPID_ProjectIDGuid
            }
            else if (columnName == "projectname")
            {
                content = ProjectContainer.ProjectName;
            }
            else
            {
                content = null;
                return false;
            }

            return true;
        }

        #region Boxes

        struct Boxes2
        {
            // we use this as object ~ no boxing ~ one instance
            public static readonly object VSTASKCATEGORY_CAT_COMMENTS = Microsoft.VisualStudio.Shell.Interop.VSTASKCATEGORY.CAT_COMMENTS;
        }

        #endregion

        #endregion

        public TaskItemsSnapshot(ProjectContainer project, SourceUnit source, TaskItem[] items = null)
        {
            ProjectContainer = project;
            SourceUnit = source;
            // Null items become an empty array, so Count and GetItem never see null.
            Items = items ?? ArrayUtils<TaskItem>.Empty;
        }
    }
}
