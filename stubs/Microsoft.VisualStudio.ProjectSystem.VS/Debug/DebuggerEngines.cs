// Stand-in for the project system's Visual Studio layer (Microsoft.VisualStudio.ProjectSystem.VS),
// which no registry serves: the debug engine GUIDs that the parts use.
using System;

namespace Microsoft.VisualStudio.ProjectSystem.VS.Debug
{
    public static class DebuggerEngines
    {
        /// <summary>
        /// The script (JavaScript in Internet Explorer) debug engine.
        /// </summary>
        public static readonly Guid ScriptEngine = new Guid("F200A7E7-DEA5-11D0-B854-00A0244A1DE2");
    }
}
