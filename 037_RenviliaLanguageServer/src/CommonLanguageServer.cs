/*
 * Dispatches incoming JSON-RPC messages to handlers stored by method name, which are registered
 * during construction through RegisterMethods. For each dispatched message, ProcessRequest creates
 * a cancellation source and stores it under the request id. $/cancelRequest can cancel that source
 * while the handler runs, and OnRequestFinished removes and disposes it afterwards. Messages
 * without a method are treated as replies and complete the matching entry in _pendingRequests.
 * Configuration from workspace/didChangeConfiguration goes through ProcessOptions, which tries
 * license activation, records client feature ids and calls registered option handlers. License
 * activation checks Product state, then a configuration value or an environment variable, and with
 * force set it may try a cached signature file or an online request.
 */
using Renvilia.LanguageServer.Helpers;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.VisualStudio.Features;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.LanguageServer
{
    /// <summary>
    /// Base class for server processing of language server requests.
    /// </summary>
    /// <remarks>
    /// <para>A <see cref="CommonLanguageServer"/> is a full featured language server with helper properties and
    /// methods used to determine initialization state and message tracing for logs.</para>
    /// </remarks>
    public abstract partial class CommonLanguageServer : CommonRpcServer, ILanguageServer, IMessageWriterProvider, IDisposable
    {
        /// <summary>
        /// Handler table keyed case-insensitively, so "Initialize" and "initialize" reach the same
        /// entry; registering a name twice throws ArgumentException from Dictionary.Add.
        /// </summary>
        private readonly Dictionary<string, MethodDescriptor> _methods = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Option handlers, matched case-insensitively against the top-level property names of
        /// configuration objects passed to ProcessOptions.
        /// </summary>
        private readonly Dictionary<string, OptionDescriptor> _options = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Completion sources for requests this server sent and still awaits, keyed by numeric id;
        /// ProcessRequest removes and completes an entry when a reply carrying that id arrives.
        /// </summary>
        private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _pendingRequests = new();
        /// <summary>
        /// Cancellation sources of requests being handled, keyed by numeric id; ProcessRequest adds
        /// them, CancelRequest cancels them, and OnRequestFinished removes and disposes them. The
        /// dictionary is created with concurrency level 1 and initial capacity 1.
        /// </summary>
        private readonly ConcurrentDictionary<long, CancellationTokenSource> _processingRequests = new(1, 1);
        /// <summary>
        /// Feature ids taken from the clientFeatures array of configuration, compared ignoring
        /// case; ProcessOptions only adds to this set, so ids accumulate across configuration
        /// updates.
        /// </summary>
        private readonly HashSet<string> _clientFeatures = new(StringComparer.OrdinalIgnoreCase);
        private bool _isDisposed;
        /// <summary>
        /// A value of 0 or -1 means no client process is known, and ClientProcessIsRunning then
        /// returns null.
        /// </summary>
        private int _client_process_id;
        private ClientCapabilities _client_capabilities;

        /// <summary>
        /// Initializes the language server with a provided request and context.
        /// </summary>
        protected abstract InitializeResult Initialize(InitializeParams p);

        /// <summary>
        /// Explicit interface members forward to the protected tracing method and writer, so code
        /// holding an IMessageWriterProvider can reach them.
        /// </summary>
        bool IMessageWriterProvider.Trace(TraceOptions options, ref LogInterpolatedStringHandler message, MessageType messageType) => this.Trace(options, ref message, messageType);
        CommonMessageWriter IMessageWriterProvider.MessageWriter => MessageWriter;

        /// <summary>
        /// Gets the levels of tracing the server will process.
        /// </summary>
        public TraceOptions TraceLevel { get; private set; }

        /// <summary>
        /// Gets the current <see cref="CommonMessageReader"/> instance.
        /// </summary>
        protected CommonMessageReader RequestReader { get; }

        /// <summary>
        /// Gets the current <see cref="CommonMessageWriter"/> instance.
        /// </summary>
        protected CommonMessageWriter MessageWriter { get; }

        /// <summary>
        /// Write-only; Dispose sets the flag through this setter.
        /// </summary>
        private bool IsDisposed { set => _isDisposed = value; }

        /// <summary>
        /// Whether or not this language server is initialized. 
        /// </summary>
        protected bool IsInitialized { get; private set; }

        internal virtual ClientCapabilities? ClientCapabilities { get => _client_capabilities; set => _client_capabilities = value; }

        /// <summary>
        /// Tri-state result: true when the recorded process exists and has not exited, false when
        /// GetProcessById throws ArgumentException because no process has that id, and null when no
        /// id is recorded or any other exception occurs.
        /// </summary>
        protected bool? ClientProcessIsRunning
        {
            get
            {
                if (_client_process_id != 0 && _client_process_id != -1)
                {
                    try
                    {
                        // Ensure client process is still running -
                        var clientProcess = System.Diagnostics.Process.GetProcessById(_client_process_id);
                        return clientProcess != null && !clientProcess.HasExited;
                    }
                    catch (ArgumentException)
                    {
                        // The client process is no longer running.
                        return false;
                    }
                    catch { }
                }

                return null;
            }
        }

        internal IReadOnlySet<string> ClientFeatures => _clientFeatures;

        /// <summary>
        /// A second descriptor with the same name, even in different letter case, throws
        /// ArgumentException from Dictionary.Add.
        /// </summary>
        protected void RegisterOption(OptionDescriptor descriptor) => _options.Add(descriptor.Name, descriptor);

        /// <summary>
        /// Synchronous request registration; MethodDescriptor builds the entry from the handler and
        /// the JSON type info used to read the params and write the result.
        /// </summary>
        protected void RegisterRequest<TParam, TResult>(
            string methodName,
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<TParam> paramInfo,
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<TResult> resultInfo,
            Func<TParam, CancellationToken, TResult> handler
            ) where TParam : new()
        {
            _methods.Add(methodName, MethodDescriptor.CreateRequestHandler(this, methodName, paramInfo, resultInfo, handler));
        }

        // Async version
        public virtual void RegisterRequest<TParam, TResult>(
            string methodName,
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<TParam> paramInfo,
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<TResult> resultInfo,
            Func<TParam, CancellationToken, ValueTask<TResult>> handler
            ) where TParam : new()
        {
            // Async overload for ValueTask handlers, with the same duplicate-name rule; it is
            // public and virtual, unlike the synchronous overload.
            _methods.Add(methodName, MethodDescriptor.CreateRequestHandler(this, methodName, paramInfo, resultInfo, handler));
        }
        
        /// <summary>
        /// Notification handlers may receive null params and return nothing; TextDocumentCollection
        /// uses this public method to hook the document notifications.
        /// </summary>
        public void RegisterNotification<TParam>(
            string methodName,
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<TParam> paramInfo,
            Action<TParam?, CancellationToken> handler
            ) where TParam : new()
        {
            _methods.Add(methodName, MethodDescriptor.CreateNotificationHandler(this, methodName, paramInfo, handler));
        }

        /// <summary>
        /// The constructor calls the virtual RegisterMethods, so a derived override runs before the
        /// derived constructor body and must not rely on fields that body sets.
        /// </summary>
        protected CommonLanguageServer(CommonMessageReader requestReader, CommonMessageWriter messageWriter)
        {
            RequestReader = requestReader ?? throw new ArgumentNullException(nameof(requestReader));
            MessageWriter = messageWriter ?? throw new ArgumentNullException(nameof(messageWriter));

            RegisterMethods();
        }

        /// <summary>
        /// Extension point for derived servers to list their options; the base returns an empty
        /// sequence.
        /// </summary>
        protected virtual IEnumerable<OptionDescriptor> GetOptions() => Enumerable.Empty<OptionDescriptor>();

        private IEnumerable<OptionDescriptor> GetOptionsCommon()
        {
            yield break;
        }

        /// <summary>
        /// GetOptionsCommon yields nothing, so the result is exactly what GetOptions returns.
        /// </summary>
        public IEnumerable<OptionDescriptor> EnumerateAllOptions() => GetOptionsCommon().Concat(GetOptions());

        /// <inheritdoc />
        protected virtual void RegisterMethods()
        {
            // Overrides should call the base method, so the initialize, shutdown, exit, license,
            // cancel and configuration handlers stay registered.
            RegisterCommonLanguageServerMethods();
        }

        /// <inheritdoc />
        protected virtual bool ProcessRequest(RpcRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // For a registered method, a new cancellation source is created per message; only
            // messages with a numeric id are tracked, so a notification gets a source that
            // CancelRequest can never reach.
            if (request.Method is not null && _methods.TryGetValue(request.Method, out var _methodEntry))
            {
                var source = new CancellationTokenSource();
                if (request.TryGetIdAsLong(out long requestId))
                {
                    _processingRequests[requestId] = source;
                }

                // The handler receives the raw request and the token, and the method returns true
                // once the delegate has been called.
                _methodEntry.handler(request, source.Token);
                return true;
            }

            // A missing method name marks a reply to a request this server sent; the waiting
            // completion source receives the Result element. A reply with an unknown id is still
            // reported as handled.
            if (request.Method is null)
            {
                //This is a response !
                long requestId;
                if (request.TryGetIdAsLong(out requestId) && _pendingRequests.TryRemove(requestId, out TaskCompletionSource<JsonElement>? tcs))
                {
                    tcs.TrySetResult(request.Result);
                }
                return true;
            }

            // Unregistered methods with the $/ prefix are protocol notifications that may be
            // ignored, so they count as handled: "$/progress" with no handler returns true, while
            // an unknown "foo/bar" returns false.
            if (request.Method.StartsWith("$/"))
            {
                return true;
            }

            return false;
        }

        void ILanguageServer.OnRequestFinished(RpcRequest request)
        {
            // The source is removed before it is disposed, so a later $/cancelRequest for the same
            // id finds nothing instead of a disposed source.
            if (request.TryGetIdAsLong(out long requestId) && _processingRequests.TryRemove(requestId, out var source))
            {
                try { source.Dispose(); } catch { }
            }
        }

        [RpcMethod("initialized")]
        protected virtual void OnInitialized(CancellationToken cancellation)
        {
            //Base implementation sets the IsInitialized property to true,
            //override for additional initialization handling in an inherited type -
            IsInitialized = true;
        }

        [RpcMethod("shutdown")]
        protected virtual object? OnShutdown(CancellationToken cancellation)
        {
            // Requests and notifications received after this method is invoked SHOULD NOT be processed and SHOULD be ignored.
            this.Dispose();

            //There is nothing useful to respond with - spec states a null as a response should be returned for this method.
            return null;
        }

        // NOTIFICATIONS //

        [RpcMethod("exit")]
        private void OnExit(CancellationToken cancellation)
        {
            //Exit by disposing -
            this.Dispose();
        }

        /// <summary>
        /// Reads the "key" property of the params, and GetProperty throws when that property is
        /// absent; a null answer from Product is reported to the client as false.
        /// </summary>
        [RpcMethod("renvilia/license/isblacklisted")]
        private async ValueTask<bool> IsKeyBlacklistedAsync(JsonElement encodedKey, CancellationToken cancellation)
        {
            return (await Product.IsKeyBlacklistedAsync(encodedKey.GetProperty("key").ToString(), cancellation)) ?? false;
        }

        /// <summary>
        /// Attempts online activation of a new license key. Returns true if successful
        /// </summary>
        private async Task<bool> TryActivateLicenseOnlineAsync(string key, CancellationToken cancellation)
        {
            // The key is encrypted and Base64-encoded before it is sent; a null encoding ends
            // activation with false.
            string? encoded = Product.EncryptToBase64(key);
            if (encoded == null) return false;

            try
            {
                // Path of the signature to look for
                string userName = Environment.UserName ?? "user";

                // VS-Code specific online activation
                string? appDataPath = Product.AppDataPath;
                // The cached signature is stored per user name in the RENVILIA folder. When
                // AppDataPath is null nothing is cached.
                string? signaturePath = appDataPath != null ? Path.Combine(appDataPath, "RENVILIA", userName + "sig.bin") : null;

                // Existing signature
                if (File.Exists(signaturePath))
                {
                    // A signature cached by an earlier successful activation is tried first; a
                    // read or parse failure, or a rejected signature, falls through to the online
                    // request. File.Exists returns false for a null path, so this branch is
                    // skipped when AppDataPath is null.
                    try
                    {
                        string data = await File.ReadAllTextAsync(signaturePath, Encoding.ASCII, cancellation);
                        JsonElement valuesElement = JsonDocument.Parse(data).RootElement;
                        if (await TryActivateLicenseAsync(valuesElement, userName, false, cancellation))
                        {
                            return true;
                        }
                    }
                    catch { }
                }

                // The client is told about the network attempt before the request is made.
                this.MessageWriter.WriteMessage("Attempting online activation ...", MessageType.Info);

                try
                {
                    // The query carries the user name as the machine id and the encoded key after
                    // AdjustKeyForUrl; an empty response counts as failure.
                    string response = await new HttpClient().GetStringAsync($"https://api.licensing.example/license/?method=activate_vscode&machine_id={userName}&key={Product.AdjustKeyForUrl(encoded)}&api=3.0", cancellation);
                    if (!string.IsNullOrEmpty(response))
                    {
                        JsonElement valuesElement = JsonDocument.Parse(response).RootElement;
                        if (await TryActivateLicenseAsync(valuesElement, userName, false, cancellation))
                        {
                            if (signaturePath != null)
                            {
                                // The raw response is saved only after TryActivateLicenseAsync
                                // accepts it, so the next call can activate from the file without
                                // a network call.
                                await File.WriteAllTextAsync(signaturePath, response);
                            }
                            return true;
                        }
                    }
                }
                catch { }
            }
            catch { }

            // Network, parsing and file errors are all caught above and end here with false.
            return false;
        }

        /// <summary>
        /// Returns false at once if the feature is already active. Otherwise a defined JSON value
        /// goes to Product.ProcessOption. Unless Product.IsVsCode, a string value or the
        /// environment variable is then checked, either as JSON or, with force, as a plain key for
        /// online activation. The result is true only when a license was processed in this call.
        /// </summary>
        private Task<bool> TryActivateLicenseAsync(JsonElement jValue, string? machineId, bool force = false, CancellationToken cancellation = default)
        {
            // Used only as the argument to the Product.IsActive checks below.
            var feature = new PhpFeature("CommonLanguageServer", null, (LicenseFeatureLevel)14, null);

            // Skip processing license keys via LS if the license is already initialized from the local environment
            if (Product.IsActive(feature)) return Task.FromResult(false);

            string? registeredTo = null;
            bool hasLicense = false;
            // default(JsonElement) has ValueKind Undefined, which is what ProcessOptions passes
            // when there is no "0" property, so ProcessOption is skipped in that case.
            if (jValue.ValueKind != JsonValueKind.Undefined)
            {
                if (Product.ProcessOption(this, jValue, out registeredTo, machineId))
                {
                    hasLicense = true;
                }
            }

            // Do not parse the environment on VS Code
            if (!Product.IsActive(feature) && !Product.IsVsCode)
            {
                // Environment initialization - load license from environment key / values
                try
                {
                    // A string setting takes precedence over the RENVILIA_PHP_LS_LICENSE
                    // environment variable.
                    string? licenseStr = jValue.ValueKind == JsonValueKind.String ? jValue.ToString(): Environment.GetEnvironmentVariable("RENVILIA_PHP_LS_LICENSE");
                    // Blank strings and strings of six characters or fewer are ignored. A value
                    // containing '{' is processed as JSON. "ABCD-1234" goes online only when force
                    // is true, and with force false it does nothing.
                    if (!string.IsNullOrWhiteSpace(licenseStr) && licenseStr.Length > 6)
                    {
                        if (licenseStr.IndexOf('{') >= 0)
                        {
                            // Process json based activation key valuesElement
                            hasLicense = Product.ProcessJsonValue(this, licenseStr, out registeredTo, null);
                        }
                        else if(force && licenseStr.AsSpan().IndexOf(' ') < 0)
                        {
                            // Plain key without whitespaces - activate online
                            return Task.Run(() => TryActivateLicenseOnlineAsync(licenseStr, cancellation), cancellation);
                        }
                    }
                }
                catch { }
            }

            // The message is written whenever the feature is active at this point, even if it
            // became active through the environment branch rather than ProcessOption.
            if (Product.IsActive(feature))
            {
                this.MessageWriter.WriteMessage(registeredTo != null ? "License registered to " + registeredTo + "." : "License registered.", MessageType.Info);
            }

            // Only the online branch returns a running task; every other path returns a completed
            // one.
            return Task.FromResult(hasLicense);
        }

        protected void ProcessOptions(JsonElement options, bool force)
        {
            // Settings that are not a JSON object, such as null, arrays or strings, are ignored,
            // including their license and feature data.
            if (options.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            {
                // The license value is read from the property named "0". The returned task is not
                // awaited, so with force true an online activation runs in the background and its
                // result is discarded.
                TryActivateLicenseAsync(options.TryGetProperty("0", out var value) ? value : default, null, force, default);
            }

            // Null array items are stored as empty strings.
            if (options.TryGetProperty("clientFeatures", out var features) &&
                features.ValueKind == JsonValueKind.Array)
            {
                foreach (var feature in features.EnumerateArray())
                {
                    _clientFeatures.Add(feature.GetString() ?? string.Empty);
                }
            }

            // Proces registered options -
            foreach (var option in options.EnumerateObject())
            {
                // Each top-level property whose name matches a registered option, ignoring case,
                // is passed to that option's handler along with the descriptor's name. Properties
                // with no match, such as "0" or "clientFeatures" when they are not registered, are
                // skipped.
                if (_options.TryGetValue(option.Name, out var handler))
                {
                    handler.Handler(handler.Name, option.Value);
                }
            }
        }

        [RpcMethod("$/cancelRequest")]
        protected virtual void CancelRequest(CancelParams @params, CancellationToken cancellation)
        {
            // Only numeric ids can be found, because _processingRequests is keyed by long; a
            // string id has no effect.
            if (@params.TryGetIdAsLong(out long requestId))
            {
                // A source that is already cancelled is left alone, and exceptions from Cancel,
                // such as from a disposed source or a failing callback, are swallowed.
                if (_processingRequests.TryGetValue(requestId, out var source) && !source.IsCancellationRequested)
                {
                    try { source.Cancel(); } catch { }
                }
            }
        }

        [RpcMethod("workspace/didChangeConfiguration")]
        private void OnDidChangeConfiguration(DidChangeConfigurationParams? @params, CancellationToken cancellation = default)
        {
            if (@params != null)
            {
                // A JSON null settings value calls the parameterless hook, so derived servers can
                // fetch configuration themselves. Any other value is applied with force false, so
                // no online activation is started from here.
                if (@params.settings.ValueKind == JsonValueKind.Null)
                {
                    OnDidChangeConfiguration();
                }
                else
                {
                    ProcessOptions(@params.settings, false);
                }
            }
        }

        /// <summary>
        /// Empty hook for derived servers.
        /// </summary>
        protected virtual void OnDidChangeConfiguration()
        {
        }

        /// <summary>
        /// Only sets the flag; derived servers release their own resources by overriding.
        /// </summary>
        public virtual void Dispose()
        {
            //Flag for disposal -
            IsDisposed = true;
        }

        /// <summary>
        /// Registers the methods common to all language servers.
        /// </summary>
        private void RegisterCommonLanguageServerMethods()
        {
            // Register MethodView handlers for each defined LSP in context -
            this.RegisterRequest("initialize", CommonRpcContext.Reader.InitializeParams, CommonRpcContext.Writer.InitializeResult, OnInitialize);
            // These lambdas discard the params element, so the base handlers take only the
            // cancellation token.
            this.RegisterNotification("initialized", CommonRpcContext.Reader.JsonElement, (_, cancellation) => OnInitialized(cancellation));
            this.RegisterRequest("shutdown", CommonRpcContext.Reader.JsonElement, CommonRpcContext.Writer.Object, (_, cancellation) => OnShutdown(cancellation));
            this.RegisterNotification("exit", CommonRpcContext.Reader.JsonElement, (_, cancellation) => OnExit(cancellation));

            // Uses the async overload because IsKeyBlacklistedAsync returns a ValueTask.
            this.RegisterRequest("renvilia/license/isblacklisted", CommonRpcContext.Reader.JsonElement, CommonRpcContext.Writer.Boolean, IsKeyBlacklistedAsync);

            // CancelRequest is a notification, so it runs through ProcessRequest like any other
            // method and gets a cancellation source of its own.
            this.RegisterNotification("$/cancelRequest", CommonRpcContext.Reader.CancelParams, CancelRequest);
            this.RegisterNotification("workspace/didChangeConfiguration", CommonRpcContext.Reader.DidChangeConfigurationParams, OnDidChangeConfiguration);
        }
    }

    /// <summary>
    /// Base class for common RPC servers.
    /// </summary>
    /// <seealso cref="CommonLanguageServer"/>
    public class CommonRpcServer
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public CommonRpcServer() { }
    }
}
