namespace PHP.VisualStudio.Debugger
{
    /// <summary>
    /// The DBGp breakpoint state (<c>-s</c>, sent lower case); Unspecified sends no state.
    /// </summary>
    internal enum BreakpointState
    {
        Unspecified,
        Enabled,
        Disabled,
    }

    /// <summary>
    /// The DBGp breakpoint type (the <c>type</c> attribute).
    /// </summary>
    internal enum BreakpointType
    {
        Line,
        Call,
        Return,
        Exception,
        Conditional,
        Watch,
    }

    /// <summary>
    /// The DBGp <c>resolved</c> attribute of a breakpoint.
    /// </summary>
    internal enum BreakpointResolution
    {
        Resolved,
        Unresolved,
    }

    /// <summary>
    /// When a breakpoint stops by its hit count (the VS pass count style).
    /// </summary>
    internal enum PhpBreakpointPassCountKind
    {
        Always,
        Every,
        WhenEqual,
        WhenEqualOrGreater,
    }

    /// <summary>
    /// When a breakpoint stops by its condition (the VS condition style).
    /// </summary>
    internal enum PhpBreakpointConditionKind
    {
        Always,
        WhenTrue,
        WhenChanged,
    }

    /// <summary>
    /// Where a breakpoint is set: a file and line (Code is the same kind as Line) or a function name.
    /// </summary>
    internal enum PhpBreakpointLocationKind
    {
        Line,
        Code = Line,
        Function,
    }

    /// <summary>
    /// Whether a thrown exception of a given type stops the debuggee.
    /// </summary>
    internal enum ExceptionHitTreatment
    {
        NoBreak,
        BreakAlways,
    }

    [System.Flags]
    internal enum PhpDebugOptions
    {
        None = 0,
        CreateNoWindow = 1,
    }
}
