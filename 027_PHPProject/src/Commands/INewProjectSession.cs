using System;
using System.Runtime.Versioning;
using System.Windows.Threading;

namespace PHP.Project.Commands
{
    /// <summary>
    /// State the new project wizard shares while creating a project.
    /// </summary>
    internal interface INewProjectSession
    {
        /// <summary>
        /// Service provider for retrieving services
        /// </summary>
        IServiceProvider ServiceProvider { get; }

        /// <summary>
        /// Directory name of the project
        /// </summary>
        string ProjectDir { get; }

        /// <summary>
        /// Outputs a status message to the shell's status bar
        /// </summary>
        /// <param name="message"></param>
        void UpdateStatus(string message);
    }
}
