// Stand-in: only the members that the project calls.
namespace Microsoft.VisualStudioTools.Infrastructure
{
    /// <summary>
    /// Receives the output lines of a process run by <see cref="ProcessOutput"/>.
    /// </summary>
    public abstract class Redirector
    {
        public abstract void WriteLine(string line);

        public abstract void WriteErrorLine(string line);

        /// <summary>
        /// Brings the output to the user's attention; nothing to show by default.
        /// </summary>
        public virtual void Show()
        {
        }

        public virtual void ShowAndActivate()
        {
        }
    }
}
