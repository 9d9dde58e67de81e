/*
 * Each test gets a fresh temporary folder tree, because xUnit builds a new instance for every test
 * and disposes it afterwards, and the tests check how FolderContentService lists, filters and
 * watches that tree. Names turns absolute results into sorted, root-relative paths with forward
 * slashes, so the assertions hold on any platform and in any enumeration order. The watching test
 * collects FileEvent arguments in a blocking collection, since the handler runs on another thread.
 * WaitFor then takes events from it until one matches or a deadline passes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PHP.VisualStudio.Language.Nodes.Project;
using Xunit;

namespace Renvilia.Tests.FolderContent
{
    public class FolderContentServiceTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format is 32 hex digits without dashes, so every instance gets its own
        /// folder and parallel tests do not share files.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "fcs-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The tree holds five files: composer.json and index.PHP at the root, src/A.php,
        /// src/Sub/B.php and vendor/lib.phar. The upper-case extension lets the ".php" filter prove
        /// that suffixes are compared without case.
        /// </summary>
        public FolderContentServiceTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "src", "Sub"));
            Directory.CreateDirectory(Path.Combine(_root, "vendor"));
            File.WriteAllText(Path.Combine(_root, "composer.json"), "{}");
            File.WriteAllText(Path.Combine(_root, "index.PHP"), "<?php");
            File.WriteAllText(Path.Combine(_root, "src", "A.php"), "<?php");
            File.WriteAllText(Path.Combine(_root, "src", "Sub", "B.php"), "<?php");
            File.WriteAllText(Path.Combine(_root, "vendor", "lib.phar"), "");
        }

        /// <summary>
        /// A recursive delete removes the whole tree, including anything a watching test created.
        /// </summary>
        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// Substring drops the root and the one separator after it, so "&lt;root&gt;\src\A.php"
        /// becomes "src/A.php". The ordinal sort gives composer.json, index.PHP, src/A.php,
        /// src/Sub/B.php, vendor/lib.phar, because 'A' sorts before 'S'.
        /// </summary>
        List<string> Names(IEnumerable<string> paths) => paths.Select(p => p.Substring(_root.Length + 1).Replace('\\', '/')).OrderBy(p => p, StringComparer.Ordinal).ToList();

        [Fact]
        public void FiltersMatchExtensionStarPatternOrFileName()
        {
            // The same boolean is true in the watching test, where events are expected, and false
            // here, where only enumeration is used.
            using (var service = ProjectFolderContentServiceProvider.CreateService(_root, false))
            {
                // the whole tree, subfolders included
                Assert.Equal(new[] { "composer.json", "index.PHP", "src/A.php", "src/Sub/B.php", "vendor/lib.phar" }, Names(service.EnumerateFiles()));
                // ".ext" is a suffix, compared without case
                Assert.Equal(new[] { "index.PHP", "src/A.php", "src/Sub/B.php" }, Names(service.EnumerateFiles(".php")));

                var found = new List<string>();
                // This overload pushes each path into a callback instead of returning a sequence;
                // "*.phar" is the star-pattern form of filter.
                service.EnumerateFiles(found.Add, filter: "*.phar");
                Assert.Equal(new[] { "vendor/lib.phar" }, Names(found));

                // any other filter is a whole file name
                found.Clear();
                // The upper-case name still finds composer.json, so whole-name filters ignore case
                // as well.
                service.EnumerateFiles(found.Add, filter: "COMPOSER.JSON");
                Assert.Equal(new[] { "composer.json" }, Names(found));
            }
        }

        [Fact]
        public void PathAndPredicateNarrowTheSearch()
        {
            using (var service = new FolderContentService(_root, false))
            {
                var found = new List<string>();
                // The search path limits the walk to src, ".php" keeps A.php and B.php, and the
                // predicate then drops B.php, which leaves only A.php.
                service.EnumerateFiles(found.Add, Path.Combine(_root, "src"), ".php", p => !p.EndsWith("B.php"));
                Assert.Equal(new[] { "src/A.php" }, Names(found));

                // a folder that is not there has no files
                found.Clear();
                // A folder that does not exist gives an empty result rather than an exception.
                service.EnumerateFiles(found.Add, Path.Combine(_root, "missing"));
                Assert.Empty(found);

                using (var cts = new CancellationTokenSource())
                {
                    // The token is cancelled before the call, so the enumeration has to throw at
                    // once instead of returning partial results.
                    cts.Cancel();
                    Assert.Throws<OperationCanceledException>(() => service.EnumerateFiles(found.Add, cancellation: cts.Token));
                }
            }
        }

        [Fact]
        public void WatchingReportsCreatedRenamedAndDeletedFiles()
        {
            // Events arrive on the watcher's thread, so a blocking collection hands them over and
            // lets WaitFor block with a timeout.
            var events = new BlockingCollection<FolderContentChangedEventArgs>();
            using (var service = new FolderContentService(_root, true))
            {
                // The handler is attached before any file is touched, so the first Created event
                // cannot be missed.
                service.FileEvent += (s, e) => events.Add(e);

                var created = Path.Combine(_root, "src", "Sub", "C.php");
                File.WriteAllText(created, "<?php");
                Assert.True(WaitFor(events, FolderContentChangedEventArgs.EventType.Created, created));

                // a rename is the old path deleted and the new one created
                var renamed = Path.Combine(_root, "src", "Sub", "D.php");
                // The rename stays inside the watched folder, so both the old and the new path are
                // reported.
                File.Move(created, renamed);
                Assert.True(WaitFor(events, FolderContentChangedEventArgs.EventType.Deleted, created));
                Assert.True(WaitFor(events, FolderContentChangedEventArgs.EventType.Created, renamed));

                File.Delete(renamed);
                // A plain delete is expected as Removed, while the old path of a rename was
                // expected as Deleted, so the service reports the two cases differently.
                Assert.True(WaitFor(events, FolderContentChangedEventArgs.EventType.Removed, renamed));
            }
        }

        /// <summary>
        /// Events are taken in arrival order and those that do not match are thrown away. The waits
        /// must therefore be made in the order the events come, or a later wait will not find an
        /// event an earlier one dropped.
        /// </summary>
        static bool WaitFor(BlockingCollection<FolderContentChangedEventArgs> events, FolderContentChangedEventArgs.EventType type, string path)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            // The remaining time is clamped at zero because TryTake rejects negative timeouts
            // other than -1, which means wait forever. Once the deadline passes, the loop only
            // drains events that are already queued.
            while (events.TryTake(out var e, deadline - DateTime.UtcNow > TimeSpan.Zero ? deadline - DateTime.UtcNow : TimeSpan.Zero))
            {
                if (e.Type == type && e.FullPath == path)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
