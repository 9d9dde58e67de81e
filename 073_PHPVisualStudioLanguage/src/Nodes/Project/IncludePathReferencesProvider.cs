/*
 * Turns the include_path setting of PHP project hierarchies into folder references. The nested
 * collection reads the setting on a background task when it is built, and again whenever the
 * settings report a change to that key. If the text differs from the last value seen, the
 * collection splits it on semicolons, trims each entry and resolves it against ProjectDir. Empty
 * entries and missing directories are skipped, and each remaining folder becomes a recursive
 * folder reference built by the imported factory. The new array replaces References and
 * ReferencesChanged is raised; Dispose clears the list and detaches from the settings.
 */
namespace PHP.VisualStudio.Language.Nodes.Project
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Renvilia.VisualStudio.Shell;
    using Renvilia.PHP.Nodes.Project;
    using Renvilia.PHP.Nodes.Providers;
    using Renvilia.PHP.Syntax;
    using PHP.VisualStudio.Language.Nodes;
    using PHP.VisualStudio.Language.Nodes.Helpers;

    /// <summary>
    /// Resolves project references by looking up the project's include_path for additional folders and resolving them as "references". Contains <see cref="IMergedReference"/>s.
    /// </summary>
    [Export(typeof(IReferencesProvider))]
    public sealed class IncludePathReferencesProvider : IReferencesProvider
    {
        #region IReferencesProvider

        /// <summary>
        /// Imported by MEF composition and handed to each collection, which uses it to build one
        /// folder reference per include_path entry. While it is null, GetReferences returns null.
        /// </summary>
        [Import]
        INodesFactoryService NodesFactoryService { get; set; }

        IProjectReferences IReferencesProvider.GetReferences(IProject project)
        {
            ExceptionUtils.ThrowIfNull(project);

            if (this.NodesFactoryService == null || project is not ProjectHierarchy)
            {
                return null;
            }

            return new IncludePathReferences(project, this.NodesFactoryService);
        }

        #endregion

        #region IncludePathReferences

        /// <summary>
        /// Listens to include_path changes and recreates references if the include_path changes.
        /// </summary>
        sealed class IncludePathReferences : IProjectReferences
        {
            private readonly IProject _project;
            private readonly INodesFactoryService _nodesFactoryService;
            /// <summary>
            /// Starts as an empty array and is replaced as a whole after each changed include_path,
            /// so a reader holds either the old array or the new one.
            /// </summary>
            public IEnumerable<IReference> References { get; private set; } = EmptyArray<IReference>.Instance;

            /// <summary>
            /// Gets the include_paths property key.
            /// </summary>
            PropertyKey<string> IncludePathsProperty => ProjectProperties.IncludePaths;

            /// <summary>
            /// Determines if include_path has changed.
            /// </summary>
            string IncludePathsValue { get; set; } = string.Empty;

            /// <summary>
            /// The first update runs on a thread-pool task that is not awaited. References may
            /// still be empty when the constructor returns; it is filled later, together with a
            /// ReferencesChanged notification.
            /// </summary>
            public IncludePathReferences(IProject project, INodesFactoryService nodesFactoryService)
            {
                _project = project ?? throw new ArgumentNullException(nameof(project));
                _nodesFactoryService = nodesFactoryService ?? throw new ArgumentNullException(nameof(nodesFactoryService));

                // Adding event to project settings on change
                if (project.Settings != null)
                {
                    project.Settings.PropertyChanged += Settings_PropertyChanged;
                }

                UpdatePropertyValuesAsync();
            }

            /// <summary>
            /// Updates references when include_paths is changed.
            /// </summary>
            private void Settings_PropertyChanged(object sender, ProjectPropertyChangedEventArgs e)
            {
                // Changes to any other property are ignored.
                if (this.IncludePathsProperty == e.PropertyKey)
                {
                    this.UpdatePropertyValuesAsync();
                }
            }

            /// <summary>
            /// Asynchronously updates references based on the include_path value.
            /// </summary>
            private Task UpdatePropertyValuesAsync() => Task.Run(() =>
            {
                if (_project.Settings == null)
                    return;

                // Comparing with the last seen text means an event that leaves the text the same
                // causes no rebuild and no event. Since the initial value is empty, an empty or
                // missing setting on the first run also raises nothing.
                var prev = this.IncludePathsValue ?? string.Empty;
                try
                {
                    var includePath = _project.Settings.GetProperty(this.IncludePathsProperty) ?? string.Empty;

                    if (includePath != prev)
                    {
                        this.IncludePathsValue = includePath;
                        // ToArraySafe runs the lazy iterator here. All path resolution and error
                        // logging therefore happen on this background task, not when References is
                        // enumerated.
                        this.References = CollectReferences(includePath).ToArraySafe();
                        GuardedOperations.RaiseEvent(this, this.ReferencesChanged, new RefrencesChangedEventArgs(_project));
                    }
                }
                catch (Exception ex)
                {
                    // If collecting throws, IncludePathsValue already holds the new text, so that
                    // same value is not retried until the setting changes again.
                    _project.LogError($"Error updating include_path: {ex.Message}");
                }
            });

            /// <summary>
            /// Collects references based on the included paths.
            /// </summary>
            private IEnumerable<IReference> CollectReferences(string include_paths)
            {
                if (string.IsNullOrWhiteSpace(include_paths))
                {
                    yield break;
                }

                // For example, "lib; vendor/pkg/ ;;" gives "lib", " vendor/pkg/ " and " ". Empty
                // entries are dropped but blank ones are kept. The trim below turns these into
                // "lib", "vendor/pkg" and an empty string, which is skipped.
                var paths = include_paths.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var pname in paths)
                {
                    // Clean the path (removing whitespace and unnecessary separators)
                    var portablePath = pname.Trim(' ', '\t', Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (portablePath.Length == 0)
                    {
                        continue;
                    }

                    string fullpath;

                    try
                    {
                        // Trimming leading separators makes an entry like "\shared" relative, so
                        // it is placed under ProjectDir. An entry with a drive such as "C:\php"
                        // stays absolute, because Path.Combine returns a rooted second argument as
                        // is. GetFullPath also resolves ".." segments.
                        fullpath = Path.GetFullPath(Path.Combine(_project.ProjectDir, portablePath));
                        if (!Directory.Exists(fullpath))
                        {
                            _project.LogError($"Specified include_path '{portablePath}' does not exist, ignoring.");
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A path that cannot be resolved, for example one with invalid characters,
                        // is logged and skipped without stopping the remaining entries.
                        _project.LogError($"Error resolving include_path '{portablePath}': {ex.Message}");
                        continue;
                    }

                    if (fullpath != null)
                    {
                        // The trimmed entry text becomes the display name. The resolved folder
                        // serves as both the path and the project directory, and its
                        // subdirectories are included.
                        yield return _nodesFactoryService.CreateReferenceFromFolder(
                            path: fullpath,
                            name: portablePath,
                            settings: null,
                            projectDir: fullpath,
                            includeSubdirectories: true,
                            includedFiles: null);
                    }
                }
            }

            /// <summary>
            /// Releases resources.
            /// </summary>
            public void Dispose()
            {
                // Clearing and unsubscribing both depend on Settings being present, matching the
                // constructor, which subscribed only in that case.
                if (_project != null && _project.Settings != null)
                {
                    this.References = EmptyArray<IReference>.Instance;
                    _project.Settings.PropertyChanged -= this.Settings_PropertyChanged;
                }
            }

            /// <summary>
            /// Occurs when references collection changed.
            /// </summary>
            public event EventHandler<RefrencesChangedEventArgs> ReferencesChanged;
        }

        #endregion
    }
}
