using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// The mode of the IDE debugger (design, run, break), followed through <see cref="IVsDebuggerEvents"/>.
    /// </summary>
    internal static class VsDebugger
    {
        /// <summary>
        /// Arguments of <see cref="OnDebugModeChange"/>.
        /// </summary>
        public sealed class DbgModeChangeArgs : EventArgs
        {
            public DbgModeChangeArgs(DBGMODE mode)
            {
                Mode = mode;
            }

            /// <summary>The new mode (without <see cref="DBGMODE.DBGMODE_EncMask"/>).</summary>
            public DBGMODE Mode { get; }
        }

        sealed class EventsSink : IVsDebuggerEvents
        {
            public int OnModeChange(DBGMODE dbgmodeNew)
            {
                s_mode = dbgmodeNew & ~DBGMODE.DBGMODE_EncMask;
                OnDebugModeChangeInternal?.Invoke(null, new DbgModeChangeArgs(s_mode));
                return VSConstants.S_OK;
            }
        }

        static DBGMODE s_mode = DBGMODE.DBGMODE_Design;
        static IVsDebugger s_debugger;
        static EventsSink s_sink;
        static uint s_cookie;
        static event EventHandler<DbgModeChangeArgs> OnDebugModeChangeInternal;

        /// <summary>
        /// The debugger service; <c>null</c> when the IDE offers none. The first use starts following the debugger mode.
        /// </summary>
        public static IVsDebugger IVsDebugger
        {
            get
            {
                if (s_debugger == null)
                {
                    var debugger = Renvilia.VisualStudio.Shell.Services.GetService<IVsDebugger, SVsShellDebugger>();
                    if (debugger != null && s_sink == null)
                    {
                        var sink = new EventsSink();
                        if (ErrorHandler.Succeeded(debugger.AdviseDebuggerEvents(sink, out s_cookie)))
                        {
                            s_sink = sink;
                            var mode = new DBGMODE[1];
                            if (ErrorHandler.Succeeded(debugger.GetMode(mode)))
                            {
                                s_mode = mode[0] & ~DBGMODE.DBGMODE_EncMask;
                            }
                        }
                    }

                    s_debugger = debugger;
                }

                return s_debugger;
            }
        }

        /// <summary>
        /// Whether the debugger is stopped at a breakpoint or a step.
        /// </summary>
        public static bool IsInBreakMode => IVsDebugger != null && s_mode == DBGMODE.DBGMODE_Break;

        /// <summary>
        /// Raised when the debugger changes its mode.
        /// </summary>
        public static event EventHandler<DbgModeChangeArgs> OnDebugModeChange
        {
            add
            {
                _ = IVsDebugger; // starts following the mode
                OnDebugModeChangeInternal += value;
            }
            remove
            {
                OnDebugModeChangeInternal -= value;
            }
        }
    }
}
