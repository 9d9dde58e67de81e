/*
 * Holds one task-list entry: the source span it points at, its display text and its Visual Studio
 * priority.
 */
using Renvilia.PHP.Text;
using Microsoft.VisualStudio.Shell.Interop;

namespace PHP.VisualStudio.Language.Navigation.TableDataSource
{
    /// <summary>
    /// Defines item of VisualStudio Tasklist.
    /// </summary>
    internal sealed class TaskItem
    {
        public Span Span { get; }
        public string Text { get; }
        public VSTASKPRIORITY Priority { get; }

        public TaskItem(Span span, string text, VSTASKPRIORITY priority)
        {
            Span = span;
            Text = text;
            Priority = priority;
        }
    }
}
