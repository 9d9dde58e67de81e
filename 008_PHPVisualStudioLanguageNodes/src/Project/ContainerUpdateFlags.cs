using System;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// Contains indication about inclusion status of a file in a project.
    /// </summary>
    [Flags]
    public enum ContainerUpdateFlags
    {
        /// <summary>
        /// None.
        /// </summary>
        None = 0,

        /// <summary>
        /// File was newly included into the project.
        /// </summary>
        Added = 1,

        /// <summary>
        /// Newer version of the file content was included.
        /// </summary>
        Updated = 2,

        /// <summary>
        /// Even when file changed in the editor, no difference was found against project node.
        /// </summary>
        NoChange = 4,

        /// <summary>
        /// File content was updated from editor buffer not from the disk.
        /// </summary>
        ChangedInEditor = 8,

        /// <summary>
        /// The updated file contains errors. This value can be combined with the other flags, since
        /// each one is a separate bit; for example Updated | ChangedInEditor is 10.
        /// </summary>
        ContainsErrors = 16,

        AddNode = Added,

        UpdateNode = Updated,
    }
}
