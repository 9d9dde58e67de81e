/*
 * Creates WordPress projects by downloading the latest release archive, unpacking it in a
 * temporary folder and moving its files into the project directory. The download helper wraps
 * WebClient's task-based download with an inactivity watchdog and a retry count. Progress events
 * bump a shared counter, and after each wait interval the counter decides whether the transfer has
 * stalled and must be cancelled. The caller's token cancels the WebClient through a registration
 * and is also checked between attempts and between moved files. The temporary folder is deleted in
 * every case, and deletion errors are ignored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Frameworks;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Frameworks;

namespace Renvilia.PHP.Frameworks
{
    /// <summary>
    /// Provides <c>WordPress</c> framework represenation and download.
    /// </summary>
    [Export(typeof(IPhpFrameworkProvider))]
    internal class WordPressProject : IPhpFramework, IEquatable<IPhpFramework>, IPhpFrameworkProvider
    {
        #region Constants

        private static readonly Uri LatestDownloadUrl = new Uri("https://wordpress.org/latest.zip");

        #endregion


        #region Private utilities for file download

        /// <summary>
        /// Excecutes <see cref="WebClient.DownloadFileTaskAsync(Uri, string)"/> method until all progress events are finished.
        /// </summary>
        /// <param name="client">WebClient instance. Callbacks should be hooked up before run.</param>
        /// <param name="address">URL to downaload</param>
        /// <param name="fileName">File name to store downloaded data.</param>
        /// <param name="timeout">Timeout before giving up waiting for response.</param>
        /// <param name="cancellationToken">Cancellation token to stop download.</param>
        /// <param name="retries">How many attempts to download (regardless HTTP errors).</param>
        /// <returns>Task to await</returns>
        private async Task DownloadFileTaskAsync(WebClient client, Uri address, string fileName, TimeSpan timeout, CancellationToken cancellationToken = default(CancellationToken), int retries = 1)
        {
            // A zero timeout is accepted and only negative spans are rejected; fewer than one
            // attempt and a null or empty target file are also rejected.
            if (timeout.Ticks < 0)
            {
                throw new ArgumentOutOfRangeException("timeout");
            }

            if (retries < 1)
            {
                throw new ArgumentOutOfRangeException("retries");
            }

            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("fileName");
            }

            // Counts progress events since the last check; Interlocked is used because the handler
            // may run on a different thread from this loop.
            int _progress = 0;

            DownloadProgressChangedEventHandler changed = (sender, e) =>
            {
                Interlocked.Increment(ref _progress);
            };

            // Each pass is one attempt; the check at the top of the loop lets a caller
            // cancellation that the retry handler swallowed end the loop on the next pass.
            while (retries > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The handler is attached per attempt and removed in the finally block, so it
                // never stays on the caller's client.
                client.DownloadProgressChanged += changed;

                try
                {
                    var task = client.DownloadFileTaskAsync(address, fileName);

                    while (true)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Waits in slices of one timeout each; with a 10 second timeout, a
                        // download that reports progress every second is never cancelled, while a
                        // whole slice without any event cancels the client.
                        if (await Task.WhenAny(task, Task.Delay(timeout)) == task)
                            break;

                        // Exchange reads and resets the counter in one step, so each slice is
                        // judged only by the events raised during it.
                        if (Interlocked.Exchange(ref _progress, 0) == 0)
                        {
                            // no progress for timeout: cancel client
                            client.CancelAsync();
                        }
                    }

                    // A cancelled task carries no exception, so it is reported as a cancelled request.
                    if (task.IsCanceled)
                    {
                        // A cancellation the caller requested surfaces as
                        // OperationCanceledException; otherwise the watchdog cancelled the
                        // download, and it is reported as a WebException.
                        cancellationToken.ThrowIfCancellationRequested();
                        throw new WebException("The download was cancelled.", WebExceptionStatus.RequestCanceled);
                    }

                    // A failed task is already complete here, so its exception is
                    // rethrown to reach the handlers below.
                    if (task.Exception != null)
                    {
                        // On the final attempt this exception propagates unchanged; on earlier
                        // attempts the retry handler swallows it.
                        throw task.Exception;
                    }

                    // done
                    break;
                }
                catch (WebException ex) when (_progress == 0 && retries <= 1 && ex.Status == WebExceptionStatus.RequestCanceled)
                {
                    // Only the last attempt turns a watchdog cancellation with no progress into a
                    // TimeoutException; earlier attempts fall through to the retry handler.
                    throw new TimeoutException("The server didn't respond for some time.");
                }
                catch (Exception) when (retries > 1)
                {
                    // keep trying
                }
                finally
                {
                    client.DownloadProgressChanged -= changed;
                }

                // Reached only after a handled failure; a successful download leaves through the
                // break above, and an exception no handler accepts leaves through the finally
                // block.
                retries--;
            }
        }

        #endregion

        #region IPhpFramework

        public string Name => "WordPress";
        public string Vendor => "WordPress.org";
        public string Url => "https://wordpress.org/";
        public string Description => "WordPress is open source software you can use to create a beautiful website, blog, or app.";

        public object IconImage => @"pack://application:,,,/Renvilia.PHP.Frameworks;component/Resources/WordPress.png";
        public string[] PhpFileExtensions => null;

        public IEnumerable<IPropertyKey> UsedProjectProperties => Enumerable.Empty<IPropertyKey>();

        /// <summary>
        /// A new requirements array is built on each read: PHP 7.4 or newer and the mysqli
        /// extension.
        /// </summary>
        IPhpFrameworkRequirement[] IPhpFramework.Requirements => new IPhpFrameworkRequirement[]
        {
            new PhpVersionRequirement() { MinVersion = new Version(7,4) },
            new PhpExtensionRequirement() { Extensions = new[] { "mysqli" }, },
        };
        #endregion

        #region IPhpFrameworkProvider

        public bool CanCreateNewProject => true;

        public async Task CreateNewProjectAsync(INewPhpProjectHost host, CancellationToken cancellationToken)
        {

            // The folder name comes from the current UTC millisecond, 0 to 999, written as four
            // hex digits; for example, 255 gives ~wp00ff.
            string tmpdir = Path.Combine(Path.GetTempPath(), "~wp" + DateTime.UtcNow.Millisecond.ToString("x4"));
            string tmpfile = Path.Combine(tmpdir, "latest.zip");

            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                host.UpdateStatus("Creating temporary directory ...");

                Directory.CreateDirectory(tmpdir);

                var downloadStatus = "Downloading latest WordPress ...";
                host.UpdateStatus(downloadStatus);

                // Using statements dispose in reverse order, so the registration is disposed
                // before the client and the token can no longer call CancelAsync on a disposed
                // client.
                using (var client = new WebClient())
                using (cancellationToken.Register(client.CancelAsync))
                {
                    client.DownloadProgressChanged += (sender, e) =>
                    {
                        // For example, 2,621,440 bytes received at 40% shows "2560 kB (40%)" under
                        // the status line.
                        host.UpdateStatus(string.Format("{0}\n{1} kB ({2}%)", downloadStatus, e.BytesReceived / 1024, e.ProgressPercentage));
                    };

                    // download ...
                    await DownloadFileTaskAsync(client, LatestDownloadUrl, tmpfile, TimeSpan.FromSeconds(10), cancellationToken, retries: 3);
                }

                // extract files

                await Task.Run(() =>
                {
                    // Extraction and moving run on a thread-pool thread, so status updates from
                    // here may arrive off the caller's thread.
                    host.UpdateStatus("Extracting downloaded package ...");

                    ZipFile.ExtractToDirectory(tmpfile, tmpdir);

                    host.UpdateStatus("Moving files to '" + host.ProjectDir + "' ...");

                    // Files are taken from the wordpress folder inside the extracted archive; if
                    // that folder is absent, Directory.GetFiles throws.
                    string srcdir = Path.Combine(tmpdir, "wordpress");

                    foreach (var srcfile in Directory.GetFiles(srcdir, "*.*", SearchOption.AllDirectories))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Strips the source folder and its separator, so
                        // ...\wordpress\wp-admin\index.php becomes wp-admin\index.php under the
                        // project directory.
                        var dstfile = Path.Combine(host.ProjectDir, srcfile.Substring(srcdir.Length + 1));

                        // Subfolders are created as each file needs them, because only files are
                        // enumerated and empty folders are not recreated.
                        Directory.CreateDirectory(Path.GetDirectoryName(dstfile));

                        // File.Move throws if the destination already exists, so a same-named file
                        // in the project directory stops the move partway.
                        File.Move(srcfile, dstfile);
                    }
                });
            }
            finally
            {
                try
                {
                    // The recursive delete removes the archive and any files not moved; its errors
                    // are ignored so cleanup never hides the outcome of the download or
                    // extraction.
                    Directory.Delete(tmpdir, true);
                }
                catch
                {
                }
            }
        }

        #endregion

        #region IEquatable<IPhpFramework>

        /// <summary>
        /// Equality is by type alone.
        /// </summary>
        public bool Equals(IPhpFramework other) => other is WordPressProject;

        #endregion

        #region IPhpFrameworkProvider

        public void HookProject(IPhpFrameworkProjectSession session)
        {
        }

        IEnumerable<IPhpFramework> IPhpFrameworkProvider.GetFrameworks() => new[] { this };

        #endregion
    }
}
