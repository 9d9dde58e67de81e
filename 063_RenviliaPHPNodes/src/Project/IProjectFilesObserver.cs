namespace Renvilia.PHP.Nodes.Project
{
    /// <summary>
    /// Told when files of a project are added, changed or removed.
    /// </summary>
    public interface IProjectFilesObserver
    {
        void FileAdded(string fileName);

        void FileModified(string fileName);

        void FileRemoved(string fileName);
    }

    /// <summary>
    /// Exported: makes the files observer of a project.
    /// </summary>
    public interface IProjectFilesObserverFactory
    {
        IProjectFilesObserver CreateObserver(IProject project);
    }
}
