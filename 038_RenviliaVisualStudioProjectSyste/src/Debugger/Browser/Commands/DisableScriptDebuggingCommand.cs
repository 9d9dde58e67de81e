namespace Renvilia.VisualStudio.ProjectSystem.Debugger.Browser.Commands
{
    /// <summary>
    /// Disables the Javascript debugging engine from launch.    
    /// </summary>
    internal class DisableScriptDebuggingCommand : ScriptDebuggingCommand
    {
        /// <summary>
        /// Uses command ID 1795, which ScriptDebuggingCommand treats as the disable choice.
        /// </summary>
        public DisableScriptDebuggingCommand() : base(PackageIds.cmdidDisableScriptDebugging)
        {
        }
    }
}
