using System;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.Shell;

namespace Renvilia.VisualStudio.ProjectSystem
{
    /// <summary>
    /// Provides <see cref="ProjectImageMoniker"/> instances which are used to provide icons for tree nodes in the Solution Explorer.
    /// </summary>
    internal static class ProjectImageMonikers
    {
        // The index of the icon in the imagemanifest.
        private const int ProjectIcon = 0;
        /// <summary>
        /// Each index must match the position of its image in the manifest; reordering here without
        /// the manifest shows the wrong icon.
        /// </summary>
        private const int FileIcon = 1;
        /// <summary>
        /// Indices 2 to 5 and 7 are reserved slots with no moniker exposed yet.
        /// </summary>
        private const int Dependency = 2;
        private const int DependencyNotListed = 3;
        private const int DependencyMissing = 4;
        private const int DependencyReplaced = 5;
        private const int SmartyTemplate = 6;
        /// <summary>
        /// Must match the GUID declared in the image manifest, or every moniker below resolves to
        /// no image.
        /// </summary>
        private const int TwigTemplate = 7;

        /// <summary>
        /// Guid of the icons manifest file.
        /// </summary>
        private static readonly Guid ManifestGuid = new Guid("{89320D42-7831-4F47-839A-C227D3A60919}");

        /// <summary>
        /// Node for the root of a PHP project.
        /// </summary>
        public static ProjectImageMoniker PhpProjectNode => new ProjectImageMoniker(ManifestGuid, ProjectIcon);

        /// <summary>
        /// Node for a file in a PHP project.
        /// </summary>
        public static ProjectImageMoniker PhpFileNode => new ProjectImageMoniker(ManifestGuid, FileIcon);

        /// <summary>
        /// Node for a Smarty template file.
        /// </summary>
        public static ProjectImageMoniker SmartyNode => new ProjectImageMoniker(ManifestGuid, SmartyTemplate);
    }
}
