/*
 * Runs a local HTTP endpoint that speaks JSON-RPC for the Model Context Protocol, answering
 * initialize, discovery, tool listing and tool calls against a tool catalog built from the
 * workspace host. The worker loop first calls WaitForWorkAsync, which waits until the listener
 * hands over one HTTP context and parks it in _context. NextAsync then passes that context to a
 * background worker and clears the slot. ProcessRequest reads the JSON-RPC body, looks the method
 * up in the case-insensitive _methods table filled at construction, and turns handler exceptions
 * into JSON-RPC error responses before closing the response.
 */
using Renvilia.LanguageServer.Helpers;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.LanguageServer.MCP.Tools;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.PHP.LSP.Threading;
using Renvilia.PHP.LSP.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.PHP.LanguageServer.MCP
{
    /// <summary>
    /// Universal worker for MCPServerWorker.
    /// Each worker instance is an individual server matching the following protocol:
    /// https://modelcontextprotocol.io/specification/2025-06-18/basic/transports
    /// </summary>
    internal sealed class MCPServerWorker : IWorker, IDisposable
    {
        /// <summary>
        /// Bound to the loopback address on Port and started in the constructor.
        /// </summary>
        private readonly HttpListener _listener;
        private readonly IWorkerFactory _workerFactory;
        private readonly McpToolsCatalog _catalog;

        /// <summary>
        /// Context of MCP request.
        /// </summary>
        private HttpListenerContext? _context;

        private bool _isInitialized;

        /// <summary>
        /// Port used for communication.
        /// </summary>
        public int Port { get; }

        /// <summary>
        /// Gets a random unused TCP port number on the local machine.
        /// </summary>
        /// <returns>An integer representing an available port.</returns>
        /// <exception cref="SocketException">Thrown if binding to the port fails.</exception>
        public static int GetRandomUnusedPort()
        {
            // Port 0 asks the operating system to pick a free port, for example 54213.
            // LocalEndpoint is read after Start to get that number, and Stop releases the port so
            // the HttpListener can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public MCPServerWorker(IWorkspaceHost host, int port)
        {
            this.Port = port;
            // Used in NextAsync to run each request off the worker loop.
            this._workerFactory = host.Services.GetServiceOrThrow<IWorkerFactory>();
            this._catalog = new McpToolsCatalog(host);

            // Handlers are registered before the listener starts, so no request can arrive while
            // _methods is still empty.
            RegisterMCPServerWorkerMethods();

            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/"); // we need to be local only
            _listener.Start();
        }

        private delegate ValueTask ProcessRequestDelegate(HttpListenerContext context, RpcRequest request, CancellationToken cancellation);

        /// <summary>
        /// Method names are matched ignoring case, so "Tools/List" reaches the tools/list handler.
        /// Add throws if the same name is registered twice.
        /// </summary>
        private readonly Dictionary<string, ProcessRequestDelegate> _methods = new(StringComparer.OrdinalIgnoreCase);

        public void RegisterRequest<TParam, TResult>(string name, JsonTypeInfo<TParam> paramType, JsonTypeInfo<TResult> resultType, Func<TParam, CancellationToken, ValueTask<TResult>> handler)
            where TParam : new()
            => _methods.Add(name, async (context, rpc_request, cancellation) =>
            {
                // The status code stays at its default of 200 for a successful result.
                context.Response.ContentType = "application/json";

                // Disposing the writer at the end of the lambda flushes the serialized response
                // into the output stream.
                using var writer = new Utf8JsonWriter(context.Response.OutputStream);
                new RpcResponse<TResult>
                {
                    // The request id is echoed so the client can pair the reply with its request.
                    // The handler is awaited inside the initializer, so if it throws, nothing is
                    // serialized and ProcessRequest writes an error instead.
                    Id = rpc_request.Id,
                    Result = await handler((rpc_request.Params.ValueKind != JsonValueKind.Undefined ? rpc_request.Params.Deserialize<TParam>(paramType) : default)!, cancellation),
                    Error = null
                }.Serialize(writer, resultType);
            });

        public void RegisterNotification<TParam>(string name, JsonTypeInfo<TParam> paramType, Action<TParam, CancellationToken> handler)
            => _methods.Add(name, async (context, rpc_request, cancellation) =>
            {
                // If the request has no params member, ValueKind is Undefined and the handler
                // receives default instead of a deserialized value.
                TParam? notif = rpc_request.Params.ValueKind != JsonValueKind.Undefined ? rpc_request.Params.Deserialize<TParam>(paramType) : default;

                handler(notif!, cancellation);

                // Notifications are answered with 202 and no body, since they return no result.
                context.Response.StatusCode = (int)HttpStatusCode.Accepted; // 202 Accepted
                context.Response.ContentType = "application/json";
            });

        /// <summary>
        /// Builds a JSON-RPC error object with a null result. Callers pick the HTTP status, which
        /// defaults to 200, so protocol-level errors reach the client as normal replies.
        /// </summary>
        private void ErrorResponse(HttpListenerContext context, JsonElement id, ResponseError error, HttpStatusCode status = HttpStatusCode.OK)
        {
            var resp = new RpcResponse<object?>() { Id = id, Result = null, Error = error };

            context.Response.StatusCode = (int)status;
            context.Response.ContentType = "application/json";

            using var writer = new Utf8JsonWriter(context.Response.OutputStream);
            resp.Serialize(writer, null);
        }

        private void MethodNotFoundResponse(HttpListenerContext context, RpcRequest request)
        {
            ErrorResponse(context, request.Id, new ResponseError { Code = (int)ErrorCodes.MethodNotFound, Message = $"Method '{request.Method}' not found." });
        }

        private async ValueTask ProcessRequest(HttpListenerContext context, CancellationToken cancellation)
        {
            try
            {
                var request = context.Request;
                // Anything other than a POST with the exact content type application/json is not
                // parsed. The finally block then closes an empty response with the default status.
                if (request.HttpMethod == "POST" && request.ContentType == "application/json")
                {
                    var rpc_request = JsonSerializer.Deserialize<RpcRequest>(context.Request.InputStream, CommonRpcContext.Reader.RpcRequest);
                    // A body that deserializes to null matches neither branch and also gets an
                    // empty response.
                    if (rpc_request != null && _methods.TryGetValue(rpc_request.Method, out var handler))
                    {
                        try
                        {
                            await handler(context, rpc_request, cancellation);
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is caught before the general Exception clause, which
                            // would otherwise absorb it, and is mapped to code -32800 with HTTP
                            // 200.
                            ErrorResponse(context, rpc_request.Id, new ResponseError { Code = -32800, Message = "Request was cancelled." }, HttpStatusCode.OK);
                        }
                        catch (ErrorResponseException e)
                        {
                            // Handlers such as ToolsCall throw this to choose a specific error
                            // code, and the HTTP status stays at 200.
                            ErrorResponse(context, rpc_request.Id, new ResponseError() { Code = (int)e.ErrorCode, Message = e.Message });
                        }
                        catch (Exception e)
                        {
                            // Any other failure becomes an InternalError with HTTP 500 and carries
                            // the exception message.
                            ErrorResponse(context, rpc_request.Id, new ResponseError { Code = (int)ErrorCodes.InternalError, Message = e.Message }, HttpStatusCode.InternalServerError);
                        }
                    }
                    else if (rpc_request != null)
                    {
                        // method not found
                        MethodNotFoundResponse(context, rpc_request);
                    }
                }
            }
            finally
            {
                // Closing ends the HTTP exchange, and it runs on every path, including rejected
                // and unparsed requests.
                context.Response.Close();
            }
        }

        #region IDisposable

        public void Dispose()
        {
            try
            {
                // Once the listener is closed, NextAsync sees IsListening false and returns false.
                _listener.Close();
            }
            catch { /* ignore exceptions on close */ }
        }

        #endregion

        #region IWorker

        async ValueTask<bool> IWorker.NextAsync(CancellationToken cancellation)
        {
            // Returning false tells the worker loop to stop, which happens on cancellation or
            // after the listener has been closed.
            if (cancellation.IsCancellationRequested || !_listener.IsListening)
            {
                return false;
            }

            if (_context != null)
            {
                // The context is copied into a local before _context is cleared. The background
                // lambda keeps its own reference, and the field is free for the next
                // WaitForWorkAsync.
                var context = _context;
                // Requests run concurrently, and the same cancellation token is passed to each
                // handler.
                _workerFactory.StartBackgroundWorker(() => ProcessRequest(context, cancellation));
                _context = null;
            }

            return true;
        }

        async ValueTask<bool> IWorker.WaitForWorkAsync()
        {
            // Waits for the next incoming HTTP request, and work is reported only while the
            // listener is still listening.
            _context = await _listener.GetContextAsync();
            return _context != null && _listener.IsListening;
        }

        #endregion

        #region MCP Protocol Implementation

        /// <summary>
        /// Expression-bodied, so each access builds a fresh capabilities object that advertises
        /// tool support.
        /// </summary>
        private static Protocol.ServerCapabilities s_defaultCapabilities => new Renvilia.PHP.LanguageServer.MCP.Protocol.ServerCapabilities() { Tools = new Protocol.ToolsCapabilities() };
        /// <summary>
        /// A new instance is built on each access. Version comes from the executing assembly and
        /// falls back to "unknown" when none is available.
        /// </summary>
        private static Protocol.ServerInfo s_defaultServerInfo => new Renvilia.PHP.LanguageServer.MCP.Protocol.ServerInfo
        {
            Name = "PHP MCP", // keep less than 2 words
            Title = "RENVILIA PHP Language Server: MCP",
            Description = "Model Context Protocol (MCP) Server running in RENVILIA PHP Language Server.",
            WebsiteUrl = "https://www.renvilia.com/",
            Icons = [],
            Version = (Assembly.GetExecutingAssembly() ?? typeof(MCPServerWorker).Assembly)?.GetName().Version?.ToString() ?? "unknown"
        };

        [RpcMethod("initialize")]
        private async ValueTask<Protocol.InitializeResponse> Initialize(Renvilia.PHP.LanguageServer.MCP.Protocol.InitializeParam param, CancellationToken token)
        {
            // The parameters are not read, so every client gets the same reply. A cancelled token
            // throws here, and ProcessRequest answers with code -32800.
            token.ThrowIfCancellationRequested();
            return new Protocol.InitializeResponse
            {
                ProtocolVersion = "2025-11-25",
                Capabilities = s_defaultCapabilities,
                ServerInfo = s_defaultServerInfo,
                Instructions = "Use provided tools to get direct answers about PHP code in the current workspace."
            };
        }

        [RpcMethod("server/discover")]
        private ValueTask<Protocol.DiscoverResponse> Discover(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Server info is carried under a namespaced key in Meta rather than as a top-level
            // field.
            var resp = new Protocol.DiscoverResponse
            {
                SupportedVersions = new List<string> { "2025-11-25" },
                Capabilities = s_defaultCapabilities,
                Meta = new()
                {
                    ["io.modelcontextprotocol/serverInfo"] = s_defaultServerInfo,
                },
                Instructions = "Use provided tools to get direct answers about PHP code in the current workspace."
            };

            return ValueTask.FromResult(resp);
        }

        [RpcMethod("notifications/initialized")]
        private async void Initialized(/* empty */CancellationToken token)
        {
            // Records that the client finished initialization. The method is registered as a
            // notification, so the client receives 202 with no body.
            this.IsInitialized = true;
        }

        [RpcMethod("tools/list")]
        private async ValueTask<Protocol.ToolsListResponse> ToolsList(Protocol.ToolsListParam param, CancellationToken token)
        {
            // Only listed tools go into the result. Unlisted ones stay callable because ToolsCall
            // looks tools up by name across the whole catalog.
            var tools = new List<Protocol.ToolModel>();
            foreach (var tool in _catalog.Tools)
            {
                // skip not listed tools (but still usable directly by name)
                if (!tool.IsListed)
                {
                    continue;
                }

                // The instance is needed because the input and output schemas come from it, while
                // the name and description come from the catalog entry.
                var instance = tool.GetOrCreate(_catalog);
                tools.Add(new()
                {
                    Name = tool.Name,
                    Description = tool.Description.Trim(),
                    InputSchema = instance.InputSchema,
                    OutputSchema = instance.OutputSchema,
                });
            }

            return new Protocol.ToolsListResponse { Tools = tools };
        }

        [RpcMethod("tools/call")]
        private ValueTask<Protocol.ToolsCallResponse> ToolsCall(Protocol.ToolsCallParam param, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            // A found tool deserializes param.Arguments and runs, and its ToolsCallResponse
            // becomes the JSON-RPC result.
            if (_catalog.TryGetTool(param.Name, out var tool))
            {
                return tool.GetOrCreate(_catalog).CallAsync(param.Arguments, token);
            }

            // The MCP tool-not-found code is cast to ErrorCodes so ProcessRequest can send it as
            // the JSON-RPC error code.
            throw new ErrorResponseException($"Tool '{param.Name}' not found.")
            {
                ErrorCode = (ErrorCodes)Renvilia.PHP.LanguageServer.MCP.Protocol.MCPErrorCode.ToolNotFound
            };
        }

        /// <summary>
        /// Indicates that notifications/initialized were received by the server.
        /// </summary>
        private bool IsInitialized { set => _isInitialized = value; }

        private void RegisterMCPServerWorkerMethods()
        {
            // Each entry binds a method name to the JSON type info for its params and result.
            // server/discover and notifications/initialized read params as a raw JsonElement and
            // ignore them.
            RegisterRequest("initialize", RpcContext.Reader.InitializeParam, RpcContext.Writer.InitializeResponse, Initialize);
            RegisterRequest("server/discover", CommonRpcContext.Reader.JsonElement, RpcContext.Writer.DiscoverResponse, (_, cancellation) => Discover(cancellation));
            RegisterNotification("notifications/initialized", CommonRpcContext.Reader.JsonElement, (_, cancellation) => Initialized(cancellation));
            RegisterRequest("tools/list", RpcContext.Reader.ToolsListParam, RpcContext.Writer.ToolsListResponse, ToolsList);
            RegisterRequest("tools/call", RpcContext.Reader.ToolsCallParam, RpcContext.Writer.ToolsCallResponse, ToolsCall);
        }

        #endregion
    }
}
