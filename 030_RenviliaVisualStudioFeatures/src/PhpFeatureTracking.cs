/*
 * Counts feature usages in memory and merges them into a text file of "Tag:count" lines under the
 * local application data folder. Track bumps a concurrent counter and, if no flush is pending,
 * schedules one ten seconds later. Flush reads the stored counts, moves each in-memory count into
 * them and rewrites the file. GetFeatureCounts and Dispose flush synchronously first, so their
 * results include counts not yet written. File errors go only to debug output.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
#nullable enable

namespace Renvilia.VisualStudio.Features
{
    public interface IPhpFeatureTracking
    {
        /// <summary>
        /// Records one use; the count reaches the file only on a later flush.
        /// </summary>
        void Track(PhpFeature feature);

        /// <summary>
        /// Gets tracked number of feature usages.
        /// </summary>
        IDictionary<PhpFeature, int> GetFeatureCounts();
    }

    /// <summary>
    /// Simple php feature usage counter and reporting.
    /// </summary>
    /// <remarks>
    /// Provides a persistend features usage statistics counter.
    /// Statistics can be used in future to evaluate which features are most commonly used and therefore deserve more attention.
    /// </remarks>
    public class PhpFeatureTracking : IPhpFeatureTracking, IDisposable
    {
        // atomic flag: 0 - usage count is saved, in sync with memory; 1 - in progress, needs flushing
        int _dirty = 0;

        public PhpFeatureTracking()
        {
            // The directory is created only when counts are stored, not here.
            _storagePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENVILIA", "VisualStudio");
        }

        readonly ConcurrentDictionary<PhpFeature, int> _tracked = new ConcurrentDictionary<PhpFeature, int>();

        readonly string _storagePath;
        static string _storageFile => "features.dat";

        public void Track(PhpFeature feature)
        {
            _tracked.AddOrUpdate(feature, 1, (_f, _count) => _count + 1);

            // Only the caller that switches the flag from 0 to 1 schedules a flush, so a burst of
            // calls within the delay shares one write.
            if (Interlocked.CompareExchange(ref _dirty, 1, 0) == 0)
            {
                Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(10));
                    // The flag is cleared before flushing, so a Track arriving during the flush
                    // schedules another flush instead of waiting in memory.
                    Interlocked.Exchange(ref _dirty, 0);
                    Flush();
                });
            }
        }

        void Flush()
        {
            // move counters to count container (tracked -> counts)
            var counts = ReadFeatureCount();
            foreach (var item in _tracked)
            {
                // Removing each entry as it is added to the stored total keeps a later flush from
                // counting it twice; stored 5 plus 3 tracked writes 8.
                _tracked.TryRemove(item.Key, out var moving);
                if (counts.TryGetValue(item.Key.Tag, out var storedCount)) moving += storedCount;
                counts[item.Key.Tag] = moving;
            }

            // store
            StoreFeatureCount(counts);
        }

        Dictionary<string, int> ReadFeatureCount()
        {
            var mapping = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
            var data = Path.Combine(_storagePath, _storageFile);
            if (File.Exists(data))
            {
                try
                {
                    using (var s = new StreamReader(data))
                    {
                        for (; ; )
                        {
                            var line = s.ReadLine();
                            if (line == null) break;

                            var nameEnd = line.IndexOf(':');
                            // A line such as "CodeCompletion:12" yields CodeCompletion = 12; lines
                            // with no name before the colon, an unparsable count or a count of
                            // zero or less are skipped.
                            if (nameEnd > 0 && int.TryParse(line.Substring(nameEnd + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count))
                            {
                                if (count > 0)
                                {
                                    mapping[line.Remove(nameEnd).Trim()] = count;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A read failure returns whatever lines were parsed before it.
                    Debug.WriteLine(e);
                }
            }

            return mapping;
        }

        void StoreFeatureCount(Dictionary<string, int> counts)
        {
            try { Directory.CreateDirectory(_storagePath); } catch (Exception e) { Debug.WriteLine(e); }

            var fpath = Path.Combine(_storagePath, _storageFile);

            try
            {
                // Overwrites the whole file in ASCII, one "Tag:count" line per entry.
                using (var s = new StreamWriter(fpath, false, System.Text.Encoding.ASCII))
                {
                    foreach (var item in counts)
                    {
                        s.Write(item.Key);
                        s.Write(':');
                        s.Write(item.Value);
                        s.WriteLine();
                    }
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
            }
        }

        public IDictionary<PhpFeature, int> GetFeatureCounts()
        {
            Flush();

            var counts = ReadFeatureCount();
            var result = new Dictionary<PhpFeature, int>();

            foreach (var f in KnownPhpFeatures.EnumerateFeatures())
            {
                // Every known feature appears, with 0 when the file has no count for it; stored
                // tags of unknown features are left out.
                result[f] = counts.TryGetValue(f.Tag, out var count) ? count : 0;
            }

            return result;
        }

        public void Dispose()
        {
            // Writes counts still in memory without waiting for the scheduled flush.
            Flush();
        }
    }
}
