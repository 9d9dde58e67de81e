/*
 * Drives a language server over JSON-RPC with Content-Length framing for tests. The constructor
 * lays out a temporary workspace, starts the server with redirected streams and completes the
 * initialize handshake before returning. A background thread reads every incoming message.
 * Responses complete the waiting request by id through _pending, while server notifications and
 * requests are appended to _seen, where WaitFor finds them. The test thread sends, and so does the
 * reader thread when it answers server requests, so both share one lock on the input stream.
 * Dispose asks the server to shut down, kills it if that fails, and deletes the workspace.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Renvilia.Tests.LanguageServer
{
    /// <summary>
    /// Runs the language server program (042) as a child process and talks LSP to it over its standard streams.
    /// </summary>
    public sealed class LspClient : IDisposable
    {
        readonly Process _process;
        readonly Stream _input;
        /// <summary>
        /// Requests still waiting for an answer, keyed by the numeric id sent; the reader thread
        /// removes an entry and completes it when the matching response arrives.
        /// </summary>
        readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
        /// <summary>
        /// Every server message that carries a method, in arrival order and never removed; the list
        /// is also the lock and monitor that WaitFor sleeps on and ReadLoop pulses.
        /// </summary>
        readonly List<JsonElement> _seen = new();
        /// <summary>
        /// Last request id used; Call increments before use, so the first request gets 1.
        /// </summary>
        int _nextId;

        public string Root { get; }

        /// <summary>
        /// The server assembly is expected beside the test assembly's output and is started through
        /// the dotnet host.
        /// </summary>
        public static string ServerDll => Path.Combine(AppContext.BaseDirectory, "Renvilia.PHP.LanguageServer.dll");

        /// <summary>Writes <paramref name="files"/> into a new workspace folder, starts the server and initializes it on the folder.</summary>
        public LspClient(IDictionary<string, string> files, string arguments = "")
        {
            // A GUID in "N" format (32 hex digits, no hyphens) gives each client its own workspace
            // folder under the temp path.
            Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lsp-" + Guid.NewGuid().ToString("N"))).FullName;
            foreach (var (name, text) in files)
            {
                // Keys are paths relative to the workspace and may name subfolders, so each file's
                // parent folder is created first.
                var path = Path.Combine(Root, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text);
            }

            // The DLL path is quoted so a path with spaces stays one argument; extra arguments are
            // appended as given.
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{ServerDll}\" {arguments}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            // Standard error is redirected and read but discarded, so the server cannot block
            // writing to a full error pipe.
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginErrorReadLine();
            // The raw byte stream is used because Content-Length counts UTF-8 bytes, not
            // characters.
            _input = _process.StandardInput.BaseStream;
            // A background thread does not keep the test process alive if the server never closes
            // its output.
            new Thread(ReadLoop) { IsBackground = true }.Start();

            // Uri("") combines to Root itself, so the workspace root serves as both rootUri and
            // the single workspace folder.
            Initialize = Request("initialize", new
            {
                processId = Environment.ProcessId,
                rootUri = Uri(""),
                capabilities = new { },
                workspaceFolders = new[] { new { uri = Uri(""), name = "ws" } },
            });
            Notify("initialized", new { });
            // Blocks until the server logs that indexing finished, so tests start on an indexed
            // workspace; otherwise it throws TimeoutException after 60 seconds.
            WaitFor("window/logMessage", p => p.GetProperty("message").GetString() == "Indexing done.");
        }

        public JsonElement Initialize { get; }

        public string Uri(string relative) => new Uri(Path.Combine(Root, relative)).AbsoluteUri;

        /// <summary>
        /// Like Call, but fails the test when the response holds an error, and returns only its
        /// result.
        /// </summary>
        public JsonElement Request(string method, object parameters, int timeoutSeconds = 60)
        {
            var response = Call(method, parameters, timeoutSeconds);
            Assert.False(response.TryGetProperty("error", out var error), method + " answered " + error);
            return response.GetProperty("result");
        }

        /// <summary>Sends a request and gives the whole response, a result or an error.</summary>
        public JsonElement Call(string method, object parameters, int timeoutSeconds = 60)
        {
            var id = Interlocked.Increment(ref _nextId);
            // Completing the task does not run continuations inline on the reader thread, which
            // must keep reading.
            var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before sending, so a response that arrives at once still finds its entry.
            _pending[id] = tcs;
            Send(new { jsonrpc = "2.0", id, method, @params = parameters });
            Assert.True(tcs.Task.Wait(TimeSpan.FromSeconds(timeoutSeconds)), method + " got no answer");
            return tcs.Task.Result;
        }

        /// <summary>Reads until <paramref name="done"/> holds or 30 seconds pass: the server indexes and analyses in the background.</summary>
        public static T Wait<T>(Func<T> read, Func<T, bool> done)
        {
            T value = default;
            // Polls every 250 ms. After 30 seconds it returns the last value read even if done
            // never held, so the caller must check it.
            for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; Thread.Sleep(250))
            {
                value = read();
                if (done(value)) break;
            }

            return value;
        }

        public void Notify(string method, object parameters) => Send(new { jsonrpc = "2.0", method, @params = parameters });

        /// <summary>Opens a document of the workspace with its text on disk.</summary>
        public void Open(string relative, string text = null)
        {
            text ??= File.ReadAllText(Path.Combine(Root, relative));
            Notify("textDocument/didOpen", new { textDocument = new { uri = Uri(relative), languageId = "php", version = 1, text } });
        }

        /// <summary>Waits for a notification of the given method that matches <paramref name="match"/>; one that came earlier counts.</summary>
        public JsonElement WaitFor(string method, Func<JsonElement, bool> match = null, int timeoutSeconds = 60)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            // The lock keeps ReadLoop from adding while the list is scanned; Monitor.Wait releases
            // it while sleeping.
            lock (_seen)
            {
                // checkedCount carries over between wake-ups, so each message is tested once.
                // Messages that arrived before the call count too, and one message can satisfy
                // later calls again.
                for (int checkedCount = 0; ; )
                {
                    for (; checkedCount < _seen.Count; checkedCount++)
                    {
                        if (IsMatch(_seen[checkedCount], method, match)) return _seen[checkedCount].GetProperty("params");
                    }

                    var left = deadline - DateTime.UtcNow;
                    // Wakes on each PulseAll from ReadLoop; when the remaining time runs out with
                    // no match, the TimeoutException names the method.
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_seen, left)) throw new TimeoutException("no " + method);
                }
            }
        }

        /// <summary>
        /// Only messages with a method are stored, so GetProperty("method") finds one; a null match
        /// accepts any params.
        /// </summary>
        static bool IsMatch(JsonElement n, string method, Func<JsonElement, bool> match)
            => n.GetProperty("method").GetString() == method && (match == null || match(n.GetProperty("params")));

        void Send(object message)
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(message);
            // The header gives the body length in bytes and ends with an empty line, e.g. a
            // 57-byte body gets "Content-Length: 57" followed by CRLF CRLF.
            var header = Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n");
            // Header and body are written under one lock so a send from the other thread cannot
            // land between them.
            lock (_input)
            {
                _input.Write(header);
                _input.Write(body);
                _input.Flush();
            }
        }

        void ReadLoop()
        {
            var output = _process.StandardOutput.BaseStream;
            // Closing or killing the process ends reads with IOException or
            // ObjectDisposedException, which simply stop the thread.
            try
            {
                while (true)
                {
                    int length = -1;
                    string line;
                    // Header lines run until the empty line; null means the stream ended, which
                    // ends the loop.
                    while ((line = ReadLine(output)) != "")
                    {
                        if (line == null) return;
                        // "Content-Length:" is 15 characters, so the rest is the number, e.g.
                        // "Content-Length: 42" gives 42; other headers are ignored.
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.Substring(15).Trim());
                    }

                    var body = new byte[length];
                    // Read may return fewer bytes than asked, so it loops until the whole body is
                    // in; a return of 0 or less means end of stream.
                    for (int read = 0; read < length;)
                    {
                        var n = output.Read(body, read, length - read);
                        if (n <= 0) return;
                        read += n;
                    }

                    // Clone makes the element independent of its JsonDocument, so it can be kept
                    // in _seen or handed to a waiting request.
                    var message = JsonDocument.Parse(body).RootElement.Clone();
                    if (message.TryGetProperty("method", out _))
                    {
                        // A message with both method and id is a request the server waits on; its
                        // raw id is echoed back whether it is a number or a string.
                        if (message.TryGetProperty("id", out var requestId))
                        {
                            // a request from the server (configuration, registration, ...): answer it empty
                            Send(new { jsonrpc = "2.0", id = JsonNode.Parse(requestId.GetRawText()), result = (object)null });
                        }

                        lock (_seen)
                        {
                            _seen.Add(message);
                            Monitor.PulseAll(_seen);
                        }
                    }
                    else if (message.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number && _pending.TryRemove(id.GetInt32(), out var tcs))
                    {
                        tcs.TrySetResult(message);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Reads one byte at a time so nothing past the header is buffered away from the body read;
        /// each byte becomes one character, which suits ASCII headers. Returns null at end of
        /// stream and drops any partial line.
        /// </summary>
        static string ReadLine(Stream stream)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                if (b == '\n') return sb.ToString().TrimEnd('\r');
                sb.Append((char)b);
            }

            return null;
        }

        public void Dispose()
        {
            try
            {
                // A graceful shutdown is tried first; if the server still runs afterwards, its
                // whole process tree is killed.
                if (!_process.HasExited && !ExitedAfterShutdown()) _process.Kill(true);
            }
            catch (Exception)
            {
                // A shutdown that throws, such as a failed assertion or a timeout inside Request,
                // also ends in a kill.
                if (!_process.HasExited) _process.Kill(true);
            }

            _process.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        /// <summary>Whether the process ended; shutdown followed by exit should end it.</summary>
        public bool ExitedAfterShutdown()
        {
            // Exit is sent only after the shutdown response; the process then gets 10 seconds to
            // end.
            Request("shutdown", null, 10);
            Notify("exit", null);
            return _process.WaitForExit(10000);
        }
    }
}
