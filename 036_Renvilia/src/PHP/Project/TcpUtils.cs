using System;
using System.Linq;
using System.Net.Sockets;
using System.Net;

namespace PHP.Project
{
    /// <summary>
    /// Helper functions for dealing with TCP sockets.
    /// </summary>
    internal static class TcpUtils
    {
        // Port 0 can not be used.
        const int MinPort = 1025;

        /// <summary>
        /// Returns an unused TCP port based on a hashed seed value. The first round extracts
        /// a pseudo random port, the second round uses 0 (any available port).
        /// </summary>
        public static int GetAvailablePort(string seed)
        {
            if (seed == null) throw new ArgumentNullException("seed");
            int hashRange = 65536 - MinPort;
            // The cast to uint keeps a negative hash from making a negative remainder, so the port
            // always falls in 1025..65535.
            int port = (int)((uint)seed.GetHashCode() % (uint)hashRange) + MinPort;
            // The seeded port is kept only if the bind returns that same port; a failed bind gives
            // -1 and falls through.
            if (GetAvailablePort(port) == port) return port;
            // Port 0 lets the system choose any free port.
            return GetAvailablePort(0);
        }

        /// <summary>
        /// Returns an available port. Socket is properly closed and released.
        /// </summary>
        /// <param name="port">Port number, use 0 for any port number.</param>
        /// <returns>Port number</returns>
        public static int GetAvailablePort(int port = 0)
        {
            try
            {
                // Bind to the provided port, otherwise use 0 to use any 
                // available port.
                using (var sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    var inActive = new IPEndPoint(IPAddress.Any, port);
                    // The socket is released when the using block ends, so the port is only known
                    // free at this moment.
                    sock.Bind(inActive);
                    return ((IPEndPoint)sock.LocalEndPoint).Port;
                }
            }
            // following exceptions can occur:
            // - SecurityException (no permission)
            // - ArgumentNullException (any parameter is null)
            // - SocketException (use SocketException.ErrorCode for specific info)
            // - ObjectDisposedException (socket has been closed)
            catch (SocketException)
            {
                // Occurs when the port is in use.
            }

            // Only a SocketException gives -1; other exceptions reach the caller.
            return -1; // not found
        }
    }
}
