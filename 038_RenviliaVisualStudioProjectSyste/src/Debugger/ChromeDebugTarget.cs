namespace Renvilia.VisualStudio.ProjectSystem.Debugger
{
    /// <summary>
    /// Debugging a web app in a Chrome browser. This is similar to IE debugging except that it
    /// uses a VS debug engine to debug javascript and to go to break mode in JS within the 
    /// VS editor. It also takes care of re-launching the browser within the debugger with
    /// a debuggable profile
    /// </summary>
    internal class ChromeDebugTarget : DebugTargetBase
    {
        // support launching chrome browser via GoogleChromeLauncher.exe, chrome.exe, etc.
        protected override System.Collections.Generic.IEnumerable<string> LauncherProcessNames { get { return new string[] { "chrome" }; } }

        // process name as shown in Task manager
        protected override string RunnerProcessName { get { return "chrome"; } }

        public ChromeDebugTarget() : base(DebugTargetType.Chrome) { }

        // When launching from VS, Chrome won't inherit the new web client experimental arguments,
        // so we need to add it explicitly by using the new-windows option.
        public override string GetNewWindowCommandLineArgument()
        {
            // The leading and trailing spaces let the caller join this into a command line without
            // adding separators.
            return " -new-window ";
        }
    }
}
