using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Renvilia.VisualStudio.ProjectSystem.IISSettings
{
    /// <summary>
    /// Free TCP ports of this machine, as the system hands them out for port 0.
    /// </summary>
    [Export(typeof(ISocketUtilities))]
    internal class SocketUtilities : ISocketUtilities
    {
        public int GetNextAvailablePort()
        {
            return GetNextAvailablePorts(1)[0];
        }

        /// <summary>
        /// The sockets stay bound until all ports are taken, so the ports are distinct.
        /// </summary>
        public int[] GetNextAvailablePorts(int countOfPorts)
        {
            var sockets = new List<Socket>();
            var ports = new int[countOfPorts];
            try
            {
                for (int i = 0; i < countOfPorts; i++)
                {
                    var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    sockets.Add(socket);
                    socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                    ports[i] = ((IPEndPoint)socket.LocalEndPoint).Port;
                }
            }
            finally
            {
                foreach (var socket in sockets)
                {
                    socket.Dispose();
                }
            }

            return ports;
        }

        /// <summary>
        /// Whether nothing listens on the port now.
        /// </summary>
        internal static bool IsPortFree(int port)
        {
            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// SSL ports of the lightweight web server: its development certificate is bound to the ports
    /// 44300 to 44399, so the port is taken from that range.
    /// </summary>
    [Export(typeof(ISSLPortProvider))]
    internal class SSLPortProvider : ISSLPortProvider
    {
        private const int FirstSSLPort = 44300;
        private const int LastSSLPort = 44399;

        /// <summary>
        /// The port of <paramref name="applicationUrl"/> when it is already an https URL on a port of
        /// the range; otherwise the first free port of the range, or 0 when none is free.
        /// </summary>
        public Task<int> GetAvailableSSLPortAsync(string applicationUrl)
        {
            return Task.Run(() =>
            {
                if (System.Uri.TryCreate(applicationUrl, System.UriKind.Absolute, out var uri) &&
                    uri.Scheme == System.Uri.UriSchemeHttps && uri.Port >= FirstSSLPort && uri.Port <= LastSSLPort)
                {
                    return uri.Port;
                }

                for (int port = FirstSSLPort; port <= LastSSLPort; port++)
                {
                    if (SocketUtilities.IsPortFree(port))
                    {
                        return port;
                    }
                }

                return 0;
            });
        }
    }
}
