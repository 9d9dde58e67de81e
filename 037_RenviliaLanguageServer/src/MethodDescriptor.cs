/*
 * Builds MethodDescriptor values that pair a JSON-RPC method name with an Action taking the raw
 * RpcRequest and a CancellationToken. Each factory wraps a typed handler: it deserializes
 * request.Params through the supplied JsonTypeInfo, checks cancellation, calls the handler and,
 * for requests, writes a result or error response through server.MessageWriter. Exceptions from
 * parsing or from the handler are caught inside the wrapper. Each wrapper calls
 * server.OnRequestFinished(request) once its work ends, whether it succeeded, failed or was
 * cancelled.
 */
namespace Renvilia.LanguageServer
{
    using Renvilia.LanguageServer.Helpers;
    using Renvilia.LanguageServer.JsonRpc;
    using Renvilia.LanguageServer.Protocol;
    using Renvilia.LanguageServer.Protocol.Renvilia;
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization.Metadata;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// A RPC descriptor.
    /// </summary>
    struct MethodDescriptor
    {
        // The name of the method.
        public string method;

        // The handler for the method.
        public Action<RpcRequest, CancellationToken> handler;

        /// <summary>
        /// Notification wrapper: no response is written on any path; a parse failure or handler
        /// exception only produces telemetry tagged with typeof(TParam).Name.
        /// </summary>
        public static MethodDescriptor CreateNotificationHandler<TParam>(ILanguageServer server, string method, JsonTypeInfo<TParam> paramTypeInfo, Action<TParam, CancellationToken> handler)
        {
            return new MethodDescriptor
            {
                method = method ?? throw new ArgumentNullException(nameof(method)),
                handler = (request, cancellation) =>
                {
                    // The outer try/finally makes OnRequestFinished run on every exit path,
                    // including each early return below.
                    try
                    {
                        TParam param;

                        try
                        {
                            // A failure here is reported with the parameter type name, so the
                            // payload shape that failed can be identified. Absent params
                            // (Undefined) give default instead of a parse error.
                            param = (request.Params.ValueKind != JsonValueKind.Undefined) ? JsonSerializer.Deserialize<TParam>(request.Params, paramTypeInfo) : default;
                        }
                        catch (Exception ex)
                        {
                            server.MessageWriter.WriteTelemetry(TelemetryParams.Exception(ex, typeof(TParam).Name));
                            return;
                        }

                        try
                        {
                            // Checked after parsing so a request cancelled while waiting skips the
                            // handler; the resulting OperationCanceledException is swallowed below
                            // without telemetry.
                            cancellation.ThrowIfCancellationRequested();

                            handler(param, cancellation);
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }
                        catch (Exception ex)
                        {
                            server.MessageWriter.WriteTelemetry(TelemetryParams.Exception(ex, typeof(TParam).Name));
                            return;
                        }
                    }
                    finally
                    {
                        server.OnRequestFinished(request);
                    }
                },
            };
        }

        /// <summary>
        /// Synchronous request wrapper: the handler's return value is serialized with resultType
        /// and sent as the response for request.Id on the calling thread.
        /// </summary>
        public static MethodDescriptor CreateRequestHandler<TParam, TResult>(ILanguageServer server, string method, JsonTypeInfo<TParam> paramType, JsonTypeInfo<TResult> resultType, Func<TParam, CancellationToken, TResult> handler)
            where TParam : new()
        {
            return new MethodDescriptor()
            {
                method = method ?? throw new ArgumentNullException(nameof(method)),
                handler = (request, cancellation) =>
                {
                    try
                    {
                        TParam param;

                        try
                        {
                            param = (request.Params.ValueKind != JsonValueKind.Undefined) ? JsonSerializer.Deserialize<TParam>(request.Params, paramType) : default;
                        }
                        catch (Exception ex)
                        {
                            // A params parse failure writes only telemetry; no response is sent
                            // for request.Id.
                            server.MessageWriter.WriteTelemetry(TelemetryParams.Exception(ex));
                            return;
                        }

                        // A request cancelled before the handler runs returns with no response
                        // written; the finally still releases it.
                        if (cancellation.IsCancellationRequested)
                        {
                            return;
                        }

                        try
                        {
                            // The handler runs inside WriteResultResponse's argument, so any
                            // exception it throws is sorted by the catches below before anything
                            // is written.
                            server.MessageWriter.WriteResultResponse(request.Id, handler(param, cancellation), resultType);
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation inside the handler also ends without a response or
                            // telemetry.
                            return;
                        }
                        catch (ErrorResponseException ex)
                        {
                            // ErrorResponseException carries its own error code, which is sent to
                            // the client as is, with no telemetry.
                            server.MessageWriter.WriteErrorResponse(request.Id, ex.ErrorCode, ex.Message);
                        }
                        catch (Exception ex)
                        {
                            // Any other exception yields both an error response naming
                            // request.Method and a telemetry event.
                            server.MessageWriter.WriteErrorResponse(request.Id, ErrorCodes.RequestCancelled, $"Error processing the request '{request.Method}': {ex.Message}");
                            server.MessageWriter.WriteTelemetry(TelemetryParams.Exception(ex));
                            return;
                        }
                    }
                    finally
                    {
                        // remove received request
                        server.OnRequestFinished(request);
                    }
                }
            };
        }

        /// <summary>
        /// Async overload: the handler returns a ValueTask, and the whole pipeline runs on the
        /// thread pool so the returned Action finishes at once.
        /// </summary>
        public static MethodDescriptor CreateRequestHandler<TParam, TResult>(ILanguageServer server, string method, JsonTypeInfo<TParam> paramType, JsonTypeInfo<TResult> resultType, Func<TParam, CancellationToken, ValueTask<TResult>> handler)
            where TParam : new()
        {
            return new MethodDescriptor()
            {
                method = method ?? throw new ArgumentNullException(nameof(method)),
                handler = (request, cancellation) =>
                {
                    // The task is discarded; OnRequestFinished is attached with ContinueWith
                    // instead of a finally, so it runs after the async body completes, faults or
                    // returns early, not when this Action returns.
                    _ = Task.Run(async () =>
                    {
                        TParam param;

                        try
                        {
                            // As in the synchronous overload, absent params (Undefined) give
                            // default instead of a parse error.
                            param = (request.Params.ValueKind != JsonValueKind.Undefined) ? JsonSerializer.Deserialize<TParam>(request.Params, paramType) : default;
                        }
                        catch (Exception ex)
                        {
                            server.MessageWriter.WriteTelemetry(TelemetryParams.Exception(ex));
                            return;
                        }

                        if (cancellation.IsCancellationRequested)
                        {
                            return;
                        }

                        try
                        {
                            // Awaiting here keeps the handler's asynchronous exceptions inside
                            // this try, so they reach the same catches as in the synchronous
                            // overload.
                            server.MessageWriter.WriteResultResponse(request.Id, await handler(param, cancellation), resultType);
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }
                        catch (ErrorResponseException ex)
                        {
                            server.MessageWriter.WriteErrorResponse(request.Id, ex.ErrorCode, ex.Message);
                        }
                        catch (Exception ex)
                        {
                            server.MessageWriter.WriteErrorResponse(request.Id, ErrorCodes.RequestCancelled, $"Error processing the request '{request.Method}': {ex.Message}");
                            server.MessageWriter.WriteTelemetry(TelemetryParams.Exception(ex));
                            return;
                        }

                    }).ContinueWith(_ =>
                        {
                            // removes the received request
                            server.OnRequestFinished(request);
                        });
                }
            };
        }
    }
}
