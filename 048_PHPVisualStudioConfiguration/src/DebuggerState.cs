namespace PHP.VisualStudio.Configuration
{
    /// <summary>
    /// State of the debugger setup, from a working runtime with xdebug to a missing runtime
    /// executable.
    /// </summary>
    public enum DebuggerState
    {
        //
        // Summary:
        //     PHP is Ok, xdebug is available.
        OK,
        //
        // Summary:
        //     Xdebug is missing.
        XDebugMissing,
        //
        // Summary:
        //     Xdebug is configured improperly
        XDebugNotConfiguredProperly,
        //
        // Summary:
        //     The specified PHP executable is missing.
        PhpNotExists,
    }
}         
