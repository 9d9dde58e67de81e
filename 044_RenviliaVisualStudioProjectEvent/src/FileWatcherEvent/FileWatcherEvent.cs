/*
 * Runs the actions bound to the files-changed event once changes in the project folder settle.
 * Content_FileEvent records each reported path and restarts a one-shot one-second timer. The timer
 * callback takes the paths collected so far and invokes, one after another, every binding whose
 * file mask matches any of them. The _timerPending flag keeps two callbacks from processing at
 * once. Unlike the save event, the changed paths are not passed to the invoked action.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.Threading;
using Renvilia.PHP.ProjectEvents;
using Renvilia.VisualStudio.ProjectEvents.FileWatcherEvent;
using Renvilia.VisualStudio.ProjectEvents.UI;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Project;
using System.Threading.Tasks;
using System.Windows.Media;
using Renvilia.VisualStudio.Resources;
using Renvilia.VisualStudio.Shell;

namespace Renvilia.VisualStudio.ProjectEvents.FileWatcherEvent
{
    internal class FileWatcherEvent : IProjectEvent, IDisposable, IProjectEventUI
    {
        private readonly Timer _timer;
        /// <summary>
        /// 1 while a timer callback is processing bindings, 0 otherwise; set and cleared with
        /// Interlocked.Exchange.
        /// </summary>
        private int _timerPending;
        private ImageSource _icon;
        /// <summary>
        /// Used as a case-insensitive set of changed paths; the bool value is always true and is
        /// never read.
        /// </summary>
        ConcurrentDictionary<string, bool> _changedfiles = new ConcurrentDictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);

        private IProjectFolderContentService ProjectFolderContentService { get; }

        private IProjectEventsController Controller { get; }

        public string Identifier => ProjectEventsConstants.OnFileChangeEventId;

        public string DisplayName => EventsTexts.EventFilesChanged;

        public static string FileMaskParameter => ProjectEventsConstants.FileMaskParameter;

        /// <summary>
        /// Returns true when the binding's mask is missing, blank or '*.*', or when any non-blank
        /// trimmed pattern of the semicolon-separated mask matches any changed path. An empty set
        /// never matches.
        /// </summary>
        static bool IsMatch(ProjectActionBinding binding, ConcurrentDictionary<string, bool> files)
        {
            if (files.Count == 0)
            {
                return false;
            }

            if (binding.TryGetParameter(FileMaskParameter, out var filters) && !string.IsNullOrWhiteSpace(filters) && filters != "*.*")
            {
                foreach (var filter in filters.Split(new[] { ';' }))
                {
                    foreach (var file in files)
                    {
                        if (!string.IsNullOrWhiteSpace(filter) && file.Key.IsWildcardMatch(filter.Trim()))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            return true;
        }

        public FileWatcherEvent(IProjectEventsController controller, IProjectFolderContentService contentservice)
        {
            Controller = controller ?? throw new ArgumentNullException(nameof(controller));
            ProjectFolderContentService = contentservice ?? throw new ArgumentNullException(nameof(contentservice));

            // The timer starts idle, so the callback cannot run before the _timer field it uses is
            // assigned.
            _timer = new Timer(
                async (state) =>
                {
                    // The callback is async void, so the timer sees it as finished at its first
                    // await; the flag below, not the timer, prevents overlapping runs.
                    await Task.Yield();

                    // not to fire concurrently. Allow firing again after 1 second
                    if (Interlocked.Exchange(ref _timerPending, 1/*true*/) != 0)
                    {
                        // Changes are not lost here: they stay in _changedfiles, and the check
                        // repeats one second later.
                        _timer.Change(TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
                        return;
                    }

                    // handle all changed files up to this moment
                    // those that appears later we do not consider for that

                    var files = Interlocked.Exchange(ref _changedfiles, new ConcurrentDictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase));
                    if (files != null && files.Count != 0)
                    {
                        foreach (var binding in Controller.GetBindings(Identifier))
                        {
                            if (IsMatch(binding, files))
                            {
                                try
                                {
                                    // Awaiting the unwrapped InvokeAsync task runs matching
                                    // bindings one at a time; an exception from one is swallowed
                                    // and the loop continues.
                                    await Task.Run(() =>
                                    {
                                        return Controller.InvokeAsync(
                                            binding: binding);
                                    });
                                }
                                catch (Exception)
                                {
                                    // A failing binding must not stop the remaining bindings or later runs.
                                }
                            }
                        }
                    }

                    // allow firing again
                    Interlocked.Exchange(ref _timerPending, 0/*false*/);
                },
                state: this,
                dueTime: Timeout.InfiniteTimeSpan,
                period: Timeout.InfiniteTimeSpan);

            contentservice.FileEvent += Content_FileEvent;
        }

        private void Content_FileEvent(object sender, FolderContentChangedEventArgs e)
        {
            // Repeated events for the same path collapse into one entry.
            _changedfiles[e.FullPath] = true;

            // fire event evaluation after 1 second, changes in a quick sequence are handled together
            _timer.Change(TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Detaches from the content service before disposing the timer that Content_FileEvent
        /// restarts.
        /// </summary>
        public void Dispose()
        {
            ProjectFolderContentService.FileEvent -= Content_FileEvent;
            _timer.Dispose();
        }

        #region IProjectEventUI

        ImageSource IProjectEventUI.Icon
        {
            get
            {
                if (_icon == null)
                {
                    _icon = ImageUtils.ToImageSource(KnownMonikers.FileSystemWatcher);
                }

                return _icon;
            }
        }

        System.Windows.Controls.UserControl IProjectEventUI.CreateControl(ProjectActionBinding binding) => new FileWatcherEventControl(Controller.Project, binding);

        string IProjectEventUI.GetDisplayText(ProjectActionBinding binding)
        {
            // A missing or empty mask is shown as '*.*', the same case IsMatch treats as matching
            // every change.
            binding.TryGetParameter(FileMaskParameter, out var filter);
            if (string.IsNullOrEmpty(filter)) filter = "*.*";
            return DisplayName + " (" + filter + ")";
        }

        #endregion
    }
}
