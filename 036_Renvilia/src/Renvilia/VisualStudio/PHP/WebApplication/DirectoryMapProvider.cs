/*
 * Base for providers that map a remote debugger path to local project folders, holding the
 * project's local root with any web root appended. Derived classes implement GetMapping; the
 * static factories choose between a manual mapping, when the mapping provider returns one, and the
 * segment-matching provider, which Create additionally wraps with reference mappings.
 */
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.ProjectSystem;
using PHP.VisualStudio.Debugger;
using System;
using System.Collections.Generic;
using System.IO;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    public abstract class DirectoryMapProvider : IDirectoryMapProvider
    {
        protected readonly IProjectFolder _project;
        protected readonly string _projectFolder;

        public DirectoryMapProvider(IProjectFolder project)
        {
            _project = project;
            string projectFolder = project.ProjectDir;
            string webRoot = project.GetWebRoot();
            if (!string.IsNullOrEmpty(webRoot))
            {
                projectFolder = Path.Combine(projectFolder, webRoot);
            }
            _projectFolder = Microsoft.VisualStudioTools.CommonUtils.TrimEndSeparator(projectFolder);
        }

        public abstract IReadOnlyList<DirectoryMap> GetMapping(string remotePath);

        protected static string RemoveFilePrefix(string remotePath)
        {
            string prefix = "file://";
            if (remotePath.StartsWith(prefix))
            {
                remotePath = remotePath.Substring(prefix.Length, remotePath.Length - prefix.Length);
            }
            return remotePath;
        }

        protected static string NormalizeSlashes(string path)
        {
            // Converts every backslash to a forward slash so local and remote paths split the same
            // way.
            return path.Replace("\\", "/");
        }

        public static DirectoryMapProvider Create(IProject project, IPathMappingProvider mappingProvider)
        {
            var pathMapping = mappingProvider.GetPathMapping();
            // A non-null manual mapping takes precedence over automatic matching.
            if (pathMapping != null)
            {
                return new ManualMapProvider(project, pathMapping);
            }
            var mapProvider = new GeneralDirectoryMapProvider(project);
            return new ReferenceMapProvider(project, mapProvider);
        }

        public static DirectoryMapProvider CreateFromProjectFolder(IProjectFolder project, IPathMappingProvider mappingProvider)
        {
            var pathMapping = mappingProvider.GetPathMapping();
            if (pathMapping != null)
            {
                return new ManualMapProvider(project, pathMapping);
            }
            return new GeneralDirectoryMapProvider(project);
        }
    }
}
