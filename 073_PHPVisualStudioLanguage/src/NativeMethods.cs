using System;
using System.Runtime.InteropServices;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// Win32 declarations the option pages use.
    /// </summary>
    internal static class NativeMethods
    {
        public const int TV_FIRST = 0x1100;
        /// <summary><c>TVM_SETITEMW</c>.</summary>
        public const int TVM_SETITEM = TV_FIRST + 63;
        public const int TVIF_STATE = 0x0008;
        public const int TVIS_STATEIMAGEMASK = 0xF000;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct TVITEM
        {
            public int mask;
            public IntPtr hItem;
            public int state;
            public int stateMask;
            public IntPtr pszText;
            public int cchTextMax;
            public int iImage;
            public int iSelectedImage;
            public int cChildren;
            public IntPtr lParam;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref TVITEM lParam);
    }

    /// <summary>
    /// Connects an event sink to a COM connection point for as long as the cookie is not disposed.
    /// </summary>
    internal sealed class ConnectionPointCookie : IDisposable
    {
        Microsoft.VisualStudio.OLE.Interop.IConnectionPoint _connectionPoint;
        uint _cookie;

        /// <summary>
        /// Advises <paramref name="sink"/> to the connection point of <paramref name="eventInterface"/> on <paramref name="source"/>.
        /// </summary>
        public ConnectionPointCookie(object source, object sink, Type eventInterface)
        {
            if (source is not Microsoft.VisualStudio.OLE.Interop.IConnectionPointContainer container)
            {
                throw new ArgumentException("The source does not offer connection points.", nameof(source));
            }

            var iid = eventInterface.GUID;
            container.FindConnectionPoint(ref iid, out _connectionPoint);
            if (_connectionPoint == null)
            {
                throw new ArgumentException("The source has no connection point for " + eventInterface.Name + ".", nameof(eventInterface));
            }

            _connectionPoint.Advise(sink, out _cookie);
        }

        /// <summary>
        /// Disconnects the sink.
        /// </summary>
        public void Dispose()
        {
            var cp = _connectionPoint;
            _connectionPoint = null;
            if (cp != null)
            {
                cp.Unadvise(_cookie);
            }
        }
    }
}
