/*
 * Keeps one table-entries snapshot per file name and pushes every change to each subscribed table
 * sink, so the table window matches the dictionary. Callers publish through UpdateSnapshot, which
 * stores the new snapshot and tells sinks to add it or to replace the old one. RemoveSnapshot and
 * RemoveSnapshots take entries out and tell error snapshots that their file is gone. Subscribe
 * registers a sink, feeds it all current snapshots at once, and returns a cookie; disposing the
 * cookie unsubscribes the sink and withdraws those snapshots from it. The subscriber list is an
 * immutable array replaced on each change, so each loop over it works on the set it started with.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using Microsoft.VisualStudio.Shell.TableManager;

namespace PHP.VisualStudio.Language.Navigation.TableDataSource
{
    /// <summary>
    /// Base paseable produces table snapshots.
    /// </summary>
    /// <typeparam name="TSnapshot">Type of the table entries in snapshot.</typeparam>
    internal abstract class AbstractTableDataSource<TSnapshot> : ITableDataSource, IDisposable where TSnapshot : ITableEntriesSnapshot
    {
        #region ITableDataSource

        /// <summary>Gets unique identifier of the source type.</summary>
        public abstract string SourceTypeIdentifier { get; }

        /// <summary>Gets unique identifier of this source instance.</summary>
        public abstract string Identifier { get; }

        /// <summary>Gets display name of this source instance (eg. "Errors").</summary>
        public abstract string DisplayName { get; }

        #endregion

        /// <summary>
        /// File names are compared ignoring case, so "A.php" and "a.php" share one entry. The
        /// dictionary is concurrent because VisualStudioErrorListTable.Update calls UpdateSnapshots
        /// from a thread-pool task.
        /// </summary>
        readonly ConcurrentDictionary<string, TSnapshot> _snapshots = new ConcurrentDictionary<string, TSnapshot>(StringComparer.OrdinalIgnoreCase);

        public bool TryGetSnapshot(string fname, out TSnapshot snapshot) => _snapshots.TryGetValue(fname, out snapshot);

        /// <summary>
        /// Removes snapshot of given document.
        /// </summary>
        public void RemoveSnapshot(string fname)
        {
            // Sinks are told only when an entry was actually removed, so removing an unknown file
            // does nothing.
            if (_snapshots.TryRemove(fname, out var oldsnapshot))
            {
                foreach (var sink in _subscribers)
                {
                    sink.Sink.RemoveSnapshot(oldsnapshot);
                }

                // The error snapshot empties its cached list, so a sink still holding it reads
                // zero rows.
                if (oldsnapshot is IErrorItemsSnapshot errors)
                {
                    errors.OnFileRemoved();
                }
            }
        }

        /// <summary>
        /// Error snapshots are emptied first, then the dictionary is cleared, then each sink drops
        /// all snapshots in one call rather than one by one.
        /// </summary>
        public void RemoveSnapshots()
        {
            foreach (var snapshot in _snapshots)
            {
                if (snapshot.Value is IErrorItemsSnapshot errors)
                {
                    errors.OnFileRemoved();
                }
            }

            _snapshots.Clear();

            foreach (var sink in _subscribers)
            {
                sink.Sink.RemoveAllSnapshots();
            }
        }

        /// <summary>
        /// Rebuilds each stored error snapshot from its raw errors so that convention severities
        /// are applied again; snapshots of other types are left as they are. Enumerating a
        /// ConcurrentDictionary while UpdateSnapshot writes to it does not throw.
        /// </summary>
        public void UpdateSnapshots()
        {
            foreach (var snapshot in _snapshots)
            {
                if (snapshot.Value is ErrorItemsSnapshot oldErrors)
                {
                    UpdateSnapshot(snapshot.Key, snapshot.Value, (TSnapshot)(object)oldErrors.Update());
                }
            }
        }

        /// <summary>
        /// A null new snapshot means the file has nothing to show, and its entry is removed only if
        /// an old snapshot was passed. Otherwise the new snapshot is stored and each sink either
        /// replaces the old one or adds the new one.
        /// </summary>
        public void UpdateSnapshot(string fname, TSnapshot oldsnapshot, TSnapshot snapshot)
        {
            if (snapshot == null)
            {
                if (oldsnapshot != null)
                {
                    RemoveSnapshot(fname);
                }
                return;
            }

            _snapshots[fname] = snapshot;

            foreach (var sink in _subscribers)
            {
                if (oldsnapshot != null)
                {
                    sink.Sink.ReplaceSnapshot(oldsnapshot, snapshot);
                }
                else
                {
                    sink.Sink.AddSnapshot(snapshot);
                }
            }
        }

        /// <summary>
        /// Looks up the stored snapshot itself, so callers need not track the previous version. A
        /// null snapshot removes the file's entry.
        /// </summary>
        public void UpdateSnapshot(string fname, TSnapshot snapshot)
        {
            if (snapshot == null)
            {
                RemoveSnapshot(fname);
                return;
            }

            _snapshots.TryGetValue(fname, out var oldsnapshot);
            UpdateSnapshot(fname, oldsnapshot, snapshot);
        }

        #region Subscribers

        ImmutableArray<SubscriberCookie> _subscribers = ImmutableArray<SubscriberCookie>.Empty;

        /// <summary>
        /// Handle returned by Subscribe. It pairs a sink with its source so that disposing it
        /// unsubscribes exactly that sink.
        /// </summary>
        sealed class SubscriberCookie : IDisposable
        {
            public ITableDataSink Sink { get; }
            AbstractTableDataSource<TSnapshot> Source { get; }
            public SubscriberCookie(AbstractTableDataSource<TSnapshot> source, ITableDataSink sink)
            {
                Source = source ?? throw new ArgumentNullException(nameof(source));
                Sink = sink ?? throw new ArgumentNullException(nameof(sink));
            }
            public void Dispose() => Source.Unsubscribe(this);
        }

        public IDisposable Subscribe(ITableDataSink sink)
        {
            var cookie = new SubscriberCookie(this, sink);
            _subscribers = _subscribers.Add(cookie);

            // populate the cookie with existing snapshots
            foreach (var snapshot in _snapshots)
            {
                sink.AddSnapshot(snapshot.Value, false);
            }

            return cookie;
        }

        /// <summary>
        /// Removes the cookie first, then withdraws every currently stored snapshot from its sink
        /// so the table no longer shows this source's rows.
        /// </summary>
        void Unsubscribe(SubscriberCookie cookie)
        {
            _subscribers = _subscribers.Remove(cookie);

            foreach (var snapshot in _snapshots)
            {
                cookie.Sink.RemoveSnapshot(snapshot.Value);
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Passes each snapshot to Utils.TryDispose, empties the dictionary and tells sinks to drop
        /// everything. Subscribers stay registered.
        /// </summary>
        void IDisposable.Dispose()
        {
            foreach (var snapshot in _snapshots)
            {
                Utils.TryDispose(snapshot.Value);
            }
            _snapshots.Clear();

            foreach (var sink in _subscribers)
            {
                sink.Sink.RemoveAllSnapshots();
            }
        }

        #endregion
    }
}
