/*
 * Tests the language server's JSON-RPC plumbing. MessageStreamWriter frames messages with
 * Content-Length headers into a stream, and MessageStreamReader reads frames from an anonymous
 * pipe and queues them as requests. TestServer, built on CommonLanguageServer, dispatches each
 * request to its registered handler, and the answers go back out through the writer. A test writes
 * bytes into the pipe, waits for the reader, passes the request to Process, then decodes the
 * output stream with ReadFrames. The pipe stays open, so the reader's loop waits for more input
 * until the using blocks dispose it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.Helpers;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.LSP.Text;
using Xunit;

namespace Renvilia.Tests.LanguageServer
{
    public class JsonRpcTests
    {
        /// <summary>
        /// Records the initialize params, adds two test methods to the base ones, and exposes
        /// ProcessRequest and a Disposed flag for the asserts.
        /// </summary>
        sealed class TestServer : CommonLanguageServer
        {
            public TestServer(CommonMessageReader reader, CommonMessageWriter writer) : base(reader, writer) { }

            public InitializeParams Received { get; private set; }

            protected override InitializeResult Initialize(InitializeParams p)
            {
                Received = p;
                // An empty result still serializes as an object, which the initialize test checks.
                return new InitializeResult();
            }

            protected override void RegisterMethods()
            {
                // The base registration comes first, keeping methods such as initialize, didOpen,
                // didChange and exit that the tests also send.
                base.RegisterMethods();
                // The test/fail handler always throws ErrorResponseException with code
                // RequestFailed, which the server turns into an error response carrying that code
                // and message.
                RegisterRequest("test/fail", CommonRpcContext.Reader.TextDocumentPositionParams, CommonRpcContext.Writer.Hover,
                    (Func<TextDocumentPositionParams, CancellationToken, Hover>)((p, ct) => throw new ErrorResponseException("not here") { ErrorCode = ErrorCodes.RequestFailed }));
                // test/ping accepts any JSON, or none, as a JsonElement, and answers true through
                // a ValueTask, so it takes the asynchronous path.
                RegisterRequest("test/ping", CommonRpcContext.Reader.JsonElement, CommonRpcContext.Writer.Boolean,
                    (Func<JsonElement, CancellationToken, ValueTask<bool>>)((p, ct) => new ValueTask<bool>(true)));
            }

            /// <summary>
            /// Returns whether a handler took the request; for test/unknown it returns false.
            /// </summary>
            public bool Process(RpcRequest request) => ProcessRequest(request);

            public bool Disposed { get; private set; }

            public override void Dispose()
            {
                Disposed = true;
                base.Dispose();
            }
        }

        static byte[] Frame(string json)
        {
            // The header counts bytes, not characters: "{bad}" gives "Content-Length:
            // 5\r\n\r\n{bad}", while "é" in a body counts as 2 bytes.
            var body = Encoding.UTF8.GetBytes(json);
            return Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n").Concat(body).ToArray();
        }

        /// <summary>
        /// Splits the written stream at its Content-Length headers.
        /// </summary>
        static List<JsonElement> ReadFrames(byte[] bytes)
        {
            var frames = new List<JsonElement>();
            int offset = 0;
            while (offset < bytes.Length)
            {
                // The header end is looked for in the first 64 bytes at most, which is room enough
                // for "Content-Length: " with any int length and the blank line.
                var header = Encoding.ASCII.GetString(bytes, offset, Math.Min(64, bytes.Length - offset));
                var end = header.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                Assert.StartsWith("Content-Length: ", header);
                // The length is the text between the header name and \r\n\r\n, e.g. 5 for a
                // five-byte body.
                var length = int.Parse(header.Substring("Content-Length: ".Length, end - "Content-Length: ".Length));
                // Skips the header and the four bytes of \r\n\r\n to reach the body.
                offset += end + 4;
                // Clone gives each element its own copy, independent of the JsonDocument it was
                // parsed from; a frame still being written makes Parse throw.
                frames.Add(JsonDocument.Parse(bytes.AsMemory(offset, length)).RootElement.Clone());
                offset += length;
            }

            return frames;
        }

        /// <summary>
        /// A reader over a pipe that stays open, so the read loop waits instead of ending.
        /// </summary>
        static (MessageStreamReader reader, AnonymousPipeServerStream input) OpenReader(CommonMessageWriter writer)
        {
            // The server end is written to with input.Write, and the client end made from its
            // handle is what the reader reads.
            var input = new AnonymousPipeServerStream(PipeDirection.Out);
            // The reader is given the writer; when a message is not JSON it reports through it, as
            // a telemetry/event.
            var reader = new MessageStreamReader(new AnonymousPipeClientStream(PipeDirection.In, input.ClientSafePipeHandle), writer);
            return (reader, input);
        }

        static async Task<RpcRequest> ReceiveAsync(MessageStreamReader reader, AnonymousPipeServerStream input, byte[] message)
        {
            input.Write(message);
            input.Flush();

            // Waits for the reader to queue the request, then takes it out of the queue.
            Assert.True(await reader.WaitForRequestAsync(10000));
            Assert.True(reader.TryGetRequest(out var request));
            return request;
        }

        [Fact]
        public async Task WrittenMessageReadsBackThroughContentLengthFraming()
        {
            var output = new MemoryStream();
            var writer = new MessageStreamWriter(output);
            // The non-ASCII é checks that framing counts UTF-8 bytes.
            writer.SendShowMessage("héllo", MessageType.Warning);

            var bytes = output.ToArray();
            var frame = Assert.Single(ReadFrames(bytes));
            Assert.Equal("window/showMessage", frame.GetProperty("method").GetString());

            var (reader, input) = OpenReader(writer);
            using (input)
            using (reader)
            {
                // The writer's own output is fed back to the reader unchanged.
                var request = await ReceiveAsync(reader, input, bytes);

                Assert.Equal("window/showMessage", request.Method);
                // A notification has no id property, so its Id is Undefined.
                Assert.Equal(JsonValueKind.Undefined, request.Id.ValueKind);
                Assert.Equal("héllo", request.Params.GetProperty("message").GetString());
                Assert.Equal((int)MessageType.Warning, request.Params.GetProperty("type").GetInt32());
            }
        }

        [Fact]
        public async Task AMessageThatIsNoJsonClosesTheReaderAndIsReported()
        {
            var output = new MemoryStream();
            var writer = new MessageStreamWriter(output);
            var (reader, input) = OpenReader(writer);
            using (input)
            using (reader)
            {
                input.Write(Frame("{bad}"));
                input.Flush();
                // Polls up to 200 times, 50 ms apart, for the reader to dispose itself after the
                // bad frame.
                for (int i = 0; i < 200 && !reader.IsDisposed; i++) await Task.Delay(50);
                await Task.Delay(500); // the read loop ends on its pool thread

                Assert.True(reader.IsDisposed);
                // Exactly one frame was written, and it reports the failure.
                Assert.Equal("telemetry/event", Assert.Single(ReadFrames(output.ToArray())).GetProperty("method").GetString());
            }
        }

        [Fact]
        public async Task RequestIsDispatchedToItsHandlerAndAnswered()
        {
            var output = new MemoryStream();
            var writer = new MessageStreamWriter(output);
            var (reader, input) = OpenReader(writer);
            using (input)
            using (reader)
            {
                var server = new TestServer(reader, writer);

                var initialize = await ReceiveAsync(reader, input, Frame(
                    "{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"initialize\",\"params\":{\"processId\":null,\"trace\":\"verbose\",\"capabilities\":{}}}"));
                // The trace value "verbose" in the params is read into both Received and the
                // server's TraceLevel.
                Assert.True(server.Process(initialize));

                Assert.Equal("verbose", server.Received.Trace);
                Assert.Equal(TraceOptions.Verbose, server.TraceLevel);

                // Only the initialize response has been written so far, and it echoes id 7.
                var response = Assert.Single(ReadFrames(output.ToArray()));
                Assert.Equal("2.0", response.GetProperty("jsonrpc").GetString());
                Assert.Equal(7, response.GetProperty("id").GetInt32());
                Assert.Equal(JsonValueKind.Object, response.GetProperty("result").ValueKind);

                // a failing handler answers with its error code
                output.SetLength(0);
                // Output was cleared just before, so ReadFrames sees only this error response.
                var fail = await ReceiveAsync(reader, input, Frame(
                    "{\"jsonrpc\":\"2.0\",\"id\":8,\"method\":\"test/fail\",\"params\":{\"textDocument\":{\"uri\":\"file:///a.php\"},\"position\":{\"line\":0,\"character\":0}}}"));
                Assert.True(server.Process(fail));

                var error = Assert.Single(ReadFrames(output.ToArray()));
                Assert.Equal(8, error.GetProperty("id").GetInt32());
                Assert.Equal((int)ErrorCodes.RequestFailed, error.GetProperty("error").GetProperty("code").GetInt32());
                Assert.Equal("not here", error.GetProperty("error").GetProperty("message").GetString());

                // unknown methods are left to the caller
                var unknown = await ReceiveAsync(reader, input, Frame("{\"jsonrpc\":\"2.0\",\"id\":9,\"method\":\"test/unknown\"}"));
                // Process returns false when no handler is registered for the method.
                Assert.False(server.Process(unknown));
            }
        }

        [Fact]
        public void AChangedDocumentKeepsTheVersionTheClientGaveIt()
        {
            var writer = new MessageStreamWriter(new MemoryStream());
            var (reader, input) = OpenReader(writer);
            using (input)
            using (reader)
            {
                var server = new TestServer(reader, writer);
                // The collection is created over the server before any message, so it sees didOpen
                // and didChange.
                var documents = new TextDocumentCollection(server);
                // These requests skip the pipe and are deserialized straight into RpcRequest with
                // the serializer context.
                RpcRequest Parse(string json) => JsonSerializer.Deserialize(json, CommonRpcContext.Default.RpcRequest);

                server.Process(Parse("{\"jsonrpc\":\"2.0\",\"method\":\"textDocument/didOpen\",\"params\":{\"textDocument\":{\"uri\":\"file:///a.php\",\"languageId\":\"php\",\"version\":1,\"text\":\"<?php\"}}}"));
                // A change with text only and no range replaces the whole document, and the client
                // gives it version 2.
                server.Process(Parse("{\"jsonrpc\":\"2.0\",\"method\":\"textDocument/didChange\",\"params\":{\"textDocument\":{\"uri\":\"file:///a.php\",\"version\":2},\"contentChanges\":[{\"text\":\"<?php echo 1;\"}]}}"));

                Assert.True(documents.TryGetDocument("file:///a.php", out var document));
                Assert.Equal("<?php echo 1;", document.SourceSnapshot.GetText());
                // The snapshot's version number is the client's 2.
                Assert.Equal(2, document.SourceSnapshot.Version.VersionNumber);
            }
        }

        [Fact]
        public async Task MessagesWithoutParamsReachTheirHandlers()
        {
            var output = new MemoryStream();
            var writer = new MessageStreamWriter(output);
            var (reader, input) = OpenReader(writer);
            using (input)
            using (reader)
            {
                var server = new TestServer(reader, writer);

                // an async request without params is answered (its handler runs on the thread pool)
                var ping = await ReceiveAsync(reader, input, Frame("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"test/ping\"}"));
                // Process returns true at once, while the answer is written later from the thread
                // pool.
                Assert.True(server.Process(ping));
                JsonElement answer = default;
                // Polls up to 200 times, 50 ms apart, for a frame with an id; the first frame
                // carrying one is taken as the answer.
                for (int i = 0; i < 200 && answer.ValueKind == JsonValueKind.Undefined; i++)
                {
                    await Task.Delay(50);
                    try { answer = ReadFrames(output.ToArray()).FirstOrDefault(f => f.TryGetProperty("id", out _)); }
                    catch (Exception) { } // a frame still being written
                }

                Assert.Equal(3, answer.GetProperty("id").GetInt32());
                Assert.True(answer.GetProperty("result").GetBoolean());

                // exit without params ends the server
                var exit = await ReceiveAsync(reader, input, Frame("{\"jsonrpc\":\"2.0\",\"method\":\"exit\"}"));
                // exit carries no id and no params, and processing it disposes the server, which
                // sets the Disposed flag.
                Assert.True(server.Process(exit));
                Assert.True(server.Disposed);
            }
        }
    }
}
