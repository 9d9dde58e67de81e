/*
 * Builds a project's item list by scanning a folder on disk and then reuses the shared
 * ProjectMigrationBase.CreateProjectDocument. ItemList walks the tree recursively and yields paths
 * relative to the root. It skips hidden entries, .svn and .hg folders, and files that match the
 * ignore wildcards. Paths that are too long are logged as warnings into a BasicLogger. After the
 * document is built, any logged entries are shown in an ImportReport. No project references are
 * produced.
 */
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace PHP.Project.ProjectHierarchy.ProjectUpgrade
{
    internal sealed class FolderReader : ProjectMigrationBase
    {
        private readonly string rootPath;
        private readonly Regex[] ignoredFilesWildcard;
        private readonly IServiceProvider serviceProvider;

        public FolderReader(IServiceProvider serviceProvider, DirectoryInfo di, string[] ignoredFilesWildcard)
            : base(Path.Combine(di.FullName, "."), new BasicLogger())
        {
            if (di == null || !di.Exists)
            {
                throw new ArgumentException();
            }
            this.serviceProvider = serviceProvider;
            this.rootPath = di.FullName;
            // Each wildcard is trimmed and compiled once into an anchored, case-insensitive regex;
            // a null array leaves the list empty, so nothing is ignored.
            this.ignoredFilesWildcard = (ignoredFilesWildcard ?? new string[0])
                .Select(x => new Regex(WildcardToRegex(x.Trim()), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant))
                .ToArray();
        }

        public override IEnumerable<string> ItemList
        {
            get
            {
                // A new list is built on every read, so each access rescans the disk.
                List<string> result = new List<string>();
                this.AddDirectory(rootPath, result);
                return result;
            }
        }

        public override IEnumerable<string> ProjectReferences
        {
            get
            {
                yield break;
            }
        }

        private void AddDirectory(string directory, List<string> result)
        {
            var di = new DirectoryInfo(directory);
            foreach (DirectoryInfo subDirectory in di.EnumerateDirectories())
            {
                if (IsDirectoryListed(subDirectory))
                {
                    try
                    {
                        // A folder's contents are added before the folder itself. The relative
                        // path drops the root and its separator, e.g. C:\site\src becomes src.
                        AddDirectory(subDirectory.FullName, result);
                        result.Add(subDirectory.FullName.Substring(rootPath.Length + 1));
                    }
                    catch (PathTooLongException ex)
                    {
                        // skip deep directories
                        string filename = Path.Combine(di.FullName, subDirectory.Name).Substring(rootPath.Length + 1);
                        // The skipped item is named by its relative path and carries the exception
                        // text; the walk goes on with the next sibling.
                        this._logger.LogMessage((uint)__VSUL_ERRORLEVEL.VSUL_WARNING, this._filename, filename, ex.Message);
                    }
                }
            }
            foreach (FileInfo subFile in di.EnumerateFiles())
            {
                if (this.IsFileListed(subFile))
                {
                    try
                    {
                        result.Add(subFile.FullName.Substring(this.rootPath.Length + 1));
                    }
                    catch (PathTooLongException ex)
                    {
                        // skip deep files
                        string filename = Path.Combine(di.FullName, subFile.Name).Substring(rootPath.Length + 1);
                        _logger.LogMessage((uint)__VSUL_ERRORLEVEL.VSUL_WARNING, this._filename, filename, ex.Message);
                    }
                }
            }
        }

        private static bool IsDirectoryListed(DirectoryInfo di)
        {
            string name = di.Name;
            // Hidden folders, and folders named exactly .svn or .hg (case-sensitive), are left out
            // together with everything beneath them.
            return (di.Attributes & FileAttributes.Hidden) == 0
                && !string.Equals(name, ".svn", StringComparison.Ordinal)
                && !string.Equals(name, ".hg", StringComparison.Ordinal);
        }

        private bool IsFileListed(FileInfo fi)
        {
            if ((fi.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
            {
                return false;
            }

            Regex[] ignoreRegexes = this.ignoredFilesWildcard;
            if (ignoreRegexes.Length > 0)
            {
                string filename = fi.Name;
                for (int c = 0; c < ignoreRegexes.Length; c++)
                {
                    // Only the bare file name is matched, so *.log ignores app.log in any folder
                    // but a pattern cannot target a path.
                    if (ignoreRegexes[c].IsMatch(filename))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static string WildcardToRegex(string pattern)
        {
            // Escaping makes every character literal, then the escaped * and ? become .* and .;
            // e.g. "*.tmp" turns into ^.*\.tmp$.
            return "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        }

        public override XmlDocument CreateProjectDocument(string importProjectFile, string projectName, string runtimeVersion, Func<string, bool> projectUpgrader)
        {
            XmlDocument result = base.CreateProjectDocument(importProjectFile, projectName, runtimeVersion, projectUpgrader);

            // The cast holds because the constructor always passes a new BasicLogger to the base.
            // The report opens only when something was logged, including the base's missing-item
            // warnings.
            var log = _logger as BasicLogger;
            if (log.Count > 0)
            {
                var report = new ImportReport(projectName, log);
                report.Show(this.serviceProvider);
            }
            return result;
        }
    }
}
