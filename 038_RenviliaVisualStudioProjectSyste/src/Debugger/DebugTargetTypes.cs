/*
 * Describes each supported browser as a debug target that recognises its launcher and runner
 * executables by name; DebugTargetFactory uses these targets to classify paths. DebugTargetBase
 * holds the matching logic, and subclasses only supply the target type, launcher names, runner
 * name and optionally a new-window argument. A name containing a backslash is matched as a path
 * suffix, and any other name against the file name without extension. DefaultDebugTarget derives
 * both names from the executable it was built for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger
{
    /// <summary>
    /// Default marks executables that match no known browser; GetBrowserLaunchSettings chooses its
    /// branches from these values.
    /// </summary>
    internal enum DebugTargetType
    {
        Default,
        Edge,
        MSEdge,
        InternetExplorer,
        Chrome,
        FireFox,
        Opera,
        Safari,
    }

    internal interface IDebugTarget
    {
        DebugTargetType TargetType { get; }

        bool MatchesLauncher(string executable);

        bool MatchesRunner(string executable);

        string GetNewWindowCommandLineArgument();
    }

    internal abstract class DebugTargetBase : IDebugTarget
    {
        public DebugTargetType TargetType { get; }

        protected abstract IEnumerable<string> LauncherProcessNames { get; }

        protected abstract string RunnerProcessName { get; }

        public DebugTargetBase(DebugTargetType type = DebugTargetType.Default)
        {
            TargetType = type;
        }

        /// <summary>
        /// True if any launcher name matches; Opera lists two names, so both
        /// C:\Programs\Opera\launcher.exe and opera.exe count.
        /// </summary>
        public virtual bool MatchesLauncher(string executable)
        {
            return LauncherProcessNames.Any(x => MatchProcessName(x, executable));
        }

        /// <summary>
        /// The runner may differ from the launcher, as for legacy Edge, whose launcher is
        /// vslaunchbrowser but whose runner is applicationframehost.
        /// </summary>
        public virtual bool MatchesRunner(string executable)
        {
            return MatchProcessName(RunnerProcessName, executable);
        }

        /// <summary>
        /// Override this to enable when web clients are integrated.
        /// </summary>
        /// <returns></returns>
        public virtual string GetNewWindowCommandLineArgument()
        {
            // Null means the browser needs no extra argument to open a new window.
            return null;
        }

        private bool MatchProcessName(string targetProcessName, string executable)
        {
            // A null or empty value on either side never matches, which also covers a
            // DefaultDebugTarget whose name could not be derived.
            if (string.IsNullOrEmpty(targetProcessName) || string.IsNullOrEmpty(executable))
            {
                return false;
            }

            // exact match
            if (targetProcessName.IndexOf('\\') >= 0) // relative path
            {
                // Suffix match on the full path, ignoring case: "D:\Programs\Opera\Launcher.exe"
                // ends with "\opera\launcher.exe".
                if (executable.EndsWith(targetProcessName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            else
            {
                // Stays null when the path has characters that GetFileNameWithoutExtension
                // rejects, so the comparison below fails instead of throwing.
                string processName = null;
                try
                {
                    // Path.GetFileNameWithoutExtension is incomplete, see https://msdn.microsoft.com/en-us/library/system.io.path.getfilenamewithoutextension%28v=vs.110%29.aspx
                    processName = Path.GetFileNameWithoutExtension(executable);
                }
                catch (ArgumentException) { }

                // Matches the name without extension, ignoring case: "C:\x\CHROME.exe" gives
                // "CHROME", which matches "chrome", while "chromium.exe" does not.
                if (string.Equals(targetProcessName, processName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            
            return false;
        }
    }

    internal class InternetExplorerDebugTarget : DebugTargetBase
    {
        /// <summary>
        /// The same name serves as both launcher and runner.
        /// </summary>
        private const string TargetProcessName = "iexplore";

        protected override IEnumerable<string> LauncherProcessNames { get { return new string[] { TargetProcessName }; } }

        protected override string RunnerProcessName { get { return TargetProcessName; } }

        public InternetExplorerDebugTarget() : base(DebugTargetType.InternetExplorer) { }
    }

    internal class EdgeDebugTarget : DebugTargetBase
    {
        // vslaunchbrowser.exe is for legacy Edge that is working in Windows 10 Anniversary Release (WoF feature)
        protected override IEnumerable<string> LauncherProcessNames { get { return new string[] { "vslaunchbrowser" }; } }

        // the process name is as shown in Task manager
        protected override string RunnerProcessName { get { return "applicationframehost"; } }

        public EdgeDebugTarget() : base(DebugTargetType.Edge) { }
    }

    internal class MSEdgeDebugTarget : DebugTargetBase
    {
        // msedge is the new Chromium based Edge browser
        protected override IEnumerable<string> LauncherProcessNames { get { return new string[] { "msedge" }; } }

        // the process name is as shown in Task manager
        protected override string RunnerProcessName { get { return "msedge"; } }

        public MSEdgeDebugTarget() : base(DebugTargetType.MSEdge) { }

        // When launching from VS, MS Edge won't inherit the new web client experimental arguments,
        // so we need to add it explicitly by using the new-windows option.
        public override string GetNewWindowCommandLineArgument()
        {
            return " -new-window ";
        }
    }

    internal class FirefoxDebugTarget : DebugTargetBase
    {
        protected override IEnumerable<string> LauncherProcessNames { get { return new string[] { "firefox" }; } }

        // process name as shown in Task manager
        protected override string RunnerProcessName { get { return "firefox"; } }

        public FirefoxDebugTarget() : base(DebugTargetType.FireFox) { }

        public override string GetNewWindowCommandLineArgument()
        {
            return " -new-window ";
        }
    }

    /// <summary>
    /// We don't do any special work to debug the Opera browser, we just launch it.
    /// </summary>
    internal class OperaDebugTarget : DebugTargetBase
    {
        protected override IEnumerable<string> LauncherProcessNames { get { return new string[] { @"\opera\launcher.exe", "opera" }; } }

        protected override string RunnerProcessName { get { return "opera"; } }

        public OperaDebugTarget() : base(DebugTargetType.Opera) { }

        public override string GetNewWindowCommandLineArgument()
        {
            return " -new-window ";
        }
    }

    internal class SafariDebugTarget : DebugTargetBase
    {
        protected override IEnumerable<string> LauncherProcessNames { get { return new string[] { "safari" }; } }

        protected override string RunnerProcessName { get { return "safari"; } }

        public SafariDebugTarget() : base(DebugTargetType.Safari) { }
    }

    internal class DefaultDebugTarget : DebugTargetBase
    {
        /// <summary>
        /// May stay null if the executable path is invalid; in that case this target matches
        /// nothing.
        /// </summary>
        private readonly string _processName;

        public DefaultDebugTarget(string executable) : base(DebugTargetType.Default)
        {
            // Throws for a null or empty path, which DebugTargetFactory passes through when no
            // known browser matched.
            Requires.NotNullOrEmpty(executable, nameof(executable));
            try
            {
                _processName = Path.GetFileNameWithoutExtension(executable);
            }
            catch (ArgumentException) { }
            
        }

        /// <summary>
        /// Yields the single derived name, possibly null, which MatchProcessName rejects.
        /// </summary>
        protected override IEnumerable<string> LauncherProcessNames { get { yield return _processName; } }

        protected override string RunnerProcessName { get { return _processName; } }
    }
}
