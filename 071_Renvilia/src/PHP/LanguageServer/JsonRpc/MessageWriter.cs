/*
 * Sends language-server messages to the client as JSON-RPC over a byte stream, each framed by a
 * Content-Length header. The public methods build either a response carrying the request id or a
 * notification naming a protocol method. Every one of them ends in SerializeAndSend. That method
 * serializes into one shared MemoryStream, measures its byte length, then writes header, body and
 * a flush to the output stream while holding a single lock, so concurrent callers cannot
 * interleave frames or overwrite the buffer.
 */
using Renvilia.LanguageServer.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Renvilia.LanguageServer.Logging;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.LanguageServer.Protocol;

namespace Renvilia.PHP.LanguageServer.JsonRpc
{
    /// <summary>
    /// Writer for messages to client.
    /// </summary>
    internal sealed class MessageWriter
    {
        public MessageWriter(Stream outputStream, bool log)
        {
            if (outputStream == null) throw new ArgumentNullException(nameof(outputStream));

            _outputStream = outputStream;
            _log = log;
        }

        readonly Stream _outputStream;
        readonly bool _log;
        readonly object _sync = new object();
        /// <summary>
        /// Scratch buffer reused by every send; it is only touched inside the lock in
        /// SerializeAndSend.
        /// </summary>
        readonly MemoryStream _buffer = new MemoryStream();

        /// <summary>
        /// No byte-order mark is emitted, so the body starts directly with JSON and its byte count
        /// matches what the header announces; the second argument makes encoding throw on invalid
        /// characters such as lone surrogates instead of substituting them.
        /// </summary>
        Encoding Utf8WithoutBom { get; } = new UTF8Encoding(false, true);

        public void WriteResultResponse<T>(object requestId, T result)
        {
            this.WriteResponse(new RpcResponse<T>() { Id = requestId, Result = result });
        }

        public void WriteErrorResponse(object requestId, int errorCode, string errorMessage)
        {
            this.WriteResponse(new RpcResponse<object> { Id = requestId, Error = new ResponseError() { Code = errorCode, Message = errorMessage } });
        }

        public void WriteErrorResponse(object requestId, PHP.ControlFlow.Analysis.Errors.ErrorInfo error)
        {
            var message = error.Description;

            // The description is shown to the user as a window/showMessage notification before the
            // error response itself is sent.
            SendShowMessage(message, error.Severity.ToMessageType());

            this.WriteResponse(new RpcResponse<object>()
            {
                Id = requestId,
                Error = new ResponseError() { Code = error.Id, Message = error.Description }
            });
        }

        public void ShowDiagnostics(string fileUri, IEnumerable<Diagnostic> diagnostics)
        {
            PublishDiagnosticsParams param = new PublishDiagnosticsParams()
            {
                Uri = fileUri,
                Diagnostics = diagnostics
            };
            // The diagnostics go out as a textDocument/publishDiagnostics notification for that
            // file's URI.
            this.WriteNotification("textDocument/publishDiagnostics", param);
        }

        /// <summary>
        /// Sends to a client an user notification about a request being cancelled.
        /// </summary>
        /// <param name="requestId"></param>
        public void CancelRequest(object requestId)
        {
            this.WriteNotification(
                method: "$/cancelRequest",
                parameters: new CancelParams { Id = requestId });
        }

        /// <summary>
        /// Sends a show message notification to the language client.
        /// </summary>
        /// <param name="message">The message to show.</param>
        /// <param name="type">The message type.</param>
        public void SendShowMessage(string message, MessageType type)
        {
            var param = new ShowMessageParams() { Message = message, Type = type };
            this.WriteNotification("window/showMessage", param);
        }

        public void WriteMessage(string message)
        {
            LogMessageParams param = new LogMessageParams() { Message = message, Type = MessageType.Log };
            this.WriteNotification("window/logMessage", param);
        }

        private void WriteResponse<T>(RpcResponse<T> response)
        {
            this.SerializeAndSend(response);
        }

        private void WriteNotification<T>(string method, T parameters)
        {
            var notification = new RpcNotification<T>()
            {
                Method = method,
                Params = parameters
            };
            this.SerializeAndSend(notification, false);
        }

        /// <summary>
        /// LSP defines the header with the Content-Length field and separates with "\r\n" optional get Content-Type and separated with "\r\n\r\n"
        /// </summary>
        /// <param name="content_length">Length of the data.</param>
        /// <returns>Header array of bytes.</returns>
        static byte[] SerializeHeader(int content_length)
        {
            // Only the mandatory header field is written, and the blank line ends the header; for
            // a 52-byte body the header is Content-Length: 52 followed by two CRLF pairs, which
            // ASCII encodes one byte per character.
            string str = String.Format("Content-Length: {0}\r\n\r\n", content_length);
            return Encoding.ASCII.GetBytes(str);
        }

        MemoryStream ResetBuffer()
        {
            // Truncating instead of allocating keeps one buffer for the writer's lifetime, and its
            // capacity stays at the largest message sent so far.
            _buffer.SetLength(0);
            return _buffer;
        }

        void SerializeAndSend<T>(T data, bool log = true)
        {
            lock (_sync)
            {
                var buffer_stream = ResetBuffer();
                int content_length;
                byte[] header;

                // leaveOpen keeps the buffer usable after the writer is disposed; disposing at the
                // end of the block flushes the writer, which must happen before Length is read or
                // the tail of the JSON would be missing from both the count and the body.
                using (StreamWriter writer = new StreamWriter(buffer_stream, Utf8WithoutBom, 1024, leaveOpen: true))
                {
                    JsonHelper.WriteJsonValue(writer, data);
                }
                
                // Length counts bytes after UTF-8 encoding, which is what Content-Length requires,
                // not characters.
                content_length = (int)buffer_stream.Length;
                header = SerializeHeader(content_length);
                
                _outputStream.Write(header, 0, header.Length);
                // GetBuffer exposes the whole backing array, which can be longer than the data, so
                // the write is bounded by content_length.
                _outputStream.Write(buffer_stream.GetBuffer(), 0, content_length);

                // Flushing makes the complete frame reach the client now instead of waiting in
                // stream buffers.
                _outputStream.Flush();
            }
        }
    }
}
