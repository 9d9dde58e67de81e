/*
 * Tests the DBGp proxy registration handler built by ServerProcess against a TCP listener in the
 * same process that plays the proxy. Each test starts ServeAsync before it calls Register or
 * Unregister on a pool thread, so the listener is already waiting for a connection when the
 * handler connects. The test then awaits the served task, so the recorded command and the replies
 * are complete before it asserts. Other tests cover failure replies, replies that are not XML, a
 * closed port, an empty host, and reading the /vspid: argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using PHP.Debugger.Server;
using Xunit;

namespace Renvilia.Tests.Server
{
    public class DBGpProxyRegistrationTests
    {
        /// <summary>
        /// A DBGp proxy on 127.0.0.1 with an ephemeral port: answers each command connection with
        /// the given replies (each NUL-terminated) and records the command it read.
        /// </summary>
        sealed class FakeProxy : IDisposable
        {
            /// <summary>
            /// Port 0 lets the operating system pick a free loopback port, which Port reads back
            /// from the bound endpoint.
            /// </summary>
            readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            public readonly List<string> Commands = new List<string>();

            /// <summary>
            /// The listener starts in the constructor, so Port is valid and a client can connect
            /// even before ServeAsync begins accepting.
            /// </summary>
            public FakeProxy() => _listener.Start();

            public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

            /// <summary>
            /// Each call accepts exactly one connection and reads one command, so every Register or
            /// Unregister call needs its own ServeAsync call.
            /// </summary>
            public async Task ServeAsync(params string[] replies)
            {
                using (var client = await _listener.AcceptTcpClientAsync())
                using (var stream = client.GetStream())
                {
                    var command = new MemoryStream();
                    int b;
                    // ReadByte returns 0 for the NUL terminator and -1 at the end of the stream,
                    // and the loop stops on either one.
                    while ((b = stream.ReadByte()) > 0)
                        command.WriteByte((byte)b);
                    Commands.Add(Encoding.UTF8.GetString(command.ToArray()));

                    foreach (var reply in replies)
                    {
                        // Each reply gets its own NUL, so a length prefix and the XML after it
                        // arrive as two separate NUL-terminated pieces.
                        var bytes = Encoding.UTF8.GetBytes(reply + "\0");
                        await stream.WriteAsync(bytes, 0, bytes.Length);
                    }
                }
            }

            /// <summary>
            /// Stopping the listener closes the port, which the test with no listening proxy relies
            /// on.
            /// </summary>
            public void Dispose() => _listener.Stop();
        }

        const string InitOk = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><proxyinit success=\"1\" idekey=\"abc\" address=\"127.0.0.1\" port=\"9000\"/>";

        [Fact]
        public async Task RegisterSendsProxyInitAndUnregisterSendsProxyStop()
        {
            using var proxy = new FakeProxy();
            var handler = ServerProcess.CreateDBGpProxyObject("127.0.0.1", proxy.Port, "abc", 9000);

            var served = proxy.ServeAsync(InitOk);
            // Register blocks, so it runs on a pool thread while the fake proxy accepts the
            // connection and replies.
            await Task.Run(handler.Register);
            await served;

            served = proxy.ServeAsync("<?xml version=\"1.0\" encoding=\"UTF-8\"?><proxystop success=\"1\" idekey=\"abc\"/>");
            await Task.Run(handler.Unregister);
            await served;

            // One command is recorded per connection, in order, which shows that registering and
            // unregistering each open a new connection.
            Assert.Equal(new[] { "proxyinit -k abc -p 9000 -m 1", "proxystop -k abc" }, proxy.Commands);
        }

        [Fact]
        public async Task ReplyPrefixedWithItsLengthIsAccepted()
        {
            using var proxy = new FakeProxy();
            var handler = ServerProcess.CreateDBGpProxyObject("127.0.0.1", proxy.Port, "abc", 9000);

            // The byte count of the XML is sent first as decimal text, so the handler has to skip
            // a numeric piece before the XML reply.
            var served = proxy.ServeAsync(Encoding.UTF8.GetByteCount(InitOk).ToString(), InitOk);
            await Task.Run(handler.Register);
            await served;

            Assert.Equal("proxyinit -k abc -p 9000 -m 1", Assert.Single(proxy.Commands));
        }

        [Fact]
        public async Task FailureReplyFailsTheRegistration()
        {
            using var proxy = new FakeProxy();
            var handler = ServerProcess.CreateDBGpProxyObject("127.0.0.1", proxy.Port, "abc", 9000);

            var served = proxy.ServeAsync("<?xml version=\"1.0\" encoding=\"UTF-8\"?><proxyinit success=\"0\"><error id=\"1\"><message>key in use</message></error></proxyinit>");
            // A reply with success="0" must surface as InvalidOperationException, and its message
            // must carry the proxy's error text.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Task.Run(handler.Register));
            await served;

            Assert.Contains("key in use", ex.Message);
        }

        [Fact]
        public async Task ReplyThatIsNotXmlFailsTheRegistration()
        {
            using var proxy = new FakeProxy();
            var handler = ServerProcess.CreateDBGpProxyObject("127.0.0.1", proxy.Port, "abc", 9000);

            var served = proxy.ServeAsync("not a dbgp reply");
            // ThrowsAnyAsync also accepts types derived from XmlException.
            await Assert.ThrowsAnyAsync<System.Xml.XmlException>(() => Task.Run(handler.Register));
            await served;
        }

        [Fact]
        public async Task NoProxyListeningFailsTheRegistration()
        {
            int port;
            using (var probe = new FakeProxy())
                port = probe.Port;   // closed again, nothing listens there now

            var handler = ServerProcess.CreateDBGpProxyObject("127.0.0.1", port, "abc", 9000);
            // The refused connection surfaces as SocketException and is not wrapped.
            await Assert.ThrowsAsync<SocketException>(() => Task.Run(handler.Register));
        }

        [Fact]
        public void MissingProxyHostIsRejected()
        {
            // An empty host fails straight away in Register, on the test thread, before any
            // connection is attempted.
            var handler = ServerProcess.CreateDBGpProxyObject("", 9001, "abc", 9000);
            Assert.Throws<InvalidOperationException>(() => handler.Register());
        }

        [Fact]
        public void VSProcessIdIsTakenFromTheVspidArgument()
        {
            Assert.Equal(1234, ServerProcess.GetVSProcessIdFromArgs(new[] { "/xdebugport:9003", "/vspid:1234" }));
            Assert.Equal(0, ServerProcess.GetVSProcessIdFromArgs(new[] { "/xdebugport:9003" }));
            // The argument name is matched case-sensitively, and a missing argument gives 0.
            Assert.Equal(0, ServerProcess.GetVSProcessIdFromArgs(new[] { "/VSPID:1234" }));
            // An empty value after the colon is not treated as missing. It fails as a number
            // format error.
            Assert.Throws<FormatException>(() => ServerProcess.GetVSProcessIdFromArgs(new[] { "/vspid:" }));
        }
    }
}
