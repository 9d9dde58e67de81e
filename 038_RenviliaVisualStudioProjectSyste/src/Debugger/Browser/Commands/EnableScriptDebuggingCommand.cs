namespace Renvilia.VisualStudio.ProjectSystem.Debugger.Browser.Commands
{
    /// <summary>
    /// Enables the Javascript debugging engine on launch.     
    /// </summary>
    internal class EnableScriptDebuggingCommand : ScriptDebuggingCommand
    {
        /// <summary>
        /// Uses command ID 1794, the only ID ScriptDebuggingCommand treats as enable.
        /// </summary>
        public EnableScriptDebuggingCommand() : base(PackageIds.cmdidEnableScriptDebugging)
        {
        }
    }
}
