using System;
using System.Xml;

namespace PHP.Project.ProjectHierarchy.ProjectUpgrade
{
    /// <summary>
    /// Reads a project of an older format and writes it as a project document of the current
    /// format.
    /// </summary>
    internal interface IOldProjectReader
    {
        /// <summary>
        /// The new project document: <paramref name="importProjectFile"/> (the template of an
        /// imported project) filled with the old project's items and settings.
        /// <paramref name="projectUpgrader"/> upgrades a referenced project (by its path) and says
        /// whether that succeeded.
        /// </summary>
        XmlDocument CreateProjectDocument(string importProjectFile, string projectName, string runtimeVersion, Func<string, bool> projectUpgrader);
    }
}
