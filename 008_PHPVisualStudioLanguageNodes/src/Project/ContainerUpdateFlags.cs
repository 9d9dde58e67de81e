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
        /// <summary>
        /// The content equals the file as saved on disk (the editor buffer is not dirty).
        /// </summary>
        ContentAsSaved = 32,
        /// <summary>
        /// The file is analysed again even when its content did not change.
        /// </summary>
        Reanalyse = 64,
        /// <summary>
        /// The time the file was last read is set to the time of the file on disk.
        /// </summary>
        UpdateLastReadTime = 128,
        /// <summary>Name the editor uses for <see cref="ContainsErrors"/>.</summary>
        HasSyntaxError = ContainsErrors,

        AddNode = Added,

        UpdateNode = Updated,

        /// <summary>
        /// References of the file (declarations other files use) are updated too.
        /// </summary>
        UpdateReferences = 64,

        /// <summary>
        /// The table of indirectly included files is rebuilt.
        /// </summary>
        RehashIndirectIncludeTable = 128,

        /// <summary>
        /// The node is taken even when the container sees no change of its content.
        /// </summary>
        Force = 256,

        /// <summary>
        /// The file is being parsed; its content is not final yet.
        /// </summary>
        Parsing = 512,

        /// <summary>
        /// The content comes from the file on disk, not from an editor.
        /// </summary>
        Static = 1024,

        // Names the language server (052) uses for the values above.
        DonotUpdateUnchangedFile = ContainsErrors,
        Parsed = Updated,
        UpdateMask = Added | Updated,
    }
}
