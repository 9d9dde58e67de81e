/*
 * Registers and unregisters this server with a DBGp proxy. Each command opens a fresh TCP
 * connection to the proxy and sends the NUL-terminated command text. It then reads one
 * NUL-terminated XML reply, skipping a leading length field when the proxy sends one, and parses
 * it into a DBGpResponse; the connection is shut down after every command. Register sends
 * proxyinit with the IDE key, the forwarding port and the multi-session flag, and raises when the
 * reply lacks success; Unregister sends proxystop. Connecting and each blocking read wait at most
 * PROXY_TIMEOUT milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace PHP.Debugger.Server
{
    class DBGpProxyHandler : IProxyHandler
    {
        /// <summary>
        /// Within this class Encoding.GetBytes binds to this property, so commands go out as UTF-8.
        /// </summary>
        private static Encoding Encoding
        {
            get
            {
                return Encoding.UTF8;
            }
        }

        private readonly bool MultipleDebuggerSessions;
        private readonly string IdeKey;
        private readonly int IdePort;
        private readonly string ProxyHost;
        private readonly int ProxyPort;

        private const int DEFAULT_PROXY_PORT = 9001;
        /// <summary>
        /// Milliseconds allowed for connecting to the proxy and for each blocking read of its
        /// reply.
        /// </summary>
        private const int PROXY_TIMEOUT = 5000;

        public DBGpProxyHandler(string proxyHost, int proxyPort, string ideKey, int idePort, bool multipleDebuggerSessions)
        {
            this.ProxyHost = proxyHost;
            this.ProxyPort = proxyPort;
            this.IdeKey = ideKey;
            this.IdePort = idePort;
            MultipleDebuggerSessions = multipleDebuggerSessions;
        }

        /// <summary>
        /// Sends a DBGp command.
        /// </summary>
        private DBGpResponse sendCommand(string command)
        {
            if (string.IsNullOrEmpty(ProxyHost))
                throw new InvalidOperationException(ProxyHost + " is not defined.");

            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                try
                {
                    // Waiting on the BeginConnect handle bounds the connect by PROXY_TIMEOUT; a
                    // false result means the wait ran out, which is reported as a TimedOut socket
                    // error.
                    Func<string, int, bool> connect = (host, port) => 
                        socket.BeginConnect(host, port, null, null).AsyncWaitHandle.WaitOne(PROXY_TIMEOUT);

                    if (!connect(ProxyHost, ProxyPort))
                        throw new SocketException((int)SocketError.TimedOut);

                    // The appended NUL byte ends the command, as DBGp frames commands.
                    socket.Send(Encoding.GetBytes(command + "\0"));

                    return ReadResponse(socket);
                }
                finally
                {
                    // Shutdown is guarded because it throws on a socket that never connected, such
                    // as after the connect timeout.
                    if (socket.Connected)
                        socket.Shutdown(SocketShutdown.Both);
                }
            }
        }

        public void Register()
        {
            var multiSession = this.MultipleDebuggerSessions ? "1" : "0";
            // For example key K, port 9003 and multiple sessions give "proxyinit -k K -p 9003 -m
            // 1"; -p carries the idePort given to the constructor.
            var command = string.Format("proxyinit -k {0} -p {1} -m {2}", this.IdeKey, this.IdePort, multiSession);
            var response = sendCommand(command);
            // A reply whose success attribute is missing or not "1"/"true" raises; ErrorMessage
            // may be null, leaving only the prefix in the message.
            if (!response.Success)
                throw new InvalidOperationException("proxyinit failed: " + response.ErrorMessage);
        }

        public void Unregister()
        {
            // The reply is parsed but Success is not checked, so a rejected proxystop does not
            // raise; connection, timeout and XML errors still throw.
            sendCommand("proxystop -k " + this.IdeKey);
        }

        /// <summary>
        /// Tries to read a line. A line is terminated with NULL character.
        /// </summary>
        private bool TryReadLine(Stream stream, out List<byte> line)
        {
            // Reads byte by byte until a NUL or end of stream, dropping the NUL itself; returns
            // false only when the stream ended before any byte. A read timeout surfaces as an
            // IOException from ReadByte.
            line = new List<byte>();
            bool anyRead = false;

            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    break;
                anyRead = true;

                if (b == '\0')
                    break;

                line.Add((byte)b);
            }

            return anyRead;
        }

        private DBGpResponse ReadResponse(Socket socket)
        {
            // The stream does not own the socket, so disposing it leaves the socket open for the
            // shutdown in sendCommand.
            using (var stream = new NetworkStream(socket))
            {
                stream.ReadTimeout = PROXY_TIMEOUT;

                List<byte> line;
                // A reply may arrive as a length field and the XML, each NUL-terminated, e.g. "38"
                // then "<proxyinit .../>". The first line counts as the length when it is under 16
                // bytes and all digits; an empty first line also passes that test, so a second
                // read follows.
                TryReadLine(stream, out line);

                // compatibility with DBGp proxy that appends the length before the actual xml length
                if (line.Count < 16 && line.All(b => char.IsDigit((char)b)))   // response len is < 16
                    TryReadLine(stream, out line);    // read the actual response xml

                // The collected bytes are parsed as one XML document; an empty or partial reply
                // makes XDocument.Load throw.
                return new DBGpResponse(new MemoryStream(line.ToArray()));
            }
        }

        class DBGpResponse
        {
            private readonly XDocument _xdoc;

            public DBGpResponse(Stream stream)
            {
                // Every property below reads from the root element of this document.
                _xdoc = XDocument.Load(stream);
            }

            public bool Success
            {
                get
                {
                    // DBGp proxies answer success="1"; "true" is also accepted, ignoring case.
                    var success = getRootAttribute("success");
                    return success == "1" || string.Equals(success, "true", StringComparison.InvariantCultureIgnoreCase);
                }
            }

            public string IdeKey
            {
                get
                {
                    return getRootAttribute("idekey");
                }
            }

            public string Address
            {
                get
                {
                    return getRootAttribute("address");
                }
            }

            public string Port
            {
                get
                {
                    return getRootAttribute("port");
                }
            }

            /// <summary>
            /// Gets text of root/error/message element in the response, or <B>null</B> if the element is not present.
            /// </summary>
            public string ErrorMessage
            {
                get
                {
                    return _xdoc.Root.Element("error")?.Element("message")?.Value;
                }
            }

            private string getRootAttribute(string attributeName)
            {
                var attr = _xdoc.Root.Attribute(attributeName);
                // A missing attribute gives null, which Success treats as failure.
                return attr == null ? null : attr.Value;
            }
        }
    }
}
