using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using PHP.VisualStudio.Debugger.XDebug;

namespace PHP.VisualStudio.Debugger
{
    /// <summary>
    /// Receives the Xdebug connections the debugger server (PHP.Debugger.Server) accepts: the
    /// server connects to <see cref="ListenerPort"/> on the loopback and sends the serialized
    /// SocketInformation of the engine socket. The init packet read from that socket picks the
    /// registered process by its IDE key.
    /// </summary>
    internal static class DebugConnectionListener
    {
        private static readonly object s_lock = new object();
        private static readonly List<BaseProcess> s_processes = new List<BaseProcess>();
        private static Socket s_listener;

        /// <summary>
        /// The loopback port the server hands connections to; the listener starts on first use.
        /// </summary>
        public static int ListenerPort
        {
            get
            {
                lock (s_lock)
                {
                    if (s_listener == null)
                    {
                        var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                        listener.Listen(16);
                        s_listener = listener;
                        listener.BeginAccept(AcceptCallback, listener);
                    }
                    return ((IPEndPoint)s_listener.LocalEndPoint).Port;
                }
            }
        }

        public static void RegisterProcess(BaseProcess process)
        {
            lock (s_lock)
            {
                if (!s_processes.Contains(process))
                {
                    s_processes.Add(process);
                }
            }
        }

        /// <summary>
        /// A process that was not listening was never registered, so nothing is removed for it.
        /// </summary>
        public static void UnregisterProcess(BaseProcess process, bool isListening)
        {
            if (!isListening)
            {
                return;
            }
            lock (s_lock)
            {
                s_processes.Remove(process);
            }
        }

        private static void AcceptCallback(IAsyncResult ar)
        {
            var listener = (Socket)ar.AsyncState;
            Socket server;
            try
            {
                server = listener.EndAccept(ar);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            listener.BeginAccept(AcceptCallback, listener);
            Task.Run(() => HandleConnection(server));
        }

        private static void HandleConnection(Socket server)
        {
            Socket socket = null;
            try
            {
                SocketInformation info;
                using (var stream = new NetworkStream(server, ownsSocket: true))
                {
                    info = (SocketInformation)new BinaryFormatter().Deserialize(stream);
                }
                socket = new Socket(info);

                if (!(socket.ReadMessage() is InitMessage init))
                {
                    throw new XDebugException("The first message of Xdebug is not an init packet.");
                }

                var process = FindProcess(init.IdeKey);
                if (process == null)
                {
                    Utils.NotifyUser("No debug session waits for Xdebug IDE key '{0}'.", init.IdeKey);
                    socket.Close();
                    return;
                }
                if (!process.Connected(init.AppId, init.FileUri, init.PHPVersion, socket))
                {
                    socket.Close();
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is XDebugException || e is FormatException || e is System.Runtime.Serialization.SerializationException)
            {
                socket?.Close();
                Utils.NotifyUser("Xdebug connection failed: {0}", e.Message);
            }
        }

        /// <summary>
        /// The last registered process with the IDE key (compared without case); a process with
        /// no key takes any connection.
        /// </summary>
        private static BaseProcess FindProcess(string ideKey)
        {
            lock (s_lock)
            {
                for (int i = s_processes.Count - 1; i >= 0; i--)
                {
                    var key = s_processes[i].GetIdeKey();
                    if (string.IsNullOrEmpty(key) || string.Equals(key, ideKey, StringComparison.OrdinalIgnoreCase))
                    {
                        return s_processes[i];
                    }
                }
                return null;
            }
        }
    }
}
