/*
 * Exception for Xdebug protocol and parsing failures, optionally carrying the SocketError from a
 * failed receive.
 */
using System;
using System.Net.Sockets;

namespace PHP.VisualStudio.Debugger.XDebug
{
    internal class XDebugException : Exception
    {
        public SocketError? SocketError { get; }

        public XDebugException()
        {
        }

        public XDebugException(string message, SocketError? socketError = null)
             :base(message)
        {
            SocketError = socketError;
        }
    }
}
