/*
 * Immutable value that pairs a path, stored as given, with a caller-supplied flag saying whether
 * it is a file.
 */
namespace Renvilia.PHP.LSP.FileSystem;

public readonly struct FileSystemEntry
{
    readonly string _fullpath;
    readonly bool _isfile;

    public bool IsFile => _isfile;
    readonly public string FullPath => _fullpath;

    public FileSystemEntry(string path, bool isfile)
    {
        _fullpath = path;
        _isfile = isfile;
    }
}
