// Stand-in for the debugger's internal interop (Microsoft.VisualStudio.Debugger.Interop.Internal):
// only the members that the parts call.
namespace Microsoft.VisualStudio.Debugger.Interop.Internal
{
    /// <summary>
    /// Debugger options read through <see cref="IDebuggerInternal10.GetDebuggerOption"/>.
    /// </summary>
    public enum DEBUGGER_OPTIONS
    {
        Option_EnableLegacyChromeJavaScriptDebuggerForASPNET,
    }

    /// <summary>
    /// The shell debugger's internal options.
    /// </summary>
    public interface IDebuggerInternal10
    {
        /// <summary>
        /// Reads an option; returns an HRESULT.
        /// </summary>
        int GetDebuggerOption(DEBUGGER_OPTIONS option, out uint value);
    }
}
