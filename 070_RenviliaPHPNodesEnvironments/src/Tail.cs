using System;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.PHP.Nodes.Environments
{
    /// <summary>
    /// Provides ability to observe changes in provided file.
    /// 
    /// Raises <see cref="Changed"/> event when new line is added in provided file.
    /// </summary>
    public sealed class Tail : IDisposable
    {
        CancellationTokenSource _cancellation;

        /// <summary>
        /// Provides event data on new Log entry.
        /// </summary>
        public class TailEventArgs : EventArgs
        {
            /// <summary>
            /// Added line.
            /// </summary>
            public string Line { get; }

            internal TailEventArgs(string line)
            {
                this.Line = line ?? string.Empty;
            }
        }

        /// <summary>
        /// Observed file. 
        /// Should not be <c>null</c> reference.
        /// </summary>
        public string FilePath { get; }

        /// <summary>
        /// New line added.
        /// The event is called from a background thread.
        /// </summary>
        public event EventHandler<TailEventArgs> Changed;

        public Tail(string filePath)
        {
            this.FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        }

        /// <summary>
        /// Start reading.
        /// </summary>
        void Start()
        {
            // Start may run only once per instance; a second call throws.
            if (_cancellation != null) throw new InvalidOperationException();

            _cancellation = new CancellationTokenSource();

            // task for polling
            Task.Run(async () =>
            {
                try
                {
                    var fi = new System.IO.FileInfo(FilePath);
                    // Polling starts at the current end of the file, so lines that already exist
                    // are never reported.
                    var fsize = fi.Exists ? fi.Length : 0L;          // current file size

                    // The file is polled once per second until Dispose cancels the token; the
                    // cancelled Delay then ends the loop by throwing TaskCanceledException.
                    while (!_cancellation.IsCancellationRequested)
                    {
                        try
                        {
                            fi.Refresh();
                            if (fi.Exists)
                            {
                                OnFileChanged(fi, ref fsize);
                            }
                            else
                            {
                                // created a new file (or ...)
                                fsize = 0;
                            }
                        }
                        catch (UnauthorizedAccessException)     // .Refresh
                        {
                            // cannot read, give up
                            return;
                        }
                        catch (IOException) // .Refresh
                        {
                            // ERR: cannot read just now, continue with next loop
                        }

                        await Task.Delay(1000, _cancellation.Token);
                    }

                    // This is reached only when cancellation is seen before Delay throws.
                    _cancellation.Dispose();
                }
                catch (TaskCanceledException) { /* ignore */ }
                catch { /* may not happend */ }
            });
        }

        /// <summary>
        /// Starts <see cref="Tail"/> process observing given file and provides it's output into provided handler.
        /// </summary>
        /// <param name="logFile">Output file.</param>
        /// <param name="changed">The callback to be called when new change is found.</param>
        /// <returns><see cref="Tail"/> object or <c>null</c> in case the reference wasn't given.</returns>
        public static Tail Start(string logFile, EventHandler<TailEventArgs> changed)
        {
            // A null or empty path returns null rather than throwing, whereas a null handler
            // throws.
            if (string.IsNullOrEmpty(logFile)) return null;

            var tail = new Tail(logFile) { Changed = changed ?? throw new ArgumentNullException(nameof(changed)) };
            tail.Start();
            return tail;
        }

        /// <summary>
        /// Observe changes in file system object.
        /// </summary>
        /// <param name="fi">The file as observed.</param>
        /// <param name="lastsize">Last known file size.</param>
        void OnFileChanged(FileInfo fi, ref long lastsize)
        {
            if (fi.Length == lastsize)
            {
                return;
            }

            // A shorter file is taken as truncated or replaced, and it is reread from offset 0.
            if (fi.Length < lastsize)
            {
                // the file changed, read from begining
                lastsize = 0;
            }

            // The sharing flags let the writer keep appending to, or deleting, the log while it is
            // read.
            using (var stream = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                stream.Seek(lastsize, SeekOrigin.Begin);
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        FireChanged(line);
                    }
                }
            }

            // The size stored is the one from the last Refresh. Bytes appended during the read are
            // read again on the next tick if the file grows.
            lastsize = fi.Length;
        }

        /// <summary>
        /// Call the Changed event.
        /// </summary>
        void FireChanged(string line)
        {
            Changed?.Invoke(this, new TailEventArgs(line));
        }

        /// <summary>
        /// Stops watching for changes.
        /// Callbacks will not be invoked after disposed.
        /// </summary>
        public void Dispose()
        {
            try
            {
#pragma warning disable ERP001 // Async Void
                // Cancel only stops the loop; the callbacks stop after the current iteration ends.
                _cancellation?.Cancel();
#pragma warning restore ERP001 // Async Void
            }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                Renvilia.VisualStudio.Shell.TrackHelpers.TrackException(ex);
            }
        }
    }
}
