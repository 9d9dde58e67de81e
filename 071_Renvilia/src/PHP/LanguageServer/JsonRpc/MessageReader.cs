using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Renvilia.PHP.LanguageServer.JsonRpc
{
    /// <summary>
    /// Reads Content-Length framed JSON-RPC requests on a pool thread and queues them for the
    /// caller to take.
    /// </summary>
    sealed class MessageReader : IDisposable
    {
        readonly Stream _stream;
        readonly MessageWriter _writer;
        bool _disposed;
        readonly bool _log;

        /// <summary>
        /// Queue of readed requests.
        /// </summary>
        readonly Queue<RpcRequest> _requests = new Queue<RpcRequest>();
        /// <summary>Indicates a new request arrived.</summary>
        readonly AutoResetEvent _hasreqEvent = new AutoResetEvent(false);

        /// <summary>
        /// Starts new thread and fills the request queue.
        /// Thread ends on disposal.
        /// </summary>
        /// <param name="inputStream">Input stream to receive requests from. Should be opened all the time.</param>
        /// <param name="writer">Writer.</param>
        /// <param name="log">Whether to write debug output.</param>
        public MessageReader(Stream inputStream, MessageWriter writer, bool log)
        {
            _stream = inputStream;
            _writer = writer;
            _log = log;

            // start message thread:
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.CurrentThread.Priority = ThreadPriority.AboveNormal; // boost for smoother responses

                // A request that fails to read or parse is dropped and reading goes on; the loop
                // ends after disposal or at end of input.
                while (!_disposed)
                {
                    try
                    {
                        var req = ReadRequest();
                        lock (_requests) { _requests.Enqueue(req); }
                        _hasreqEvent.Set();
                    }
                    catch (OperationCanceledException)
                    {
                        break; // end of input
                    }
                    catch
                    {
                    }
                }
            });
        }

        /// <summary>
        /// Read without the lock, so the count may already be stale when the caller acts on it.
        /// </summary>
        public bool HasRequest => _requests.Count != 0;

        /// <summary>
        /// Waits for a new request for at least given amount of miliseconds.
        /// </summary>
        /// <returns>Next request. Could be <c>null</c>.</returns>
        public RpcRequest WaitForRequest(int mstimeout = 0)
        {
            // lock request queue:
            lock (_requests)
            {
                // Requests already queued are returned at once, without waiting on the event.
                if (_requests.TryDequeue(out var req))
                {
                    return req;
                }
            }

            // wait for a new one up to milliseconds:
            if (mstimeout > 0 && _hasreqEvent.WaitOne(mstimeout))
            {
                _hasreqEvent.Reset();
                return WaitForRequest(0);
            }

            // nope
            return null;
        }

        #region Sockets

        /// <summary>
        /// Reads a single request.
        /// Blocks the thread.
        /// </summary>
        private RpcRequest ReadRequest()
        {
            // A missing Content-Length header yields -1, which is rejected here like a zero
            // length.
            int length = ReadHeader();
            if (length <= 0)
                throw new InvalidDataException(String.Format("Unexpected Content-Length: {0}", length));

            // The length counts bytes, not characters, so the body is read in full before UTF-8
            // decoding.
            string json = Encoding.UTF8.GetString(ReadBytes(length));
            if (_log) { _writer.WriteMessage("\nReceived: " + json); }
            return JsonConvert.DeserializeObject<RpcRequest>(json);
        }

        private int ReadByte()
        {
            return _stream.ReadByte();
        }

        private byte[] ReadBytes(int count)
        {
            var bytes = new byte[count];
            for (var i = 0; i < bytes.Length; i++)
            {
                var @byte = ReadByte();
                if (@byte < 0)
                {
                    throw new OperationCanceledException("EOF");
                }
                else
                {
                    bytes[i] = (byte)@byte;
                }
            }
            return bytes;
        }

        /// <summary>
        /// Carriage returns are dropped, so lines ending in CRLF or LF both work; each byte is
        /// taken as one character.
        /// </summary>
        private string ReadAsciiLine()
        {
            var buffer = new StringBuilder(16);
            while (true)
            {
                var @byte = ReadByte();
                if (@byte == '\r')
                {
                    continue;
                }
                else if (@byte == '\n')
                {
                    // End of line
                    break;
                }
                else if (@byte < 0)
                {
                    throw new OperationCanceledException("EOF");
                }
                else
                {
                    buffer.Append((char)@byte);
                }
            }
            return buffer.ToString();
        }

        private int ReadHeader()
        {
            int contentLength = -1;
            string line;
            while (!string.IsNullOrEmpty(line = ReadAsciiLine())) // Headers are terminated with an empty line
            {
                int colonIndex = line.IndexOf(':');
                // Lines with no key before the colon or nothing after it are ignored; a
                // non-numeric length throws from int.Parse.
                if (colonIndex > 0 && colonIndex < line.Length - 1)
                {
                    var key = line.Remove(colonIndex).Trim();
                    var value = line.Substring(colonIndex + 1).Trim();
                    if (key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        contentLength = int.Parse(value);
                }
            }
            return contentLength;
        }
        #endregion

        public void Dispose()
        {
            // The reader thread sees this only after its current blocking read returns.
            _disposed = true;
        }
    }
}
