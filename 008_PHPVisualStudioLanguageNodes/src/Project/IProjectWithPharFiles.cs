using Renvilia.PHP.Nodes.Project;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// Implemented by projects that include PHAR archives.
    /// </summary>
    public interface IProjectWithPharFiles
    {
        /// <summary>
        /// Gets an object representing a specified PHAR file included in the project.
        /// </summary>
        /// <param name="pharFilePath">Full path to a specified PHAR file.</param>
        /// <returns>Instance of an IPharProject.</returns>
        IPharProject GetPharFile(string pharFilePath);
    }
}
