using Renvilia.PHP.Nodes.Project;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// Gets or creates <see cref="IProjectFolderContentService"/> instances.
    /// </summary>
    public static class ProjectFolderContentServiceProvider
    {
        /// <summary>
        /// Creates a content service of a folder on disk; <paramref name="canWatch"/> enables <see cref="IProjectFolderContentService.FileEvent"/>.
        /// </summary>
        public static IProjectFolderContentService CreateService(string fullPath, bool canWatch) => new FolderContentService(fullPath, canWatch);

        /// <summary>
        /// Gets the content service of the project, or <c>null</c>.
        /// </summary>
        public static IProjectFolderContentService GetService(IProject project) => project?.GetService<IProjectFolderContentService>();
    }
}
