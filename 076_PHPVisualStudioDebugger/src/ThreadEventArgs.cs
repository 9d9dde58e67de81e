using System;

namespace PHP.VisualStudio.Debugger
{
    /// <summary>
    /// Names the thread an event is about; nothing checks it for null.
    /// </summary>
    sealed class ThreadEventArgs : EventArgs
    {
        public ThreadEventArgs(PhpThread thread)
        {
            Thread = thread;
        }

        public PhpThread Thread { get; }
    }

    sealed class BreakpointEventArgs : EventArgs
    {
        public BreakpointEventArgs(PhpBreakpoint breakpoint)
        {
            Breakpoint = breakpoint;
        }

        public PhpBreakpoint Breakpoint { get; }
    }

    /// <summary>
    /// Pairs the breakpoint that was hit with the thread it stopped.
    /// </summary>
    sealed class BreakpointHitEventArgs : EventArgs
    {
        public BreakpointHitEventArgs(PhpBreakpoint breakpoint, PhpThread thread)
        {
            Breakpoint = breakpoint;
            Thread = thread;
        }

        public PhpBreakpoint Breakpoint { get; }

        public PhpThread Thread { get; }
    }

    sealed class ProcessExitedEventArgs : EventArgs
    {
        /// <summary>
        /// Both values are stored as given, with no checks.
        /// </summary>
        public ProcessExitedEventArgs(BaseProcess process, int exitCode)
        {
            Process = process;
            ExitCode = exitCode;
        }

        public BaseProcess Process { get; }

        /// <summary>
        /// -1 when the exit code could not be read.
        /// </summary>
        public int ExitCode { get; }
    }
}
