/*
 * Holds one process-wide copy of the Visual Studio task list's comment tokens and keeps it current
 * by listening for changes to the CommentTokens property. GetOrCreateService builds the instance
 * on the UI thread and publishes it with a compare-exchange. If another thread published first,
 * the spare instance is disposed so it stops listening. When the task-list service is unavailable
 * the token list is empty, so no line-comment tasks are found.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace PHP.VisualStudio.Language.Navigation.TableDataSource
{
    [Guid("FD862530-09D5-48C7-AC0C-35B4040DB77B")]
    sealed class CommentsTaskTokens : System.IDisposable
    {
        /// <summary>
        /// Same value as the Guid attribute, available as a constant string.
        /// </summary>
        public const string Guid = "FD862530-09D5-48C7-AC0C-35B4040DB77B";

        public ITaskList TaskListService { get; }

        /// <summary>
        /// Gets comment tokens.
        /// equals <see cref="ITaskList.CommentTokens"/>.
        /// Access should be thread safe.
        /// </summary>
        public IReadOnlyList<ICommentTaskToken> Tokens { get; private set; }

        #region factory method & singleton

        static CommentsTaskTokens s_instance;

        public static CommentsTaskTokens GetOrCreateService()
        {
            if (s_instance == null)
            {
                // Construction, including the service lookup and the event subscription, runs on
                // the UI thread through Invoke.
                var self = Renvilia.VisualStudio.Shell.ShellUtils.GetUIThread().Invoke(() => new CommentsTaskTokens(Renvilia.VisualStudio.Shell.Services.GetService<ITaskList, SVsTaskList>()));
                // Only the first published instance is kept; a losing thread disposes its own copy
                // and returns the winner.
                if (Interlocked.CompareExchange(ref s_instance, self, null) != null)
                {
                    self.Dispose();
                }
            }

            return s_instance;
        }

        #endregion

        CommentsTaskTokens(ITaskList tasklist)
        {
            if (tasklist != null)
            {
                TaskListService = tasklist;
                // Tokens is always replaced as a whole reference and never changed in place, so a
                // reader sees either the old list or the new one.
                Tokens = tasklist.CommentTokens;
                ((INotifyPropertyChanged)tasklist).PropertyChanged += Tasklist_PropertyChanged;
            }
            else
            {
                // Should not happen, but we should handle missing service so the rest of the package can keep working;
                Tokens = Renvilia.PHP.Syntax.EmptyArray<ICommentTaskToken>.Instance;
            }
        }

        void Tasklist_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property changes are ignored, and the property name is compared ignoring case.
            if (string.Equals(e.PropertyName, "CommentTokens", System.StringComparison.OrdinalIgnoreCase))
            {
                Tokens = TaskListService.CommentTokens;
            }
        }

        /// <summary>
        /// Unhooks the event so that a discarded instance stops reacting to token changes.
        /// </summary>
        public void Dispose()
        {
            if (TaskListService != null)
            {
                ((INotifyPropertyChanged)TaskListService).PropertyChanged -= Tasklist_PropertyChanged;
            }
        }
    }
}
