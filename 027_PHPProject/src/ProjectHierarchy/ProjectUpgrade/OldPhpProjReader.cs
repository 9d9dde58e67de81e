/*
 * Reader for an older project file, created by TryCreate only when the file exists and
 * NeedsMigration reports a nonzero migration. NeedsMigration returns Nothing, so TryCreate returns
 * null for every file. CreateProjectDocument throws NotSupportedException.
 */
using System;
using System.IO;
using System.Xml;

namespace PHP.Project.ProjectHierarchy.ProjectUpgrade
{
    internal sealed class OldPhpProjReader : IOldProjectReader
    {
        private readonly Migration _migration;
        private readonly string _filename;

        private static Migration NeedsMigration(string filename)
        {
            return Migration.Nothing;
        }

        public static OldPhpProjReader TryCreate(string filename)
        {
            if (!File.Exists(filename))
            {
                return null;
            }
            Migration migration = NeedsMigration(filename);
            if (migration != Migration.Nothing)
            {
                return new OldPhpProjReader(filename, migration);
            }
            return null;
        }

        private OldPhpProjReader(string filename, Migration migration)
        {
            _filename = filename;
            _migration = migration;
        }

        public XmlDocument CreateProjectDocument(string importProjectFile, string projectName, string runtimeVersion, Func<string, bool> projectUpgrader)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Declared as flags, so values combine bitwise; zero means no migration is needed.
        /// </summary>
        [Flags]
        private enum Migration
        {
            Nothing = 0,
        }
    }
}
