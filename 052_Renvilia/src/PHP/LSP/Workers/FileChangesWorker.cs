/*
 * Receives file system change events, filters them and turns them into project updates on a
 * background worker. EnqueueFileEvent drops ignored paths, LICENSE files, Composer-handled files
 * and Composer cache files. It forwards the remaining events to the project container as
 * folder-content events, processes deletions at once and queues PHP-relevant creations and
 * changes. Each queued event pushes the schedule one second ahead, so NextAsync drains the queue
 * only after a quiet second, and ProcessFileEvent then updates, removes, includes or excludes the
 * path. Dispose only sets a flag, which stops the draining and ends the worker loop.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Protocol.Renvilia;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.LanguageServer;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LSP;
using Renvilia.PHP.LSP.Threading;
using Renvilia.PHP.LSP.Utils;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Composer;
using PHP.VisualStudio.Language.Nodes.Project;
using Throw = System.Diagnostics.Contracts.Contract;

namespace Renvilia.PHP.LSP.Workers
{
    /// <summary>
    /// Processes file system changes events in a background worker.
    /// </summary>
    sealed class FileChangesWorker : IWorker, IDisposable
    {
        bool _disposed;

        readonly IWorkspaceHost _host;
        readonly ConcurrentQueue<FileEvent> _events = new();
        /// <summary>
        /// Earliest UTC time at which the queue may be drained; every enqueue pushes it forward to
        /// debounce bursts of events.
        /// </summary>
        DateTime _nextSchedule = DateTime.UtcNow;

        public FileChangesWorker(IWorkspaceHost host)
        {
            // The host must be set before the worker is registered below, because NextAsync and
            // WaitForWorkAsync both read _host.
            _host = host;

            //
            _host.Services.GetServiceOrThrow<IWorkerFactory>().StartBackgroundWorker(this, _host.CancellationToken);
        }

        public void Dispose()
        {
            // Only sets the flag: NextAsync stops dequeuing and returns false, and
            // WaitForWorkAsync returns false after its delay.
            _disposed = true;
        }

        public ValueTask<bool> NextAsync(CancellationToken cancellation)
        {
            if (cancellation.IsCancellationRequested)
            {
                return ValueTask.FromResult(false);
            }

            // Drains only when events exist and the debounce time has passed; for example, an
            // event enqueued at t = 5.2 s sets the schedule to 6.2 s, so a call at 6.0 s does
            // nothing and a call at 6.5 s drains.
            if (_events.Count != 0 && _nextSchedule <= DateTime.UtcNow)
            {
                if (_events.Count > 8)
                {
                    _host.RootProject.Logger.Log(false, $"{_events.Count} file system change(s) ...");
                }

                // Pre-decrementing from 1024 processes at most 1023 events per call; the rest wait
                // for the next call.
                int queued = 1024;
                while (!_disposed && --queued > 0)
                {
                    if (!_events.TryDequeue(out var evt))
                        break;

                    ProcessFileEvent(evt);
                }
            }

            return ValueTask.FromResult(_disposed == false);
        }

        public async ValueTask<bool> WaitForWorkAsync()
        {
            if (_host.CancellationToken.IsCancellationRequested)
            {
                return false;
            }

            // Polls every second while events are pending and every three seconds otherwise; the
            // delay is not tied to the host token.
            await Task.Delay(TimeSpan.FromSeconds(_events.Count != 0 ? 1 : 3));

            return _disposed == false;
        }

        void ProcessFileEvent(FileEvent evt)
        {
            var clienturi = (ClientUri)evt.Uri;
            var container = _host.ResolveProjectContainer(clienturi);

            // A path that is not a PHP or Phar file is handled as a folder: created or changed
            // paths are included in the container and deleted paths are excluded from it.
            if (container.IsPhpFileOrPharFile(clienturi.Uri))
            {
                switch (evt.Type)
                {
                    case FileChangeType.Created:
                    case FileChangeType.Changed:
                        ProcessDocumentChange(container, clienturi, false);
                        break;

                    case FileChangeType.Deleted:
                        container.RemoveFile(clienturi);
                        break;
                }
            }
            else
            {
                switch (evt.Type)
                {
                    case FileChangeType.Created:
                    case FileChangeType.Changed:
                        container.IncludeFolder(clienturi, true);
                        return;

                    case FileChangeType.Deleted:
                        container.ExcludeFolder(clienturi);
                        return;
                }
            }
        }

        public bool HandleCaseSensitiveRenameEvent(ClientUri from, ClientUri to)
        {
            if (_host.OpenedDocuments.RenameDocument(from, to))
            {
                return true;
            }

            return false;
        }

        public void EnqueueFileEvent(FileEvent evt)
        {
            var clienturi = (ClientUri)evt.Uri;

            // Filters run in order: default-ignored folders, LICENSE files, Composer-handled
            // paths, then Composer cache paths. Each filter drops the event before the container
            // is notified.
            if (PathUtils2.IsInDefaultIgnoredFolder(clienturi.Uri.AsSpan()))
            {
                return; // ignore files with that path
            }

            if (clienturi.Uri.EndsWith("/LICENSE", StringComparison.Ordinal))
            {
                return;
            }

            var ext = PathUtils2.GetExtension(clienturi.Uri.AsSpan());

            var container = _host.ResolveProjectContainer(clienturi);
            // Composer handling swallows the event only when the path has an extension; paths
            // without an extension go on through the checks.
            if (container.ComposerNodesCollection?.TryHandle(clienturi.Uri, true) == true && ext.IsEmpty == false)
            {
                return;
            }

            // Handle Composer cache files
            if (ComposerNodesCollection.IsComposerCachePath(clienturi.Uri))
            {
                return;
            }
            
            // FileSystemWatcher as FolderContentChangedEvent
            container?.FireFileEvent(evt.ToFolderContentChangedEventArgs());

            // Deletions skip the debounce queue and are processed at once, for files and folders
            // alike.
            if (evt.Type == FileChangeType.Deleted)
            {
                // process removed files and folders
                ProcessFileEvent(evt);
            }
            else if (ext.IsEmpty || ext.Equals("php".AsSpan(), StringComparison.OrdinalIgnoreCase) || container.IsPhpFileOrPharFile(clienturi))
            {
                // Paths without an extension, PHP files and files the container counts as PHP or
                // Phar are queued unless the container ignores the file name. Each enqueue resets
                // the schedule to one second from now.
                if (!container.IsIgnoredFileName(clienturi.Uri))
                {
                    _nextSchedule = DateTime.UtcNow.AddSeconds(1);
                    _events.Enqueue(evt);
                }
            }

            // Runs for every event type, deletions included; the created flag tells the container
            // whether the file is new.
            if (ext.Equals("editorconfig".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                // Clear editorconfig cache. Workaround since there is no pure .NET FileSystemWatcher for this.
                container.InvalidateEditorConfigFile(clienturi, evt.Type == FileChangeType.Created);
            }
        }

        public void ProcessDocumentChange(WorkspaceProject project, ClientUri uri, bool overrideOpenBuffer)
        {
            try
            {
                // WASM projects, paths in ignored folders and metadata uris are not re-read from
                // disk here.
                if (project.IsPhpFileOrPharFile(uri) && !project.IsWasm)
                {
                    if (PathUtils2.IsInDefaultIgnoredFolder(uri.Uri.AsSpan()) == false
                        && PathUtils2.IsMetadataUri(uri.Uri) == false)
                    {
                        // if the opened buffer is loaded from new IDE, do not parse it as file
                        if (overrideOpenBuffer == false && _host.OpenedDocuments.TryGetDocument(uri, out _))
                            return;

                        // parse the file from file system
                        project.UpdateFile(uri, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are reported as telemetry instead of propagating, so one bad file does
                // not break event processing.
                _host.MessageWriter.WriteTelemetry(TelemetryParams.Exception(ex));
            }
        }
    }
}
