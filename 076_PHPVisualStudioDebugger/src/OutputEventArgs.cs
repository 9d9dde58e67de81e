/*
 * Immutable event payload carrying a piece of output text and the PhpThread it belongs to.
 */
using System;

namespace PHP.VisualStudio.Debugger
{
    sealed class OutputEventArgs : EventArgs
    {
        public OutputEventArgs(PhpThread thread, string output)
        {
            Thread = thread;
            Output = output;
        }

        public PhpThread Thread { get; }

        public string Output { get; }
    }
}
