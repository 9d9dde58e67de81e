using Renvilia.PHP.Nodes.Environments;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml;

namespace PHP.Project
{
    /// <summary>
    /// The numeric values are explicit and may be stored or passed across assemblies, so existing
    /// values must not be renumbered.
    /// </summary>
    public enum PhpProjectTemplateFile
    {
        /// <summary>
        /// MPF project (.phpproj).
        /// </summary>
        MpfProject = 0,

        /// <summary>
        /// MPF MS Web project (.phpproj).
        /// </summary>
        MpfMsWebProject = 1,

        /// <summary>
        /// CPS project (.pharp).
        /// </summary>
        CpsProject = 2,

        /// <summary>
        /// The project file of the newer project system (<see cref="CpsProject"/>).
        /// </summary>
        Cps = CpsProject,

        /// <summary>
        /// The MPF project file (<see cref="MpfProject"/>).
        /// </summary>
        Legacy = MpfProject,
    }

    /// <summary>
    /// Service for creating a project.
    /// </summary>
    [Guid("4F5B9806-709B-4480-8264-47794D77A836")]
    public interface IProjectCreatorService
    {
        /// <summary>
        /// Creates a project from the given folder and given wildcard or specific ignored files.
        /// </summary>
        XmlDocument CreateProjectFromFolder(PhpProjectTemplateFile template, string path, string projectName, IDictionary<string, object> properties, string[] ignoredFilesWildcard);


        /// <summary>
        /// Shows the existing project creation wizard and optionally creates a new one.
        /// </summary>
        /// <param name="path">Target path.</param>
        /// <param name="projectName">Project name.</param>
        Task<string> OpenFromExistingCodeWizard(string path, string projectName);

        /// <summary>
        /// Shows the remote project creation wizard and optionally creates a new one.
        /// </summary>
        /// <param name="path">Target path.</param>
        /// <param name="projectName">Project name.</param>
        Task<string> OpenFromRemoteWizard(string path, string projectName);

        /// <summary>
        /// Shows the New Project wizard and optionally creates a new one.
        /// </summary>
        /// <param name="path">Target path.</param>
        /// <param name="projectName">Project name.</param>
        Task<string> OpenNewProjectWizard(string path, string projectName);

        /// <summary>
        /// Shows the Composer wizard and creates a new project.
        /// </summary>
        /// <param name="path">Target path.</param>
        /// <param name="projectName">Project name.</param>
        Task<string> OpenNewProjectFromComposerWizard(string path, string projectName);

        /// <summary>
        /// Shows the PHP issues wizard. To be called from UI thread. Blocks until wizard closes.
        /// </summary>
        /// <param name="provider">List of issues to resolve by the user.</param>
        /// <param name="requiredMask">Only issues matching this mask are handled. Zero for all.</param>
        /// <param name="title">Wizard title.</param>
        /// <param name="propageElevationException">Whether <see cref="UnauthorizedAccessException"/> caused by denying UAC elevation should be propagated.</param>
        /// <returns>Whether issues were fixed.</returns>
        bool OpenIssuesWizard(Func<IEnumerable<IEnvironmentIssue>> provider, IssueFlags requiredMask = default(IssueFlags), string title = null, bool propageElevationException = false);

        /// <summary>
        /// Shows the PHP issues wizard. To be called from UI thread. Blocks until wizard closes.
        /// </summary>
        /// <param name="environment">PHP environment to take issues from.</param>
        /// <param name="requiredMask">Only issues matching this mask are handled. Zero for all.</param>
        /// <param name="title">Wizard title.</param>
        /// <param name="propageElevationException">Whether <see cref="UnauthorizedAccessException"/> caused by denying UAC elevation should be propagated.</param>
        /// <returns>Whether issues were fixed.</returns>
        bool OpenIssuesWizard(IPhpEnvironment environment, IssueFlags requiredMask = default(IssueFlags), string title = null, bool propageElevationException = false);

        /// <summary>
        /// Gets value indicating the <paramref name="name"/> is a valid name for the project.
        /// </summary>
        bool IsValidProjectName(string name);

        /// <summary>
        /// Gets value indicating whether there is the PHP CPS project type loaded.
        /// </summary>
        bool HasCpsProjectType();
    }
}
