using Renvilia.PHP.LSP.Threading;
using System;
using System.IO;
using System.Threading;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LSP.FileSystem;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace Renvilia.PHP.LSP.Workers
{
    /// <summary>
    /// <see cref="QueueBase{T}"/> implementation processing opening files.
    /// </summary>
    /// <remarks>
    /// Queue executes actions sequentially - not thread safe.
    /// </remarks>
    internal sealed class ReadFileQueue : QueueBase<ReadFileQueue.Data>
    {
        /// <summary>
        /// One work item: the document to read and whether it counts toward the workspace's
        /// pending-load total.
        /// </summary>
        public struct Data
        {
            /// <summary>
            /// File to be proccessed, It must be a local file.
            /// </summary>
            public Renvilia.LanguageServer.TextDocument.ClientUri Uri;

            /// <summary>
            /// Counts an amount of "loaded" work items for a workspace.
            /// </summary>
            public bool IsLoadingOperation;
        }

        readonly IFileSystem _fs;
        readonly ParseQueue _parseQueue;

        /// <summary>
        /// Changed through Interlocked because Added and Finally may run on different threads than
        /// readers of PendingLoad.
        /// </summary>
        int _pending_load = 0;
        public int PendingLoad => _pending_load;

        static int DefaultMaxDegreeOfParallellism
        {
            get => Math.Min(Environment.ProcessorCount * 2, 16);
        }

        public WorkspaceProject Project { get; }

        /// <summary>
        /// Reading is bound by the disk, so at most <see cref="DefaultMaxDegreeOfParallellism"/>
        /// files are read at once.
        /// </summary>
        public ReadFileQueue(IWorkerFactory worker, IFileSystem fs, CancellationToken cancellation, ParseQueue parseQueue, WorkspaceProject project, int? degreeOfParallelism)
            : base(worker, cancellation, Math.Min(degreeOfParallelism ?? DefaultMaxDegreeOfParallellism, DefaultMaxDegreeOfParallellism))
        {
            _fs = fs ?? throw new ArgumentNullException(nameof(fs));
            _parseQueue = parseQueue ?? throw new ArgumentNullException(nameof(parseQueue));
            Project = project ?? throw new ArgumentNullException(nameof(project));
        }

        protected override void Invoke(Data a)
        {
            if (!a.Uri.TryGetLocalPath(out var path))
                return;

            // The pooled stream is returned in the finally block on every path, including the
            // throw for a partial read.
            var stream = MemoryStreamPool.Allocate();

            try
            {
                var count = _fs.ReadFile(path, stream);
                // Zero bytes means an empty file and nothing is queued; a negative count means a
                // partial read and is raised so Finally sees failure.
                if (count <= 0)
                {
                    if (count < 0)
                    {
                        // file was not fully read //
                        throw new IOException($"File '{path}' could not be read.");
                    }
                    return;
                }

                if (PathUtils2.IsPharFile(path))
                {
                    // The archive reader must start from the beginning of what ReadFile just
                    // wrote.
                    stream.Position = 0;

                    // parse phar files
                    Project.Logger?.Log(false, $"Parsing phar file {path} ...");

                    Project.PharProjectsCollection.AddOrUpdate(PharProject.TryCreate(path, stream));
                }
                else
                {
                    // schedule parsing the file
                    EncodingHelper.DetectEncoding(path, stream.GetBuffer(), 0, (int)count, out var content);

                    _parseQueue.Enqueue(new ParseQueue.Data()
                    {
                        Uri = a.Uri,
                        Code = content,
                        Version = new(DateTime.UtcNow, -1),
                        IsLoadingOperation = a.IsLoadingOperation,
                    });
                }
            }
            finally
            {
                MemoryStreamPool.Free(stream);
            }
        }

        /// <summary>
        /// Counts only loading items; Finally decrements the same items, so the counter returns to
        /// zero once the load is drained.
        /// </summary>
        protected override void Added(Data a)
        {
            // increment the counter of pending load for this workspace
            if (a.IsLoadingOperation)
            {
                Interlocked.Increment(ref _pending_load);
            }
        }

        protected override void Finally(Data a, bool success)
        {
            // A failed read drops the node so the project does not keep stale content for that
            // file.
            if (!success)
            {
                Project.RemoveNode(a.Uri);
                Project.Logger?.Log(true, $"File {a.Uri} could not be read.");
            }

            // decrement the counter of pending load for this workspace
            if (a.IsLoadingOperation)
            {
                Interlocked.Decrement(ref _pending_load);
                // Runs after the decrement so the status update sees the new count.
                Project.ScheduleLoadStatusUpdate(); // notify about the expecting change
            }
        }
    }
}
