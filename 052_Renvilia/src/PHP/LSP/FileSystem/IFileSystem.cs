using System.Collections.Generic;
using System.IO;

namespace Renvilia.PHP.LSP.FileSystem;

/// <summary>
/// Access to the file system.
/// </summary>
public interface IFileSystem
{
    /// <summary>
    /// Reads the file content into the given stream.
    /// </summary>
    long ReadFile(string path, MemoryStream content);

    /// <summary>
    /// Reads the entries of a directory into the given list.
    /// </summary>
    int ReadDirectory(IList<FileSystemEntry> entries, string path);
}
