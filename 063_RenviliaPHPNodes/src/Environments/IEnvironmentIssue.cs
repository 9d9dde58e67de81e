using System;
using System.Threading.Tasks;

namespace Renvilia.PHP.Nodes.Environments
{
    /// <summary>
    /// What an environment issue is and what can be done about it.
    /// </summary>
    [Flags]
    public enum IssueFlags
    {
        None = 0,

        /// <summary>
        /// The issue has a fix (<see cref="IEnvironmentIssue.TryFixAsync"/>).
        /// </summary>
        CanFix = 1,

        /// <summary>
        /// The fix may run without asking the user.
        /// </summary>
        AutoFix = 2,

        /// <summary>
        /// The issue stops building or running the project.
        /// </summary>
        BuildAction = 4,

        /// <summary>
        /// The issue matters only when debugging.
        /// </summary>
        DebuggerOnly = 8,

        /// <summary>
        /// The environment is not valid without a fix.
        /// </summary>
        Valid = 16,

        Fixable = CanFix,
        Automatic = AutoFix,
        DebugIssue = DebuggerOnly,
    }

    /// <summary>
    /// A problem found in an environment, optionally with a fix.
    /// </summary>
    public interface IEnvironmentIssue
    {
        IssueFlags Flags { get; }

        /// <summary>
        /// Where to read about the issue, or <c>null</c>.
        /// </summary>
        string HelpUrl { get; }

        string ShortText { get; }

        string Description { get; }

        /// <summary>
        /// Fixes the issue, with administrator rights through <paramref name="host"/> where it needs them.
        /// </summary>
        Task TryFixAsync(IElevatedHost host);
    }
}
