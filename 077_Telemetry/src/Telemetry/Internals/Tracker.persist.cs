/*
 * Stores each record as its own JSON file in a per-application cache folder and sends the files on
 * from a long-running background loop. PushAsync only writes the file, so callers never wait for
 * the network. SendLoop reads one file at a time, pushes it to the next stage, waits for that push
 * and then deletes the file. A record count, kept approximate between occasional full recounts,
 * caps the cache at about 5000 files. Dispose stops the loop after its current wait.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using TelemetryService.Models;

namespace Telemetry.Internals
{
    class PersistTracker : ITrackerInternal, IDisposable
    {
        private readonly ITrackerInternal _tracker;
        private readonly string _uniqueStorageName;
        private readonly AutoResetEvent _delayEvent = new AutoResetEvent(false);

        /// <summary>
        /// A null result is not cached, so while no root folder works, each access tries to create
        /// the folder again.
        /// </summary>
        public DirectoryInfo CacheFolder { get { return _cacheFolder ?? (_cacheFolder = CreateCacheFolder()); } }
        /// <summary>
        /// -1 means the files have not been counted yet and forces a full count on first use.
        /// </summary>
        private int _records = -1;

        public PersistTracker(string uniqueStorageName, ITrackerInternal next)
        {
            _uniqueStorageName = uniqueStorageName ?? throw new ArgumentNullException(nameof(uniqueStorageName));
            _tracker = next ?? throw new ArgumentNullException(nameof(next));
            Task.Factory.StartNew(SendLoop, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private DirectoryInfo _cacheFolder;
        private bool _disposed;
        private const int MaxRecords = 5 * 1000;

        public Task PushAsync(JsonTelemetry t)
        {
            Persist(t);
            return TaskExtension.CompletedTask;
        }

        private void Persist(JsonTelemetry t)
        {
            // Once more than 5000 files are counted, new records are dropped rather than written.
            if (GetRecordsCount() > MaxRecords) return;

            var folder = CacheFolder;
            if (folder == null) return;
            var file = Path.Combine(folder.FullName, Guid.NewGuid().ToString() + ".json");
            var text = JsonConvert.SerializeObject(t, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore });
            try
            {
                File.WriteAllText(file, text);
                Interlocked.Increment(ref _records);
            }
            catch { }
        }

        private IEnumerator<FileInfo> _pendingEnumerator;

        /// <summary>
        /// One enumeration of the folder is kept across calls and walked lazily. When it runs out,
        /// it is disposed and a new one is started, so files written since then are picked up.
        /// Returns null when the folder is empty or missing. The lock keeps the shared enumerator
        /// consistent across callers.
        /// </summary>
        private FileInfo Peek()
        {
            lock (this)
            {
                if (_pendingEnumerator != null)
                {
                    if (_pendingEnumerator.MoveNext())
                        return _pendingEnumerator.Current;
                    _pendingEnumerator.Dispose();
                }
                var r = _pendingEnumerator = EnumerateRecords().GetEnumerator();
                return r.MoveNext() ? r.Current : null;
            }
        }

        private IEnumerable<FileInfo> EnumerateRecords()
        {
            var folder = CacheFolder;
            if (folder == null) return Enumerable.Empty<FileInfo>();
            return folder.EnumerateFiles("*.json", SearchOption.TopDirectoryOnly);
        }

        private int GetRecordsCount()
        {
            // Between full counts the value follows increments and decrements; it is recounted
            // when unset, or when above 1000 and a multiple of 1024, such as 2048 or 3072.
            if (_records < 0 || (_records > 1000 && (_records % 1024 == 0)))
                _records = CountRecords();
            return _records;
        }
        private int CountRecords()
        {
            var folder = CacheFolder;
            if (folder == null) return -1;
            return EnumerateRecords().Count();
        }

        private DirectoryInfo CreateCacheFolder()
        {
            var roots = new[]{
                    new { Root = Environment.GetEnvironmentVariable("LOCALAPPDATA"), SubPath = @"Telemetry\PersistCache" },
                    new { Root = Environment.GetEnvironmentVariable("TEMP"), SubPath = @"Telemetry\PersistCache" },
                    new { Root = Environment.GetEnvironmentVariable("ProgramData"), SubPath = "TelemetryCache" }

            };
            foreach (var folder in roots)
            {
                // Roots are tried in order: local application data, then temp, then program data;
                // unset variables are skipped.
                if (string.IsNullOrEmpty(folder.Root)) continue;
                try
                {
                    var di = new DirectoryInfo(folder.Root);
                    var cacheFolder = Path.Combine(folder.SubPath, _uniqueStorageName);

                    var subFolder = di.CreateSubdirectory(cacheFolder);
                    // Listing the new folder checks that it can be read as well as created; any
                    // failure moves on to the next root.
                    subFolder.GetFiles("_");
                    return subFolder;

                }
                catch { }

            }
            return null;
        }

        protected void SendLoop()
        {
            TimeSpan delay = TimeSpan.FromSeconds(0);
            try
            {
                while (!_disposed)
                {
                    var file = Peek();
                    // When no file is found, the loop waits ten seconds before looking again.
                    if (file != null)
                    {
                        // A file already gone is skipped without waiting, and the next one is
                        // taken at once.
                        if (!file.Exists) continue;
                        // Paces sending to at most about 20 records per second.
                        // A failed push is retried at the same pace.
                        delay = TimeSpan.FromMilliseconds(50);
                        // Any failure other than unreadable JSON, such as a push that throws or
                        // times out, leaves the file in place to be retried on a later pass.
                        try
                        {
                            string data;
                            using (var text = file.OpenText())
                            {
                                data = text.ReadToEnd();
                            }

                            if (!string.IsNullOrEmpty(data))
                            {
                                // Blocks until the push finishes, so a file holding a valid record is
                                // deleted only after it has been handed on without throwing.
                                _tracker.PushAsync(JsonConvert.DeserializeObject<JsonTelemetry>(data)).Wait();
                            }
                            file.Delete();
                            Interlocked.Decrement(ref _records);
                        }
                        catch (JsonException)
                        {
                            // A record that cannot be read can never be sent, so its file is dropped.
                            try
                            {
                                file.Delete();
                                Interlocked.Decrement(ref _records);
                            }
                            catch { }
                        }
                        catch { }
                    }
                    else
                        delay = TimeSpan.FromSeconds(10);

                    if (delay != TimeSpan.Zero)
                        _delayEvent.WaitOne(delay);
                }
            }
            catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            // The loop notices this only when its current wait ends, up to ten seconds later;
            // disposal is passed on to the next stage when that stage is disposable.
            _disposed = true;
            (_tracker as IDisposable)?.Dispose();
        }

    }

}
