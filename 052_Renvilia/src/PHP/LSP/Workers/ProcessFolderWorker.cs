/*
 * One-shot background worker that indexes the PHP files of a folder into a project. The
 * constructor raises the project's pending-load counter and NextAsync lowers it in a finally
 * block, so the counter stays raised from construction until the single run ends. NextAsync always
 * returns false, which ends the worker after one pass.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LSP.Threading;
using Renvilia.PHP.LSP.Utils;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace Renvilia.PHP.LSP.Workers
{
    class ProcessFolderWorker : IWorker
    {
        WorkspaceProject Project { get; }
        ClientUri Uri { get; }
        bool ChangeEvent { get; }
        bool EnableLog { get; }

        public ProcessFolderWorker(WorkspaceProject project, ClientUri uri, bool ChangeEvent = false, bool enableLog = false)
        {
            this.Project = project;
            this.Uri = uri;
            this.ChangeEvent = ChangeEvent;
            this.EnableLog = enableLog;

            // Balanced by the decrement in the finally block of NextAsync, even when the project
            // is already disposed.
            project.PendingLoad.Increment();
        }

        async ValueTask<bool> IWorker.NextAsync(CancellationToken cancellation)
        {
            try
            {
                if (Project.IsDisposed)
                {
                    System.Diagnostics.Debug.WriteLine("returning false");
                    return false;
                }
                await EnlistFiles(Uri);
            }
            finally
            {
                Project.PendingLoad.Decrement();
            }

            return false;
        }

        /// <summary>
        /// Always ready, so NextAsync runs straight away.
        /// </summary>
        ValueTask<bool> IWorker.WaitForWorkAsync() => ValueTask.FromResult(true);

        async Task EnlistFiles(ClientUri uri)
        {
            // Uris without a local path are skipped without any log message.
            if (uri.TryGetLocalPath(out var fpath))
            {
                if (EnableLog)
                    Project.LogMessage($"Indexing '{uri}' ...");

                // notify about new pending load operation
                Project.ScheduleLoadStatusUpdate();
                // A second increment covers the enumeration itself and is released in the finally
                // block below.
                Project.PendingLoad.Increment();

                try
                {
                    try
                    {
                        // Every PHP file found is pushed into the project with UpdateFile(...,
                        // true), and ChangeEvent is passed through to the enumeration.
                        await Project.EnumeratePhpFilesInFolder(fpath, (fname) =>
                        {
                            Project.UpdateFile(ClientUri.FromLocalPath(fname), true);
                        }, ChangeEvent);
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged with their stack trace and reported to the project,
                        // not rethrown, so the pending counters still unwind.
                        Project.Logger?.Log(true, ex.Message + " at EnlistFiles " + ex.StackTrace);
                        Project.ReportException(ex);
                    }
                }
                finally
                {
                    Project.PendingLoad.Decrement();

                    if (EnableLog)
                        Project.LogMessage($"Indexing done.");
                }
            }
        }

        void ProcessFile(string fname)
        {
            Project.UpdateFile(ClientUri.FromLocalPath(fname), true);
        }
    }
}
