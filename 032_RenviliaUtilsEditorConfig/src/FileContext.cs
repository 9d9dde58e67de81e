/*
 * Answers convention lookups for one file by asking its Workspace for the matching .editorconfig
 * sections and caching them. The cache is tied to the workspace Version, so any invalidation that
 * bumps the version makes the next lookup resolve again. Sections come back nearest directory
 * first.
 */
using IniParser.Model;
using System;
using System.Collections.Generic;

namespace Renvilia.Utils.EditorConfig
{
    /// <summary>
    /// Context of parsed file.
    /// </summary>
    internal class FileContext : IConventionContext
    {
        /// <summary>
        /// Starts at -1, which differs from a new workspace's version 0, so the first lookup always
        /// resolves sections.
        /// </summary>
        private int WorkspaceVersion { get; set; } = -1;

        public FileContext(Workspace workspace, string fileName)
        {
            Workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
            FullPath = fileName ?? throw new ArgumentNullException(nameof(fileName));
        }

        public string FullPath { get; }

        /// <summary>
        /// Collection of found section rules.
        /// </summary>
        private IList<SectionData> Sections { get; set; }

        /// <summary>
        /// Reference to workspace.
        /// </summary>
        private Workspace Workspace { get; }

        /// <summary>
        /// Ensure sections are resolved.
        /// </summary>
        private IList<SectionData> EnsureSections()
        {
            if (WorkspaceVersion != Workspace.Version)
            {
                Sections = Workspace.ResolveSections(FullPath);
                WorkspaceVersion = Workspace.Version;
            }
            
            return Sections;
        }

        public bool TryGetConvention(string name, out string value)
        {
            var sections = EnsureSections();
            if (sections != null)
            {
                // The first non-null key value wins, so a nearer .editorconfig overrides the ones
                // in parent directories.
                for (var i = 0; i < sections.Count; i++)
                    if ((value = sections[i].Keys[name]) != null) return true;
            }

            value = null;
            return false;
        }

        public bool IsEmpty => EnsureSections().Count == 0;
    }
}
