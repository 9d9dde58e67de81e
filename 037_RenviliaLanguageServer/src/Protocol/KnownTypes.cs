/*
 * Defines the JSON shapes that a language server exchanges with its client, and the converters
 * that read and write some of them by hand. Data types carry their wire names through
 * JsonPropertyName. A few, such as SymbolInformation, Position and
 * OptionalVersionedTextDocumentIdentifier, get their JSON from converters or their own Serialize
 * methods. CommonMessageReader is a thread-shared queue: producers call Enqueue, and a consumer
 * awaits WaitForRequestAsync and then drains the queue with TryGetRequest. CommonMessageWriter
 * turns results, errors, notifications and requests into RPC messages and hands each serialized
 * message to a subclass's Write under one lock.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.Text;

namespace Renvilia.LanguageServer.Protocol
{
    #region basic

    /// <summary>
    /// Server capability for semantic tokens; Legend lists the type and modifier names that token
    /// data indexes into.
    /// </summary>
    public class SemanticTokensOptions
    {
        [JsonPropertyName("legend")]
        public SemanticTokensLegend Legend { get; set; }
        [JsonPropertyName("range")]
        public bool Range { get; set; }
        [JsonPropertyName("full")]
        public bool Full { get; set; }
    }

    public class SemanticTokensLegend
    {
        [JsonPropertyName("tokenTypes")]
        public string[] TokenTypes { get; set; }
        [JsonPropertyName("tokenModifiers")]
        public string[] TokenModifiers { get; set; }
    }

    /// <summary>
    /// ResolveProvider starts as true, so a default instance advertises inlay-hint resolve support
    /// unless a caller clears it.
    /// </summary>
    public class InlayHintOptions
    {
        [JsonPropertyName("resolveProvider")]
        public bool ResolveProvider { get; set; } = true;
    }


    /// <summary>
    /// A default instance asks for open/close notifications and incremental change events, not
    /// full-text resyncs.
    /// </summary>
    public class TextDocumentSyncOptions
    {
        [JsonPropertyName("openClose")]
        public bool OpenClose { get; set; } = true;

        [JsonPropertyName("change")]
        public TextDocumentSyncKind Change { get; set; } = TextDocumentSyncKind.Incremental;
    }

    /// <summary>
    /// Options for pull diagnostics; both flags default to false and Identifier to null.
    /// </summary>
    public class DiagnosticOptions
    {
        [JsonPropertyName("identifier")]
        public string Identifier { get; set; }

        [JsonPropertyName("interFileDependencies")]
        public bool InterFileDependencies { get; set; }

        [JsonPropertyName("workspaceDiagnostics")]
        public bool WorkspaceDiagnostics { get; set; }
    }

    public class ShowMessageParams
    {
        /// <summary>
        /// The message type. See `MessageType`.
        /// </summary>
        [JsonPropertyName("type")]
        public MessageType Type { get; set; }

        /// <summary>
        /// The actual message.
        /// </summary>
        [JsonPropertyName("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// Trigger characters are held as chars; System.Text.Json writes each char as a one-character
    /// JSON string.
    /// </summary>
    public class SignatureHelpOptions
    {
        [JsonPropertyName("triggerCharacters")]
        public char[] TriggerCharacters { get; set; }
    }

    #endregion

    /// <summary>
    /// Kind starts as "snippet", so Value is sent as snippet text unless Kind is reassigned.
    /// </summary>
    public class StringValue
    {
        [JsonPropertyName("value")]
        public string Value { get; set; }

        [JsonPropertyName("kind")]
        public string Kind { get; set; } = "snippet";
    }

    /// <summary>
    /// Implements IJsonSerializable, so JsonSerializableConverter writes it through Serialize below
    /// instead of by reflection.
    /// </summary>
    public class SymbolInformation : IJsonSerializable
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("kind")]
        public SymbolKind Kind { get; set; }
        [JsonPropertyName("tags")]
        public SymbolTag[] Tags { get; set; }
        [JsonPropertyName("location")]
        public Location Location { get; set; }
        [JsonPropertyName("containerName")]
        public string ContainerName { get; set; }

        /// <summary>
        /// Shared one-element tag array for deprecated symbols; all users reference the same
        /// instance.
        /// </summary>
        public static readonly SymbolTag[] s_deprecated = [SymbolTag.Deprecated];

        /// <summary>
        /// Writes name, kind as its integer value, location through Location's own serializer, and
        /// containerName, in that order.
        /// </summary>
        void IJsonSerializable.Serialize(Utf8JsonWriter output)
        {
            output.WriteStartObject();
            output.WriteString("name", Name);
            output.WriteNumber("kind", (int)Kind);
            output.WritePropertyName("location");
            Location.Serialize(output);
            output.WriteString("containerName", ContainerName);
            // The tags property is left out entirely when Tags is null or empty, rather than
            // written as null or [].
            if (Tags is { Length: > 0 })
            {
                output.WritePropertyName("tags");
                // Tags goes through the generated type info from CommonRpcContext.Writer instead
                // of reflection-based serialization.
                JsonSerializer.Serialize(output, Tags, CommonRpcContext.Writer.SymbolTagArray);
            }
            output.WriteEndObject();
        }
    }

    /// <summary>
    /// Both range and rangeLength are nullable, so a change event can arrive with only Text set.
    /// </summary>
    public class TextDocumentContentChangeEvent
    {
        [JsonPropertyName("range")]
        public Range? range { get; set; }
        [JsonPropertyName("rangeLength")]
        public int? rangeLength { get; set; }
        [JsonPropertyName("text")]
        public string Text { get; set; }
    }

    /// <summary>
    /// Identity is the Uri string alone, compared ordinally by ==.
    /// </summary>
    public class TextDocumentIdentifier : IEquatable<TextDocumentIdentifier>
    {
        [JsonPropertyName("uri")]
        public string Uri { get; set; }

        /// <summary>
        /// Virtual so a versioned subclass can add its version to the comparison.
        /// </summary>
        public virtual bool Equals(TextDocumentIdentifier other)
        {
            return other is not null && other.Uri == Uri;
        }
    }

    [JsonConverter(typeof(Converters.OptionalVersionedTextDocumentIdentifierConverter))]
    public class OptionalVersionedTextDocumentIdentifier : TextDocumentIdentifier
    {
        /// <summary>
        /// The version number of this document. If a versioned text document identifier
        /// is sent from the server to the client and the file is not open in the editor
        /// the server sends `-1` to signal that it can't be open in the editor.
        ///
        /// Null value indicates that the version cannot be determined.
        /// </summary>
        [JsonPropertyName("version")]
        public int? Version { get; set; }

        /// <summary>
        /// Equal only when the other object is also optional-versioned, the Versions match (two
        /// nulls count as equal) and the Uris match. A plain TextDocumentIdentifier with the same
        /// Uri compares equal from its own side but not from this side.
        /// </summary>
        public override bool Equals(TextDocumentIdentifier other)
        {
            return other is OptionalVersionedTextDocumentIdentifier versioned && versioned.Version == Version && base.Equals(other);
        }
    }

    public class TextDocumentItem
    {
        [JsonPropertyName("uri")]
        public string Uri { get; set; }
        [JsonPropertyName("languageId")]
        public string LanguageId { get; set; }
        [JsonPropertyName("version")]
        public int Version { get; set; }
        [JsonPropertyName("text")]
        public string Text { get; set; }
    }

    /// <summary>
    /// Both properties are JsonRequired, so deserializing a payload that lacks either one fails
    /// with a JsonException.
    /// </summary>
    public class TextDocumentPositionParams
    {
        [JsonPropertyName("textDocument")]
        [JsonRequired]
        [Description(@"Object providing ""uri"" property of a file in workspace.")]
        public TextDocumentIdentifier TextDocument { get; set; }

        /// <summary>
        /// The position inside the text document.
        /// </summary>
        [JsonPropertyName("position")]
        [JsonRequired]
        [Description(@"Position inside the given text document with ""line"" and ""character"" 0-based properties.")]
        public Position Position { get; set; }
    }

    /// <summary>
    /// The class is its own IEqualityComparer, so any TextEdit instance can be passed where a
    /// comparer for edits is needed.
    /// </summary>
    public class TextEdit : IEqualityComparer<TextEdit>
    {
        public static TextEdit[] EmptyArray => [];

        /// <summary>
        /// Internal parameterless constructor for deserialization and subclasses; it leaves Range
        /// and NewText unset.
        /// </summary>
        internal TextEdit() { }

        public TextEdit(Range range, string newText)
        {
            Range = range;
            // A null newText becomes an empty string, which means a deletion of Range.
            NewText = newText ?? string.Empty;
        }

        /// <summary>
        /// The range of the text document to be manipulated. To insert
        /// text into a document create a range where start === end.
        /// </summary>
        [JsonPropertyName("range")]
        public Range Range { get; set; }

        /// <summary>
        /// The string to be inserted. For delete operations use an
        /// empty string.
        /// </summary>
        [JsonPropertyName("newText")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string NewText { get; set; }

        /// <summary>
        /// Snippet to be inserted instead of <see cref="NewText"/>. For delete operations use an empty string.
        /// </summary>
        [JsonPropertyName("snippet")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public StringValue Snippet { get; set; }

        /// <summary>
        /// The actual annotation
        /// </summary>
        [JsonPropertyName("annotationId")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string AnnotationId { get; set; }

        /// <summary>
        /// Two nulls are equal through ReferenceEquals. A null x with a non-null y yields false
        /// through the null-conditional fallback.
        /// </summary>
        bool IEqualityComparer<TextEdit>.Equals(TextEdit x, TextEdit y) => ReferenceEquals(x, y) || (x?.Equals(y) ?? false);

        /// <summary>
        /// Null edits hash to 0, matching the comparer's null handling.
        /// </summary>
        int IEqualityComparer<TextEdit>.GetHashCode(TextEdit edit) => edit?.GetHashCode() ?? 0;

        /// <summary>
        /// The hash combines the text hash and the range hash with XOR. Snippet and AnnotationId
        /// are left out, just as in Equals.
        /// </summary>
        public override int GetHashCode() => StringComparer.InvariantCulture.GetHashCode(NewText ?? string.Empty) ^ Range.GetHashCode();

        public override bool Equals(object obj) => obj is TextEdit edit && Equals(edit);

        /// <summary>
        /// Edits match on NewText and Range only. Two edits that differ just in Snippet or
        /// AnnotationId count as equal.
        /// </summary>
        public bool Equals(TextEdit other) => other != null && other.NewText == NewText && other.Range.Equals(Range);
    }

    /// <summary>
    /// Adds no members; it only exposes public constructors for building edits that use the
    /// inherited Snippet and AnnotationId.
    /// </summary>
    public class AnnotatedAndSnippetTextEdit : TextEdit
    {
        public AnnotatedAndSnippetTextEdit() { }

        public AnnotatedAndSnippetTextEdit(Range range, string newText) : base(range, newText) { }
    }

    /// <summary>
    /// Describes an annotation that text edits refer to by AnnotationId.
    /// </summary>
    public class ChangeAnnotation
    {
        [JsonPropertyName("label")]
        public string Label { get; set; }

        [JsonPropertyName("needsConfirmation")]
        public bool NeedsConfirmation { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }
    }

    /// <summary>
    /// Unlike the optional-versioned form, Version here is a plain int and is always serialized as
    /// a number.
    /// </summary>
    public class VersionedTextDocumentIdentifier : TextDocumentIdentifier
    {
        /// <summary>
        /// The version number of this document. If a versioned text document identifier
        /// is sent from the server to the client and the file is not open in the editor
        /// the server sends `-1` to signal that it can't be open in the editor.
        /// </summary>
        [JsonPropertyName("version")]
        public int Version { get; set; }
    }

    /// <summary>
    /// The lowercase property names carry no JsonPropertyName and double as the wire names.
    /// </summary>
    public class WorkspaceFolder
    {
        public string uri { get; set; }
        public string name { get; set; }
    }

    namespace Renvilia
    {
        /// <summary>
        /// Payload for telemetry/event notifications. The private constructor means instances come
        /// only from the factory methods.
        /// </summary>
        public sealed class TelemetryParams
        {
            TelemetryParams() { }

            /// <summary>
            /// Captures the exception's runtime type name, message and stack trace. Data stays null
            /// unless a caller supplies it.
            /// </summary>
            public static TelemetryParams Exception(Exception exception, string data = null) => new() { EventName = "exception", ExceptionName = exception.GetType().Name, Message = exception.Message, StackTrace = exception.StackTrace, Data = data };

            [JsonPropertyName("event")]
            public string EventName { get; set; }
            [JsonPropertyName("exception")]
            public string ExceptionName { get; set; }
            [JsonPropertyName("message")]
            public string Message { get; set; }
            [JsonPropertyName("stack")]
            public string StackTrace { get; set; }
            [JsonPropertyName("data")]
            public string Data { get; set; }
        }
    }

    namespace Converters
    {
        /// <summary>
        /// Reads through the supplied type info, but writes by calling the value's own Serialize,
        /// so the JSON shape for output is set by each IJsonSerializable type.
        /// </summary>
        public sealed class JsonSerializableConverter<T> : JsonConverter<T> where T : IJsonSerializable
        {
            /// <summary>
            /// Type info used only for reading; writing never touches it.
            /// </summary>
            readonly JsonTypeInfo<T> readTypeInfo;

            public JsonSerializableConverter(JsonTypeInfo<T> typeInfo) => readTypeInfo = typeInfo;

            public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => JsonSerializer.Deserialize(ref reader, readTypeInfo);

            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => value.Serialize(writer);
        }

        public sealed partial class MarkupContentConverter : JsonConverter<MarkupContent>
        {
            /// <summary>
            /// Content without a Value is written as JSON null instead of an object with an empty
            /// value.
            /// </summary>
            public override void Write(Utf8JsonWriter writer, MarkupContent value, JsonSerializerOptions options)
            {
                if (value.Value is not null)
                {
                    writer.WriteStartObject();
                    // A null Kind is written as "plaintext", so the object always carries both
                    // kind and value.
                    writer.WriteString(JsonEncodedTexts.s_kind, value.Kind ?? "plaintext");
                    writer.WriteString(JsonEncodedTexts.s_value, value.Value);
                    writer.WriteEndObject();
                }
                else
                {
                    writer.WriteNullValue();
                }
            }
        }

        /// <summary>
        /// Converts an instance of <see cref="OptionalVersionedTextDocumentIdentifier"/> to a JSON.
        /// If <see cref="OptionalVersionedTextDocumentIdentifier.Version"/> is null, the value is represented as null
        /// in the JSON string. Otherwise, it writes the value as a number.
        /// If the <see cref="OptionalVersionedTextDocumentIdentifier.Version"/> is null, it writes null to the <see cref="Utf8JsonWriter"/>.
        /// </summary>
        /// <param name="writer">The Utf8JsonWriter used for writing the JSON output.</param>
        /// <param name="value">The OptionalVersionedTextDocumentIdentifier to write.</param>
        /// <param name="options">The JsonSerializerOptions used for serializing the object.</param>
        public partial class OptionalVersionedTextDocumentIdentifierConverter : JsonConverter<OptionalVersionedTextDocumentIdentifier>
        {
            public override void Write(Utf8JsonWriter writer, OptionalVersionedTextDocumentIdentifier value, JsonSerializerOptions options)
            {
                // Writes version before uri. A missing version still appears, as "version": null,
                // rather than being left out.
                writer.WriteStartObject();
                if (value.Version.HasValue)
                {
                    writer.WriteNumber(JsonEncodedTexts.s_version, value.Version.Value);
                }
                else
                {
                    writer.WriteNull(JsonEncodedTexts.s_version);
                }
                writer.WriteString(JsonEncodedTexts.s_uri, value.Uri);
                writer.WriteEndObject();
            }
        }

        public sealed partial class PositionConverter : JsonConverter<Position>
        {
            /// <summary>
            /// Expects integer. including negative
            /// </summary>
            public static bool GetInt(ref Utf8JsonReader reader, out int value)
            {
                // Preset so that the False and Null cases, and every failure path, leave 0 in
                // value.
                value = 0;
                switch (reader.TokenType)
                {
                    case JsonTokenType.String:
                    case JsonTokenType.Number:
                        if (reader.TryGetInt32(out value)) return true;
                        if (reader.TryGetDouble(out var number))
                        {
                            value = number > int.MaxValue ? int.MaxValue : number < int.MinValue ? int.MinValue : (int)number;
                            return true;
                        }
                        return false;
                    case JsonTokenType.False:
                    case JsonTokenType.Null: return true;
                }
                return false;
            }

            /// <summary>
            /// Optional sink for messages about malformed position JSON; every call site guards it
            /// with ?.Invoke.
            /// </summary>
            private System.Action<string> _warningCallback;
            public System.Action<string> WarningCallback => _warningCallback;

            public override Position Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                Position position = new();
                var propertyName = ReadOnlySpan<byte>.Empty;
                while (reader.Read())
                {
                    switch (reader.TokenType)
                    {
                        case JsonTokenType.EndObject: return position;
                        // Remembers the property name so the next value token knows which field it
                        // belongs to.
                        case JsonTokenType.PropertyName: propertyName = reader.ValueSpan; continue;
                    }
                    // A value is stored only when GetInt succeeds. Any other token produces a
                    // warning and leaves the field unchanged.
                    if (GetInt(ref reader, out var value))
                    {
                        if (s_line.SequenceEqual(propertyName)) position.Line = value;
                        else if (s_character.SequenceEqual(propertyName)) position.Character = value;
                    }
                    else WarningCallback?.Invoke($"Unexpected JSON in 'position'. TokenType: {reader.TokenType}.");
                }
                // Reached only when the reader runs out of input before EndObject; the partly
                // filled position is returned.
                WarningCallback?.Invoke("Unexpected JSON in 'position'."); return position; // Incorrect anyway
            }

            public override void Write(Utf8JsonWriter writer, Position value, JsonSerializerOptions options) => value.Serialize(writer);
        }

        public sealed partial class SpanConverter : JsonConverter<Span>
        {
            /// <summary>
            /// Unlike PositionConverter, this examines the current token before advancing, so it
            /// starts on StartObject. Length starts at -1 as a "not seen" marker:
            /// {"start":5,"length":3} gives Span(5, 3), while {"start":5} gives Span.Invalid.
            /// </summary>
            public override Span Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                var start = 0;
                var length = -1;
                var propertyName = ReadOnlySpan<byte>.Empty;
                // A JSON null maps to Span.Invalid, not to a default span.
                if (reader.TokenType == JsonTokenType.Null) return Span.Invalid;
                for (; ; )
                {
                    switch (reader.TokenType)
                    {
                        case JsonTokenType.PropertyName: propertyName = reader.ValueSpan; break;
                        // Ends the object. A span is built only if a length property was read.
                        case JsonTokenType.EndObject: return length < 0 ? Span.Invalid : new(start, length);
                        case JsonTokenType.Number:
                            // Numbers that do not fit Int32 are skipped, so that property keeps
                            // its default.
                            if (reader.TryGetInt32(out var value))
                            {
                                if (s_start.SequenceEqual(propertyName)) start = value;
                                else if (s_length.SequenceEqual(propertyName)) length = value;
                            }
                            break;
                    }
                    if (!reader.Read()) break;
                }
                // Reached when the input ends before EndObject.
                return Span.Invalid; // Incorrect anyway
            }

            public override void Write(Utf8JsonWriter writer, Span value, JsonSerializerOptions options) => Write(writer, value);

            /// <summary>
            /// Static so other writers can emit a span without a converter instance; it always
            /// writes both start and length.
            /// </summary>
            public static void Write(Utf8JsonWriter writer, Span value)
            {
                writer.WriteStartObject();
                writer.WriteNumber(JsonEncodedTexts.s_start, value.Start);
                writer.WriteNumber(JsonEncodedTexts.s_length, value.Length);
                writer.WriteEndObject();
            }
        }

        /// <summary>
        /// Accepts any JSON token where a string is expected and turns it into text, instead of
        /// rejecting non-string tokens.
        /// </summary>
        public sealed class StringConverter : JsonConverter<string>
        {
            public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                switch (reader.TokenType)
                {
                    // Numbers are formatted with the invariant culture, so 42 always reads back as
                    // "42" whatever the thread culture.
                    case JsonTokenType.Number: return reader.GetInt32().ToString(CultureInfo.InvariantCulture);
                    case JsonTokenType.String: return reader.GetString();
                    // Like the Number and String cases, these leave the reader on the token.
                    case JsonTokenType.Null: return null;
                    // Booleans become "True" and "False", the .NET bool strings, not JSON's
                    // lowercase literals.
                    case JsonTokenType.True: return bool.TrueString;
                    case JsonTokenType.False: return bool.FalseString;
                }
                // Objects and arrays are parsed as a whole, which also moves the reader past them,
                // and are returned as their JSON text.
                var element = JsonElement.ParseValue(ref reader);
                return element.ToString();
            }

            public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) => writer.WriteStringValue(value);
        }
    }
}

namespace Renvilia.LanguageServer.JsonRpc
{
    #region CommonMessageReader

    /// <summary>
    /// Producer/consumer queue of incoming requests. Enqueue and TryGetRequest share the queue
    /// under its own lock, and a TaskCompletionSource wakes waiters.
    /// </summary>
    public abstract class CommonMessageReader : IDisposable
    {
        protected void Enqueue(RpcRequest request)
        {
            // The request is enqueued before the signal is set, so a woken waiter always finds at
            // least this request or a later one.
            lock (_requests) _requests.Enqueue(request);
            // TrySetResult tolerates a task that is already completed, so several enqueues before
            // a wait cause no exception.
            _hasTask.TrySetResult();
        }

        public bool IsDisposed => _disposed;

        protected bool _disposed;
        readonly Queue<RpcRequest> _requests = new();
        /// <summary>
        /// Completed whenever requests may be waiting; WaitForRequestAsync swaps in a fresh one
        /// once the queue is drained.
        /// </summary>
        private TaskCompletionSource _hasTask = new();
        private readonly CommonMessageWriter _writer;

        public CommonMessageReader(CommonMessageWriter writer) => _writer = writer;

        /// <summary>
        /// Reports a caught exception to the client as a telemetry event through the paired writer.
        /// </summary>
        protected void Log(Exception exception) => _writer.WriteTelemetry(Protocol.Renvilia.TelemetryParams.Exception(exception));

        /// <summary>
        /// Asynchronously waits for a request message to become available.
        /// </summary>
        /// <param name="msTimeout">
        /// The amount of time (in milliseconds) to wait for a message before returning. 
        /// A value of 0 or less means it waits until a request is available.
        /// </param>
        /// <returns>
        /// Returns <c>true</c> if a message is available, or <c>false</c> if the timeout expires 
        /// or if there are no more messages to read.
        /// </returns>
        public async Task<bool> WaitForRequestAsync(int msTimeout)
        {
            // Count is read without the lock as a fast path. The reset below checks it again under
            // the lock, so a request enqueued in between is not missed.
            if (_requests.Count == 0)
            {
                // Reset the task when no requests are available
                lock (_requests)
                {
                    if (_requests.Count == 0 && _hasTask.Task.IsCompleted)
                    {
                        // A completed task would make every later wait return at once. It is replaced
                        // only when the queue is empty, so a pending signal for queued work is not
                        // lost.
                        Interlocked.Exchange(ref _hasTask, new());
                    }
                }

                // With a positive timeout, whichever finishes first ends the wait. A timeout with
                // an empty queue makes the method return false.
                if (msTimeout > 0)
                {
                    // Wait until either a request is available or the specified timeout in milliseconds elapses
                    await Task.WhenAny(_hasTask.Task, Task.Delay(msTimeout));
                }
                else
                {
                    // Wait until a request is available
                     await _hasTask.Task;
                }
            }

            // Re-checked after the wait, so the result reflects the queue, not which task won.
            return _requests.Count != 0;
        }

        /// <summary>
        /// Returns false once the reader is disposed, even if requests are still queued.
        /// </summary>
        public bool TryGetRequest(out RpcRequest request)
        {
            // Count is checked first without the lock as a fast path, and TryDequeue under the
            // lock settles races between consumers.
            if (_requests.Count > 0 && !IsDisposed) lock (_requests) if (_requests.TryDequeue(out request)) return true;
            request = null; return false;
        }

        #region IDisposable

        /// <summary>
        /// Only raises the flag that TryGetRequest checks; queued requests and the pending signal
        /// are left as they are.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }

        #endregion
    }

    #endregion

    #region CommonMessageWriter

    /// <summary>
    /// Subclasses supply the transport through Write. Everything else here builds RPC messages and
    /// serializes them into a pooled MemoryStream.
    /// </summary>
    public abstract class CommonMessageWriter
    {
        #region RpcWriter

        /// <summary>
        /// Receives one complete serialized message. Callers hold _sync, so calls never overlap,
        /// and only the first count bytes of buffer are valid.
        /// </summary>
        protected abstract void Write(byte[] buffer, int count);

        /// <summary>
        /// The type info drives serialization of Result inside the response envelope.
        /// </summary>
        public void WriteResultResponse<T>(JsonElement id, T result, JsonTypeInfo<T> typeInfo) => WriteResponse(new RpcResponse<T>() { Id = id, Result = result }, typeInfo);

        /// <summary>
        /// Error responses carry a null Result and no type info; only Code and Message are filled.
        /// </summary>
        public void WriteErrorResponse(JsonElement id, ErrorCodes code, string message) => WriteResponse<object>(new RpcResponse<object>() { Id = id, Result = null, Error = new() { Code = (int)code, Message = message } }, null);

        /// <summary>
        /// Pre-increments the counter, so the first request id is 4097. The id is sent as a JSON
        /// number and also returned so the caller can match the reply.
        /// </summary>
        public long SendRequest<TParams>(string method, TParams @params, JsonTypeInfo<TParams> typeInfo)
        {
            long id;
            Send(new RpcRequest<TParams>() { Id = JsonSerializer.SerializeToElement(id = ++_nextRequestId, CommonRpcContext.Default.Int64), Method = method, Params = @params }, typeInfo);
            return id;
        }

        public void ShowDiagnostics(PublishDiagnosticsParams diagnostics) => WriteNotification("textDocument/publishDiagnostics", diagnostics, CommonRpcContext.Writer.PublishDiagnosticsParams);

        public void SendShowMessage(string message, MessageType type) => WriteNotification("window/showMessage", new Protocol.ShowMessageParams() { Message = message, Type = type }, CommonRpcContext.Writer.ShowMessageParams);

        /// <summary>
        /// Null or empty messages are dropped without sending anything.
        /// </summary>
        public void WriteMessage(string message, MessageType type = MessageType.Log) 
        { 
            if (!string.IsNullOrEmpty(message))
            {
                WriteNotification("window/logMessage", new Protocol.LogMessageParams() { Message = message, Type = type }, CommonRpcContext.Writer.LogMessageParams);
            } 
        }

        public void WriteTelemetry(Protocol.Renvilia.TelemetryParams telemetry) => WriteNotification("telemetry/event", telemetry, CommonRpcContext.Writer.TelemetryParams);
        #endregion

        #region Basic messages

        public void WriteResponse<T>(RpcResponse<T> response, JsonTypeInfo<T> typeInfo) => Send(response, typeInfo);

        public void WriteNotification<T>(string method, T @params, JsonTypeInfo<T> typeInfo) => Send(new RpcNotification<T>() { Method = method, Params = @params }, typeInfo);

        #endregion

        #region Complex messages

        /// <summary>
        /// Sends client/registerCapability as a request carrying exactly one registration; the
        /// request id from SendRequest is discarded.
        /// </summary>
        public void Registration<TOptions>(string id, string method, TOptions options, JsonTypeInfo<RegistrationParams<TOptions>> typeInfo) => SendRequest("client/registerCapability", new RegistrationParams<TOptions>() { Registrations = [new() { Id = id, Method = method, RegisterOptions = options }] }, typeInfo);

        #endregion

        #region Helpers

        /// <summary>
        /// Takes the cached stream atomically, leaving null behind. A concurrent caller that finds
        /// null gets a new stream instead of sharing one.
        /// </summary>
        MemoryStream AllocateBuffer() => Interlocked.Exchange(ref _lazy_buffer, null) ?? new();

        /// <summary>
        /// Clears the stream and parks it for reuse only if no other buffer was parked in the
        /// meantime; otherwise this one is simply dropped.
        /// </summary>
        void FreeBuffer(MemoryStream buffer)
        {
            buffer.SetLength(0);
            Interlocked.CompareExchange(ref _lazy_buffer, buffer, null);
        }

        /// <summary>
        /// The struct constraint lets message.Serialize be called on the generic type without
        /// boxing the message.
        /// </summary>
        void Send<TMessage, TParam>(TMessage message, JsonTypeInfo<TParam> typeInfo) where TMessage : struct, IRpcMessage<TParam>
        {
            var buffer = AllocateBuffer();
            // The JSON writer is disposed before the bytes are read, which flushes it into the
            // stream.
            using (var writer = new Utf8JsonWriter(buffer, s_writerOptions)) message.Serialize(writer, typeInfo);
            // GetBuffer returns the stream's whole backing array, which may be longer than the
            // data, so Length bounds what Write sends. The lock keeps messages from different
            // threads from interleaving.
            lock (_sync) Write(buffer.GetBuffer(), (int)buffer.Length);
            FreeBuffer(buffer);
        }
        #endregion

        #region Fields

        /// <summary>
        /// Compact output: one message has no extra whitespace.
        /// </summary>
        static readonly JsonWriterOptions s_writerOptions = new() { Indented = false };
        readonly object _sync = new();
        /// <summary>
        /// Pre-incremented in SendRequest, so this holds the last id handed out, not the next.
        /// </summary>
        long _nextRequestId = 4096; // Stores the id of the last sent request
        /// <summary>
        /// Starts populated so the first Send does not allocate a stream.
        /// </summary>
        MemoryStream _lazy_buffer = new();
        #endregion
    }

    #endregion
}
