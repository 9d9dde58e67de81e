/*
 * Extends the main directory mapping with one mapping per project reference that carries a SubPath
 * property, read through the DTE automation model on the UI thread. On first use GetMapping reads
 * the references, pairing each referenced project's folder with its SubPath, and sorts them by
 * descending remote path; each SubPath is then resolved against the main mapping's remote path and
 * listed ahead of the main mapping. A failure while reading references is remembered and makes
 * every later call return null.
 */
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.ProjectSystem;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using PHP.Project;
using PHP.VisualStudio.Debugger;
using System;
using System.Collections.Generic;
using System.IO;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    /// <summary>
    /// Provides directory mappings between files in the current project and external references.
    /// </summary>
    internal class ReferenceMapProvider : DirectoryMapProvider
    {
        /// <summary>
        /// The main mapping provider.
        /// </summary>
        IDirectoryMapProvider _mainMapProvider;

        /// <summary>
        /// The obtained mappings involving project references.
        /// </summary>
        private List<DirectoryMap> _referenceMapping;

        /// <summary>
        /// Set when reading references throws; from then on GetMapping returns null without
        /// retrying.
        /// </summary>
        private bool _referenceMappingFailed;

        private IProject Project { get; }

        internal ReferenceMapProvider(IProject project, IDirectoryMapProvider mainMapProvider) : base(project)
        {
            _mainMapProvider = mainMapProvider;
            this.Project = project;
        }

        private void Initialize()
        {
            Project project = this.Project.GetService<Project>();
            // Without a DTE project the list stays null, so Initialize runs again on the next
            // GetMapping call.
            if (project == null) return;
            try
            {
                _referenceMapping = GetReferencesSubPaths(project);
            }
            catch
            {
                _referenceMappingFailed = true;
            }
            if (_referenceMapping != null)
            {
                _referenceMapping.Sort(new MappingComparer());
                // Ascending then reversed, so a remote path like /a/b comes before /a and a more
                // specific path is listed ahead of its parent.
                _referenceMapping.Reverse(); // sort by descending remote path order
            }
        }

        /// <summary>
        /// Gets SubPath property of a project item.
        /// </summary>
        private static string GetSubPathProperty(ProjectItem projItem)
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetSubPathProperty");
            string value = null;
            try
            {
                // Any failure, such as an item without SubPath, yields null, and a non-string
                // value also gives null.
                value = projItem.Properties.Item("SubPath").Value as string;
            }
            catch { }
            return value;
        }

        private static Dictionary<string, string> GetReferences(Project project)
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetReferences");
            VSLangProj.VSProject vsProject = project.Object as VSLangProj.VSProject;
            if (vsProject == null || vsProject.References == null ||
                vsProject.References.Count == 0) return null;
            var projects = new Dictionary<string, string>(vsProject.References.Count);
            foreach (VSLangProj.Reference reference in vsProject.References)
            {
                if (reference.SourceProject == null) continue;
                var path = Path.GetDirectoryName(reference.SourceProject.FullName);
                // Keyed by reference name with the source project's directory; references without
                // a source project are skipped, and a duplicate name makes Add throw.
                projects.Add(reference.Name, path);
            }
            return projects;
        }

        /// <summary>
        /// Gets a list of directory SubPaths added to web root of an ASP.NET Web Application project.
        /// </summary>
        private static List<DirectoryMap> GetReferencesSubPaths(Project project)
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetReferencesSubPaths");
            ProjectItem references = project.ProjectItems.Item("References");
            var refProjects = GetReferences(project);
            var mapping = new List<DirectoryMap>(references != null ? references.ProjectItems.Count : 0);
            // No References item gives an empty, not null, list, which Initialize keeps as a
            // successful result.
            if (references == null) return mapping;
            foreach (ProjectItem projItem in references.ProjectItems)
            {
                string subPathProperty = GetSubPathProperty(projItem);
                if (!string.IsNullOrEmpty(subPathProperty))
                {
                    // The lookup needs an entry from GetReferences under the item's name; when it
                    // is missing, or GetReferences returned null, an exception reaches Initialize
                    // and is recorded as failure.
                    mapping.Add(new DirectoryMap(refProjects[projItem.Name], subPathProperty));
                }
            }
            return mapping;
        }

        public override IReadOnlyList<DirectoryMap> GetMapping(string remotePath)
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetMapping");
            var map = _mainMapProvider.GetMapping(remotePath);
            if (map == null || _referenceMappingFailed) return null;
            if (_referenceMapping == null) Initialize();
            if (_referenceMappingFailed) return null;
            var resultMapping = new List<DirectoryMap>();
            // Outside the Custom host, having no reference mappings yields a single default
            // DirectoryMap instead of the main mapping; the Custom host keeps the main mapping
            // even without references.
            if (!string.Equals(this.Project.Environment.Id.HostName, "Custom", StringComparison.OrdinalIgnoreCase)
                && (_referenceMapping == null || _referenceMapping.Count == 0))
            {
                global::PHP.Project.Utils.OutputDebugMessage("No directory mapping established.");
                resultMapping.Add(new DirectoryMap());
            }
            else
            {
                // Only the first entry of the main result is used, and it is added after the
                // reference mappings.
                var mainMapping = map[0];
                AggregateMappings(mainMapping, resultMapping);
                resultMapping.Add(mainMapping);
            }
            return resultMapping;
        }

        private void AggregateMappings(DirectoryMap mainMapping, List<DirectoryMap> resultMapping)
        {
            if (_referenceMapping == null) return;
            var remoteMainUri = Microsoft.VisualStudioTools.CommonUtils.MakeUri(mainMapping.RemotePath, true, UriKind.RelativeOrAbsolute, "path");
            foreach (var map in _referenceMapping)
            {
                // Each SubPath is resolved against the main remote path with standard relative-URI
                // rules; the absolute URI, without its trailing separator, becomes the remote side
                // paired with the referenced project's folder.
                var uri = new Uri(remoteMainUri, map.RemotePath);
                string remote = Microsoft.VisualStudioTools.CommonUtils.TrimEndSeparator(uri.AbsoluteUri);
                resultMapping.Add(new DirectoryMap(map.LocalPath, remote));
            }
        }

        /// <summary>
        /// Compares the remote paths of two DirectoryMaps objects.
        /// </summary>
        internal class MappingComparer : IComparer<DirectoryMap>
        {
            public int Compare(DirectoryMap a, DirectoryMap b)
            {
                string remoteA = NormalizePath(a.RemotePath);
                string remoteB = NormalizePath(b.RemotePath);
                return string.Compare(remoteA, remoteB);
            }

            private static string NormalizePath(string path)
            {
                path = Microsoft.VisualStudioTools.CommonUtils.NormalizeDirectoryPath(path);
                path = Path.GetFullPath(path);
                // Paths are made full and upper-cased so ordering ignores case; a relative path is
                // made full against the current directory.
                return path.ToUpperInvariant();
            }
        }
    }
}
