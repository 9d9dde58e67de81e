/*
 * Starts the PHP language server over standard input and output. Command-line options are parsed
 * and tagged with the process id. A JSON-RPC reader and writer are built on the console streams,
 * and a service container supplies the worker factory and the physical file system. The server
 * runs until it finishes. Cancellation or end of input counts as a normal shutdown, while any
 * other exception is reported through telemetry and a log message and then rethrown.
 */
using System;
using System.ComponentModel.Design;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Protocol.Renvilia;
using Renvilia.PHP.LSP.FileSystem;
using Renvilia.PHP.LSP.Threading;
using Renvilia.PHP.LSP.Utils;
using Renvilia.PHP.LanguageServer.FileSystem;
using Renvilia.PHP.LanguageServer.Threading;

namespace Renvilia.PHP.LanguageServer
{
    /// <summary>
    /// PHP language server entry point executable.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Asynchronously initialize and run the language server.
        /// </summary>
#pragma warning disable SA1600 // Elements should be documented
        public static async Task Main(string[] args)
#pragma warning restore SA1600 // Elements should be documented
        {
            var options = ServerOptions.ParseFromArguments(args)
                .WithId(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            // The reader is handed the writer, so both sides of the protocol share one output
            // channel and logger.
            var messageWriter = new MessageStreamWriter(Console.OpenStandardOutput(), options.LspLogger);
            var reader = new MessageStreamReader(Console.OpenStandardInput(), messageWriter, options.LspLogger);

            // Caps the thread pool at 32 worker threads and 16 I/O completion threads for the
            // background workers and request handling.
            ThreadPool.SetMaxThreads(32, 16);

            try
            {
                // Setup service container and processors.
                using var services = ComposeServices();
                // Declared after services, so the server is disposed before the container whose
                // services it uses.
                using var server = new PhpLanguageServer(options, reader, messageWriter, services);
                await server.RunAsync();
            }
            catch (OperationCanceledException)
            {
                // Exit process.
            }
            catch (EndOfStreamException)
            {
                // Exit process.
            }
            catch (Exception error)
            {
                // Report unexpected errors.
                messageWriter.WriteTelemetry(TelemetryParams.Exception(error));

                // That does not seem a logger service, but an entity that is controled by the client's side.
                messageWriter.WriteMessage("Internal Error, please report it to https://support.example/tools-docs/issues \n" + error.Message + "\n" + error.StackTrace, MessageType.Log);

                // Rethrow
                throw;
            }
            finally
            {
                // This runs even when an exception is rethrown, so the process always ends with
                // exit code 0, and any still-running background workers are torn down with it.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// The container owns the two service instances and is disposed by the using declaration in
        /// Main.
        /// </summary>
        private static ServiceContainer ComposeServices()
        {
            var services = new ServiceContainer();
            services.AddService<IWorkerFactory>(new WorkerFactory());
            services.AddService<IFileSystem>(new PhysicalFileSystem());

            return services;
        }
    }
}
