/*
 * Serves the language server's file access from the local disk. ReadDirectory and ReadFile both
 * pass their path through TryGetLocalPath, which converts strings containing "://" with ClientUri
 * and uses any other string as is. ReadDirectory appends to the caller's list, files first and
 * then directories, and returns how many entries it added. ReadFile copies a whole file into the
 * caller's MemoryStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.LSP.FileSystem;
using Renvilia.PHP.LSP.Utils;

namespace Renvilia.PHP.LanguageServer.FileSystem
{
    /// <summary>
    /// Provides access to a local filesystem, using <see cref="System.IO"/> and threadpool.
    /// </summary>
    class PhysicalFileSystem : IFileSystem
    {
        public int ReadDirectory(IList<FileSystemEntry> entries, string path)
        {
            // The list may already hold entries, so the count taken here lets the return value
            // cover only what this call appends.
            var entriesAtStart = entries.Count;
            if (TryGetLocalPath(path, out var localPath))
            {
                // Any exception while enumerating is swallowed. Entries added before the failure
                // stay in the list and are included in the returned count.
                try
                {
                    // files:
                    foreach (string file in Directory.EnumerateFiles(localPath))
                    {
                        entries.Add(new FileSystemEntry(file, isfile: true));
                    }

                    // directories:
                    foreach (string? fsdir in Directory.EnumerateDirectories(localPath))
                    {
                        var dir = fsdir;
                        // A directory that is a symbolic link is reported under its target path
                        // rather than the link's own path.
                        if (PathUtils.TryResolveLinkTarget(dir, out string? linkTarget))
                        {
                            // use target of symbolic links
                            dir = linkTarget;
                        }

                        entries.Add(new FileSystemEntry(dir, isfile: false));
                    }
                }
                catch { }
            }

            // number of returned entries
            return entries.Count - entriesAtStart;
        }

        public long ReadFile(string path, MemoryStream stream)
        {
            // -1 marks a path that cannot be mapped to a local path or a file that does not exist,
            // which keeps it apart from an empty file's length of 0.
            if (!TryGetLocalPath(path, out var localPath) || !File.Exists(localPath))
            {
                return -1;
            }

            using var source = File.OpenRead(localPath);

            // expand stream to match filesize
            try
            {
                // Growing the stream's capacity once avoids repeated reallocation during CopyTo.
                // Capacity never shrinks here, and if setting it fails, CopyTo still grows the
                // stream as needed.
                stream.Capacity = Math.Max((int)source.Length, stream.Capacity);
            }
            catch { }

            source.CopyTo(stream);
            return stream.Length;
        }

        private static bool TryGetLocalPath(string path, out string localPath)
        {
            // Paths without a scheme separator fall through with localPath unchanged.
            localPath = path;

            // get local path
            if (path.IndexOf("://", StringComparison.Ordinal) >= 0 && !new ClientUri(path).TryGetLocalPath(out localPath))
            {
                // A URI that ClientUri cannot turn into a local path is reported as unreadable.
                return false;
            }

            return true;
        }
    }
}
