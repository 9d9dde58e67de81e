using System;
using System.Collections.Generic;
using System.IO;

namespace PHP.Publish
{
    /// <summary>
    /// Manager temporary files into temp directory.
    /// </summary>
    internal class TempFilesManager : IDisposable
    {
        #region Fields

        /// <summary>
        /// List of temporary files we should delete after publish.
        /// </summary>
        private readonly List<string> _tempFiles = new List<string>();
        /// <summary>
        /// Directories registered for deletion on dispose; kept separate from files so files can be
        /// removed before the folders that may contain them.
        /// </summary>
        private readonly List<string> _tempDirectory = new List<string>();

        #endregion

        #region Methods

        public void AddFile(string filename)
        {
            _tempFiles.Add(filename);
        }

        public void AddDirectory(string directoryName)
        {
            _tempDirectory.Add(directoryName);
        }

        /// <summary>
        /// Get new temp file path.
        /// </summary>
        /// <returns>Temp file path.</returns>
        public string GetNewTempFile()
        {
            var result = Path.GetTempFileName();
            _tempFiles.Add(result);
            return result;
        }

        /// <summary>
        /// Get temp file with specified extension
        /// </summary>
        /// <param name="extension">Extension (may include the dot)</param>
        /// <returns>Temp file path</returns>
        public string GetTempFileOfExtension(string extension)
        {
            var filename = Path.GetTempFileName();            
            // Same folder and base name as the reserved temp file, only the extension changes,
            // e.g. "tmp1A2B.tmp" with ".php" becomes "tmp1A2B.php".
            var result = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + extension);

            // Use the new file with the extension:
            try
            {
                // If the move fails, the original temp file is kept, so the caller always gets an
                // existing path, possibly without the requested extension.
                File.Move(filename, result);
            }
            catch
            {
                // Use the old file:
                result = filename;
            }

            AddFile(result);
            return result;
        }

        /// <summary>
        /// Delete all temporary files.
        /// </summary>
        public void DeleteAllFiles()
        {
            foreach (var file in _tempFiles)
            {
                FileUtils.SafeDeleteFile(file);
            }

            // Clearing lets a second call, such as Dispose after an explicit delete, do nothing.
            _tempFiles.Clear();
        }

        public void DeleteAllDirectories()
        {
            foreach (var directory in _tempDirectory)
            {
                FileUtils.SafeDeleteDirectory(directory);
            }

            _tempDirectory.Clear();
        }

        public void Dispose()
        {
            // Files go first so their directories are emptied before directory deletion runs.
            DeleteAllFiles();
            DeleteAllDirectories();
        }

        #endregion
    }
}
