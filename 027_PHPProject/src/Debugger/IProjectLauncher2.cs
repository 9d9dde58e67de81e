using System.Linq;
using Microsoft.VisualStudioTools.Project;

namespace PHP.Project.Debugger
{
    /// <summary>
    /// Discoveres launch capability of implementing project.
    /// </summary>
    internal interface IProjectLauncher2 : IProjectLauncher
    {
        #region IProjectLauncher

        /// <summary>
        /// Launches the project.
        /// </summary>
        /// <param name="grfLaunch">flags given from Visual Studio of type __VSDBGLAUNCHFLAGS</param>
        /// <returns>S_OK on success, any other value in failure.</returns>
        int LaunchProject(uint/*__VSDBGLAUNCHFLAGS*/ grfLaunch);

        #endregion
    }
}
