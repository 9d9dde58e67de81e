namespace PHP.VisualStudio.Debugger
{
    /// <summary>
    /// Texts the debug engine shows to the user; {0} marks the format arguments.
    /// </summary>
    internal static class ResourceStrings
    {
        public const string CannotEvaluateDueFatalError = "Cannot evaluate: the script stopped on a fatal error and cannot go on.";
        public const string InvalidBreakpointCondition = "The breakpoint condition is not a valid PHP expression.";
        public const string UnexpectedDebugResponse = "Xdebug sent an unexpected response; the debug session ends.";
        public const string UnresolvedBreakpoint = "Xdebug could not resolve the breakpoint location; the breakpoint will not be hit.";
        /// <summary>
        /// Only this text and XdebugConnectionClosed hold a {0}. Each must be formatted with
        /// exactly one argument; the other texts are used as they stand.
        /// </summary>
        public const string UnrecognizedEnumValue = "Unrecognized value of {0}.";
        public const string UnsupportedBreakpoint = "This kind of breakpoint is not supported for PHP.";
        public const string XdebugConnectionClosed = "The connection to Xdebug was closed ({0}).";
    }
}
