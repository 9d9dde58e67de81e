using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.VisualStudio.Shell.LanguageClient
{
    /// <summary>
    /// Extensions to LanguageClient.
    /// </summary>
    public static class LanguageClientExtensions
    {
        /// <summary>
        /// A null SupportedRequests means no method is supported. Names must match exactly, case
        /// included.
        /// </summary>
        internal static bool Supports(this LanguageServerProcess process, string method)
        {
            var supportedRequests = process.Definition.SupportedRequests;
            return supportedRequests != null && Array.IndexOf(supportedRequests, method) >= 0;
        }

        /// <summary>
        /// Gets a sequence of language servers with capabilities to handle given JSON-RPC <paramref name="method"/>.
        /// </summary>
        /// <param name="client"><see cref="ILanguageClientManager"/> implementation.</param>
        /// <param name="method">JSON-RPC method name</param>
        /// <returns>Sequence of initialized servers.</returns>
        public static IEnumerable<Task<ILanguageServerConnection>> ConnectionsWithMethod(this ILanguageClientManager client, string method)
        {
            // Throws InvalidCastException for any other ILanguageClientManager. The sequence is
            // lazy: a server's connection is requested only when enumeration reaches it. Servers
            // is the manager's live list, so adding a server during enumeration throws.
            return ((LanguageClientManager)client).Servers
                .Where(c => c.Supports(method))
                .Select(c => c.GetOrCreateConnectionAsync());
        }

        /// <summary>
        /// Invokes all initialized language servers with capability to handle given JSON-RPC <paramref name="method"/>.
        /// </summary>
        /// <typeparam name="TResult">Expected result type.</typeparam>
        /// <param name="client"><see cref="ILanguageClientManager"/> implementation.</param>
        /// <param name="method">JSON-RPC method name.</param>
        /// <param name="cancellation">Cancellation token.</param>
        /// <returns>The first non-default value.</returns>
        public static Task<TResult> InvokeAsync<TResult>(this ILanguageClientManager client, string method, CancellationToken cancellation = default)
        {
            // Sends a null parameter object.
            return InvokeAsync<object, TResult>(client, method, null, cancellation);
        }

        /// <summary>
        /// Invokes all initialized language servers with capability to handle given JSON-RPC <paramref name="method"/> and <paramref name="arg"/>.
        /// </summary>
        /// <typeparam name="TParam">Type of parameter to be passed to the server.</typeparam>
        /// <typeparam name="TResult">Expected result type.</typeparam>
        /// <param name="client"><see cref="ILanguageClientManager"/> implementation.</param>
        /// <param name="method">JSON-RPC method name.</param>
        /// <param name="arg">The argument.</param>
        /// <param name="cancellation">Cancellation token.</param>
        /// <returns>The first non-default value.</returns>
        public static async Task<TResult> InvokeAsync<TParam, TResult>(this ILanguageClientManager client, string method, TParam arg, CancellationToken cancellation = default)
        {
            // Servers are tried one at a time in list order. The first non-null answer ends the
            // loop, and later servers are never connected.
            foreach (var serverTask in client.ConnectionsWithMethod(method))
            {
                try
                {
                    // The outer catch swallows every other exception, including
                    // OperationCanceledException, and moves on to the next server. A cancelled
                    // call therefore ends in default(TResult) rather than throwing.
                    var connection = await serverTask;
                    var channel = connection?.JsonRpc;
                    if (channel != null)
                    {
                        try
                        {
                            var result = await channel.InvokeWithParameterObjectAsync<TResult>(method, arg, cancellation);
                            // For a value-type TResult this is always true, so the first server to
                            // answer wins, even with 0 or false.
                            if (result != null)
                            {
                                return result;
                            }
                        }
                        catch (StreamJsonRpc.RemoteInvocationException)
                        {
                            // Method not found
                        }
                    }
                }
                catch
                {
                    // Cannot create a connection
                }
            }

            // Reached when no server supports the method, every one failed, or all returned null.
            return default(TResult);
        }

        /// <summary>
        /// Sends a notification to the servers which supports the method.
        /// </summary>
        /// <typeparam name="TParam">Type of parameter to be passed to the server.</typeparam>
        /// <param name="client"><see cref="ILanguageClientManager"/> implementation.</param>
        /// <param name="method">JSON-RPC method name.</param>
        /// <param name="arg">The argument.</param>
        public static void Notify<TParam>(this ILanguageClientManager client, string method, TParam arg)
        {
            foreach (var serverTask in client.ConnectionsWithMethod(method))
            {
                // Each server gets its own thread-pool task, which is not awaited. The method
                // returns before anything is sent, send order across servers is not fixed, and
                // failures are dropped.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var connection = await serverTask;
                        if (connection?.JsonRpc != null)
                        {
                            await connection.JsonRpc.NotifyWithParameterObjectAsync(method, arg);
                        }
                    }
                    catch
                    {
                        // Cannot create a connection
                    }
                });
            }
        }
    }
}
