/*
 * Chooses and wraps a reader that can turn an existing PHP project file, or a plain folder, into a
 * new project XML document. TryUpgrade tries the VsPhpProject reader first and falls back to
 * OldPhpProjReader, while TryImportFromFolder wraps a FolderReader. CreateProjectDocument then
 * hands all the work to whichever reader was chosen.
 */
using System;
using System.IO;
using System.Xml;
using Microsoft.VisualStudio.Shell.Interop;

namespace PHP.Project.ProjectHierarchy.ProjectUpgrade
{
    internal sealed class PhpProjectUpgrader
    {
        readonly string filename;

        readonly IOldProjectReader oldproject;

        private PhpProjectUpgrader(string filename, IOldProjectReader oldproject)
        {
            if (oldproject == null)
            {
                throw new ArgumentNullException("oldproject");
            }
            this.filename = filename;
            this.oldproject = oldproject;
        }

        public static PhpProjectUpgrader TryUpgrade(string bstrFileName, IVsUpgradeLogger upgradeLog)
        {
            // A null, empty or nonexistent path returns null before any reader is tried.
            if (string.IsNullOrEmpty(bstrFileName) || !File.Exists(bstrFileName))
            {
                return null;
            }

            // Order matters: a file accepted by VsPhpProjectFileReader is never offered to
            // OldPhpProjReader, and a null result from both means neither recognized the file.
            var vsProject = VsPhpProjectFileReader.TryCreate(bstrFileName, upgradeLog);
            if (vsProject != null)
            {
                return new PhpProjectUpgrader(bstrFileName, vsProject);
            }

            var oldProject = OldPhpProjReader.TryCreate(bstrFileName);
            if (oldProject != null)
            {
                return new PhpProjectUpgrader(bstrFileName, oldProject);
            }

            return null;
        }

        public static PhpProjectUpgrader TryImportFromFolder(System.IServiceProvider serviceProvider, string path, string[] ignoredFilesWildcard)
        {
            var dirinfo = new DirectoryInfo(path);
            if (!dirinfo.Exists)
            {
                return null;
            }

            // The file name inside the folder is a fixed placeholder name; the FolderReader reads
            // the directory itself.
            return new PhpProjectUpgrader(
                Path.Combine(path, "dummy.phpproj"),
                new FolderReader(serviceProvider, dirinfo, ignoredFilesWildcard));
        }

        internal XmlDocument CreateProjectDocument(
            string importProjectFile, string projectName, string runtimeVersion, Func<string, bool> projectUpgrader)
        {
            return oldproject.CreateProjectDocument(importProjectFile, projectName, runtimeVersion, projectUpgrader);
        }
    }
}
