/*
 * Event data naming the project whose set of detected frameworks changed.
 */
using System;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Frameworks
{
    /// <summary>
    /// Event args for <see cref="IFrameworksAnalysis.FrameworksChanged"/>.
    /// </summary>
    public class FrameworksChangedEventArgs : EventArgs
    {
        public IProject Project { get; }

        public FrameworksChangedEventArgs(IProject project)
        {
            // A null project throws ArgumentNullException, so handlers can rely on Project being
            // set.
            this.Project = project ?? throw new ArgumentNullException();
        }
    }
}
