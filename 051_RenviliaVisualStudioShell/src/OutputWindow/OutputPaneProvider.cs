using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using static Microsoft.VisualStudio.ErrorHandler;

namespace Renvilia.VisualStudio.Shell.OutputWindow
{
    /// <summary>
    /// Represent an output pane to Visual Studio Output Window
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Required to be instantiated beyond the lifetime of the package and this is our only instance.")]
    internal class OutputPaneProvider : IOutputPaneProvider, IDisposable
    {
        /// <summary>
        /// Tool window GUID passed to FindToolWindow by ShowOutputPane.
        /// </summary>
        private static readonly Guid OutputWindowGuid = new Guid("{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}");

        /// <summary>
        /// Set by the constructor or, on first need, from the service provider on the UI thread;
        /// may stay null until a pane is requested.
        /// </summary>
        private IVsOutputWindow _lazyOutputWindow;

        /// <summary>
        /// Lines queued within 250 ms of the first one are written together in one pass.
        /// </summary>
        private static TimeSpan RefreshInterval { get => TimeSpan.FromSeconds(0.25); }
        private readonly System.Threading.Timer _timer;
        /// <summary>
        /// 1 while a flush is scheduled or running, 0 otherwise. It is changed only through
        /// Interlocked, so at most one timer run is pending.
        /// </summary>
        private int _timerActive;

        /// <summary>
        /// Data to be printed into output window.
        /// </summary>
        struct Data
        {
            public OutputPane Pane { get; }
            public string Line { get; }
            public Data(OutputPane pane, string line)
            {
                Pane = pane ?? throw new ArgumentNullException(nameof(pane));
                // A null line is stored as empty, so it still prints as a blank line.
                Line = line ?? string.Empty;
            }
        }

        /// <summary>
        /// Already created output panes.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IOutputPane> _panes = new ConcurrentDictionary<Guid, IOutputPane>();

        /// <summary>
        /// Printing output works:
        /// Collect lines to print in this.
        /// Timer then goes through waiting lines to print them to <see cref="OutputPane"/>.
        /// </summary>
        private readonly ConcurrentQueue<Data> _todo = new ConcurrentQueue<Data>();

        /// <summary>
        /// Creates instance of <see cref="OutputPaneProvider"/> passing optional VS window.
        /// </summary>
        public OutputPaneProvider(IVsOutputWindow outputWindow = null)
        {
            _lazyOutputWindow = outputWindow;

            // Infinite due time and period keep the timer idle until BeginOutput arms it, and each
            // arming fires only once.
            _timer = new System.Threading.Timer(self => ((OutputPaneProvider)self).OutputData(), this, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        internal T Dispatch<T>(Func<T> func)
        {
            // Waits for func to finish on the UI thread and returns its result.
            return ShellUtils.GetUIThread().Invoke(func);
        }

        internal void Dispatch(Action func)
        {
            // The InvokeAsync result is discarded, so the caller does not wait for func to run.
            ShellUtils.GetUIThread().InvokeAsync(func);
        }

        /// <summary>
        /// Shows output window. 
        /// Returns 0 if successfull.
        /// </summary>
        /// <returns></returns>
        public int ShowOutputPane()
        {
            var windowGuid = OutputWindowGuid;
            var hr = Services.IVsUIShell.FindToolWindow((uint)__VSFINDTOOLWIN.FTW_fForceCreate, ref windowGuid, out var windowFrame);
            // With no frame the FindToolWindow HRESULT is returned; otherwise the result of Show.
            return windowFrame?.Show() ?? hr;
        }

        /// <summary>
        /// Creates new instance of <see cref="IVsOutputWindowPane"/> and returns it.
        /// </summary>
        internal IVsOutputWindowPane GetOrCreateOutputPane(ref IVsOutputWindowPane pane, Guid guidPane, string name, string contentType)
        {
            // pane is the caller's cache field; once it is set, no output window call is made.
            if (pane != null)
            {
                return pane;
            }

            // Try to retrieve the instance before getting on UI thread
            if (_lazyOutputWindow != null && !Failed(_lazyOutputWindow.GetPane(ref guidPane, out pane)))
            {
                if (pane != null) return pane;
            }

            // Runs on the UI thread, where the service lookup and pane creation happen. Returns
            // S_OK without creating anything if the pane already exists.
            var hr = Dispatch(() =>
            {
                if (_lazyOutputWindow == null)
                {
                    _lazyOutputWindow = Services.GetService<IVsOutputWindow, SVsOutputWindow>();
                }

                // Retrieve the pane again in a UI thread
                if (Succeeded(_lazyOutputWindow.GetPane(ref guidPane, out var _)))
                {
                    return VSConstants.S_OK;
                }

                // visible and clear when cleared
                // 1,1

                // https://docs.microsoft.com/en-us/visualstudio/extensibility/adding-an-output-window-pane

                if (contentType != null && _lazyOutputWindow is IVsOutputWindow3 window3)
                {
                    // Arguments are fInitVisible = 1 and fClearWithSolution = 0, so the new pane
                    // is visible and is not cleared with the solution.
                    return window3.CreatePane2(ref guidPane, name, 1, 0, contentType, "");
                }

                return _lazyOutputWindow.CreatePane(ref guidPane, name, 1, 0);
            });

            if (Failed(hr))
            {
                // Log
                Services.IFeedbackService.LogEntry(true, nameof(OutputPaneProvider), $"Unable to create output pane '{guidPane}', HR: {hr}");

                // The failure is logged and reported as null. The caller's cache stays null, so
                // the next call tries again.
                return null;
            }

            // If not created, return null
            if (_lazyOutputWindow == null) return null;

            // Otherwise retrieve the newly created instance
            _lazyOutputWindow.GetPane(ref guidPane, out pane);

            // Written back through ref, so later calls return at the first check.
            return pane;
        }

        /// <summary>
        /// Gets <see cref="OutputPane"/> with given identifier.
        /// </summary>
        /// <param name="guidPane"><see cref="VSConstants.OutputWindowPaneGuid"/> or newly created <see cref="Guid"/>.</param>
        /// <param name="name">Name of the pane to be displayed in the drop down box.</param>
        /// <param name="contentType">Content type name defined by <c>ContentTypeDefinition()</c> attribute. Optional.</param>
        /// <returns><see cref="IOutputPane"/></returns>
        public IOutputPane GetOrCreatePane(Guid guidPane, string name, string contentType = null)
        {
            // Cached per GUID, so later calls with the same GUID return the first wrapper and
            // ignore their name and contentType. The factory may run more than once under
            // contention, but only one result is stored.
            return _panes.GetOrAdd(guidPane, guid => new OutputPane(this, guidPane, name, contentType));
        }

        /// <summary>
        /// Gets intance of <see cref="IOutputPane"/> for given instance of <see cref="IVsOutputWindowPane"/>.
        /// </summary>
        /// <param name="pane"><see cref="IVsOutputWindowPane"/>.</param>
        /// <returns><see cref="IOutputPane"/></returns>
        public IOutputPane GetOrCreatePane(IVsOutputWindowPane pane) => GetOrCreatePane(pane, null);

        /// <summary>
        /// Gets intance of <see cref="IOutputPane"/> for given instance of <see cref="IVsOutputWindowPane"/>.
        /// </summary>
        /// <param name="pane"><see cref="IVsOutputWindowPane"/>.</param>
        /// <param name="name">Name of the pane to be displayed in the drop down box.</param>
        /// <returns><see cref="IOutputPane"/></returns>
        public IOutputPane GetOrCreatePane(IVsOutputWindowPane pane, string name)
        {
            // Not cached: every call returns a new wrapper around the given pane.
            return new OutputPane(this, pane, name, null);
        }

        private void BeginOutput()
        {
            // Only the caller that flips the flag from 0 to 1 arms the timer, so concurrent
            // writers schedule a single run.
            if (Interlocked.Exchange(ref _timerActive, 1) == 0)
            {
                _timer.Change(RefreshInterval, Timeout.InfiniteTimeSpan);
            }
        }

        internal void QueueWriteLine(OutputPane pane, string line)
        {
            _todo.Enqueue(new Data(pane, line));
            // Enqueued before arming, so the run triggered here always sees this line.
            BeginOutput();
        }

        private void OutputData()
        {
            OutputPane current = null;

            var sb = new StringBuilder();
            int count = 0;
            while (_todo.TryDequeue(out var data))
            {
                // Flushes when the pane changes or the batch is full. Because || short-circuits,
                // count grows only for lines to the same pane, and a batch holds 102 lines: 250
                // lines to one pane go out as 102, 102 and 46.
                if (current != data.Pane || count++ > 100)
                {
                    if (sb.Length > 0)
                    {
                        // Flushed before current is reassigned, so the buffered lines go to the
                        // pane they were queued for.
                        OutputData(current.GetPane(), sb.ToString());
                        sb.Length = 0;
                        count = 0;
                    }
                }

                current = data.Pane;
                sb.AppendLine(data.Line);
            }

            if (current != null && sb.Length > 0)
            {
                OutputData(current.GetPane(), sb.ToString());
            }

            // Reset only after the queue has been drained.
            Interlocked.Exchange(ref _timerActive, 0);

            // A line queued after the last TryDequeue but before the reset saw the flag at 1 and
            // did not arm the timer. This check schedules it.
            if (_todo.Count > 0)
            {
                BeginOutput();
            }
        }

        /// <summary>
        /// Every exception is swallowed. One escaping here would skip the flag reset in OutputData,
        /// and no later line would be written.
        /// </summary>
        static void OutputData(IVsOutputWindowPane pane, string text)
        {
            if (!string.IsNullOrEmpty(text) && pane != null)
            {
                try
                {
                    // Uses the no-pump call when the pane offers it; otherwise the thread-safe
                    // call, since this runs on a timer thread.
                    if (pane is IVsOutputWindowPaneNoPump noPump) noPump.OutputStringNoPump(text);
                    else pane.OutputStringThreadSafe(text);
                }
                catch (InvalidComObjectException)
                {
                }
                catch
                {
                }
            }
        }

        public void Dispose()
        {
            // Lines still queued are not written after this.
            _timer.Dispose();
            _panes.Clear();
        }
    }
}
