using System;
using System.Net;
using System.Net.Sockets;

namespace PHP.VisualStudio.Configuration
{
    /// <summary>
    /// Free TCP ports for the servers of the environments (the built-in web server, IIS Express).
    /// </summary>
    public static class TcpUtils
    {
        // ports below are reserved
        const int MinPort = 1025;

        /// <summary>
        /// A free port derived from <paramref name="seed"/>, so a project gets the same port each
        /// time while it is free; otherwise any free port.
        /// </summary>
        public static int GetAvailablePort(string seed)
        {
            if (seed == null) throw new ArgumentNullException(nameof(seed));

            int port = (int)((uint)StableHash(seed) % (uint)(65536 - MinPort)) + MinPort;
            return GetAvailablePort(port) == port ? port : GetAvailablePort(0);
        }

        /// <summary>
        /// Binds <paramref name="port"/> (0: any port) and releases it.
        /// </summary>
        /// <returns>The bound port, or -1 if it is in use.</returns>
        public static int GetAvailablePort(int port = 0)
        {
            try
            {
                using (var sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    sock.Bind(new IPEndPoint(IPAddress.Any, port));
                    return ((IPEndPoint)sock.LocalEndPoint).Port;
                }
            }
            catch (SocketException)
            {
                return -1;
            }
        }

        /// <summary>
        /// FNV-1a of the text, the same in every process (unlike <see cref="string.GetHashCode"/> on newer runtimes).
        /// </summary>
        static int StableHash(string text)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (var ch in text)
                {
                    hash = (hash ^ ch) * 16777619;
                }

                return (int)hash;
            }
        }
    }
}
