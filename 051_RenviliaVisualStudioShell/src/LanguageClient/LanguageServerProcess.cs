/*
 * Launches a language server executable with redirected stdin and stdout, wraps those streams in a
 * LanguageServerConnection, and runs the LSP initialize and initialized handshake before handing
 * the connection out. GetOrCreateConnectionAsync reuses a live connection and otherwise restarts
 * the server under a one-slot semaphore, so only one StartLanguageServerAsync and InitializeAsync
 * sequence runs at a time. Start attempts are counted and capped, and a failed start is written to
 * the output pane and gives null. Dispose detaches and disposes whatever connection is current.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.LanguageServer;
using Renvilia.VisualStudio.Shell.LanguageClient.Protocol;
using Renvilia.VisualStudio.Shell.OutputWindow;
using Microsoft.VisualStudio.Threading;

namespace Renvilia.VisualStudio.Shell.LanguageClient
{
    /// <summary>
    /// Represents a language server process.
    /// </summary>
    internal class LanguageServerProcess : IDisposable
    {
        public ILanguageServerDefinition Definition { get; }

        public LanguageClientManager Manager { get; }

        IOutputPane Output => Manager.Output;

        LanguageServerConnection _connection;

        /// <summary>
        /// A single-slot semaphore, so concurrent callers wait while one caller starts the server.
        /// </summary>
        readonly AsyncSemaphore _startSync = new AsyncSemaphore(1);
        /// <summary>
        /// Counts start attempts for the lifetime of this object and is never reset; the check runs
        /// before the increment, so values 0 through 5 pass and at most six starts happen.
        /// </summary>
        int _startCount;

        /// <summary>
        /// Creates connection to a Language Server.
        /// The connection is started when <see cref="GetOrCreateConnectionAsync"/> is called.
        /// </summary>
        /// <param name="manager"></param>
        /// <param name="definition"></param>
        public LanguageServerProcess(LanguageClientManager manager, ILanguageServerDefinition definition)
        {
            Manager = manager ?? throw new ArgumentNullException(nameof(manager));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        }

        /// <summary>
        /// Gets the language server connection. If it does not exist or it is disposed, a new instance is started.
        /// Only one instance should be running at the time.
        /// </summary>
        public async Task<ILanguageServerConnection> GetOrCreateConnectionAsync(CancellationToken cancellation = default(CancellationToken))
        {
            // Read without the lock as a cheap check; a stale result only sends the caller into
            // the locked path.
            if (_connection != null && _connection.IsAlive)
                return _connection; // fast path

            using (await _startSync.EnterAsync())
            {
                // Checked again inside the lock because a caller that waited may find the
                // connection already restarted by the previous holder.
                if (_connection != null && _connection.IsAlive)
                    return _connection;

                // Restart the process
                try
                {
                    // This can be null once the start cap is reached, and that null is returned to
                    // the caller.
                    _connection = await StartLanguageServerAsync();
                    return _connection;
                }
                catch (Exception ex)
                {
                    Output.WriteLine("Error starting language server. " + ex.Message);
                    // The error is logged rather than rethrown, so callers get null instead of an
                    // exception.
                    _connection = null;
                }
            }

            return _connection;
        }

        async Task<LanguageServerConnection> StartLanguageServerAsync()
        {
            if (_startCount > 5)
            {
                return null;
            }

            _startCount++;

            var process = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = Definition.ExecutablePath,
                    Arguments = Definition.ExecutableArgs,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }
            };

            Output.WriteLine($"Starting Language Server '{Path.GetFileName(Definition.ExecutablePath)} ...'");

            if (process.Start())
            {
                // The server's stdout is the stream the connection reads and its stdin is the
                // stream it writes; the field is set before the handshake finishes.
                var conn = _connection = new LanguageServerConnection(
                    process.StandardOutput.BaseStream,
                    process.StandardInput.BaseStream);

                try
                {
                    await InitializeAsync(conn);
                }
                catch
                {
                    // On a failed handshake the server is told to exit and the process is closed
                    // before rethrowing, so GetOrCreateConnectionAsync logs it and clears the
                    // field.
                    await conn.JsonRpc.NotifyWithParameterObjectAsync("exit", null);
                    process.Close();
                    throw;
                }

                return conn;
            }
            else
            {
                throw new InvalidOperationException($"Process '{Definition.ExecutablePath}' cannot start.");
            }
        }


        async Task InitializeAsync(LanguageServerConnection connection)
        {
            // processId is this host's own process id, sent in the initialize request.
            var initParams = new InitializeParams()
            {
                processId = Process.GetCurrentProcess().Id,
                initializationOptions = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "0", "TODO" },
                }
            };

            var result = await connection.JsonRpc.InvokeWithParameterObjectAsync<InitializeResult>("initialize", initParams);

            connection.InitializeResult = result;

            await connection.JsonRpc.NotifyWithParameterObjectAsync("initialized", null);

            // If the result or any part of the path is null, null differs from None, so documents
            // are hooked in that case too.
            if (connection.InitializeResult?.capabilities?.textDocumentSync?.change != TextDocumentSyncKind.None)
            {
                connection.HookTextDocuments(await Manager.GetDocumentsAsync());
            }

            // Set last, only after the handshake and the document hooks succeed.
            connection.Initialized = true;
        }

        public void Dispose()
        {
            // The swap takes the connection out of the field, so repeated or concurrent Dispose
            // calls dispose it at most once.
            var conn = Interlocked.Exchange(ref _connection, null);
            if (conn != null)
            {
                conn.Dispose();
            }
        }
    }
}
