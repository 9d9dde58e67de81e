/*
 * Turns folder selectors added at runtime into EditorConfig-style conventions whose value is
 * "off". SetProblemsSelector parses a selector into a sub-path matcher and stores it with a
 * predicate over convention names. GetContext builds a per-file context that works out the file's
 * path relative to its project folder. Each context scans the workspace's shared entry list on
 * every query, so it also sees entries added after it was created. Adding or clearing entries
 * raises OnChange so consumers can drop cached contexts, while directory and editorconfig-file
 * invalidation always return false.
 */
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.Utils.EditorConfig;

namespace Renvilia.PHP.LanguageServer.Project.EditorConfig
{
    /// <summary>
    /// Implements convention provider for use with roslyn based EditorConfig implementation.
    /// </summary>
    internal sealed class WorkspaceConventions : IConventionProvider
    {
        sealed class FileContext : IConventionContext
        {
            /// <summary>
            /// Index in FullPath where the project-relative part starts; 0 means selectors see the
            /// whole path.
            /// </summary>
            readonly int _SubPathFrom;

            WorkspaceConventions Workspace { get; }

            public string FullPath { get; }

            public ReadOnlySpan<char> SubPath => FullPath.AsSpan(_SubPathFrom);

            public FileContext(WorkspaceConventions workspace, WorkspaceProject project, string fullPath)
            {
                this.Workspace = workspace;
                this.FullPath = fullPath;

                // caculate relative path
                if (project.HasFolderForDocument(fullPath.AsSpan(), out _, out var relative))
                {
                    // The relative path is taken as the tail of fullPath, e.g. "/ws/src/a.php" (13
                    // chars) with relative "src/a.php" (9) gives 4, so SubPath is "src/a.php".
                    _SubPathFrom = fullPath.Length - relative.Length;
                }
                else
                {
                    // A file outside every project folder is matched by its full path.
                    _SubPathFrom = 0;
                }
            }

            /// <summary>
            /// Determines whether this instance contains no dynamic values.
            /// </summary>
            public bool IsEmpty
            {
                get
                {
                    // The list is read live, so the result changes as selectors are added or
                    // cleared.
                    var ignored = this.Workspace._ignoredProblemsByFolder;
                    for (int i = 0; i < ignored.Count; i++)
                    {
                        // A matching selector makes the context non-empty even if its predicate
                        // would reject every convention name.
                        if (ignored[i].Selector(this.SubPath)) return false;
                    }

                    return true;
                }
            }

            /// <summary>
            /// Entries are checked in the order they were added, and the first one whose selector
            /// and predicate both match answers "off".
            /// </summary>
            public bool TryGetConvention(string convention, out string value)
            {
                var ignored = this.Workspace._ignoredProblemsByFolder;
                for (int i = 0; i < ignored.Count; i++)
                {
                    var e = ignored[i];

                    if (e.Selector(this.SubPath))
                    {
                        if (e.Predicate(convention))
                        {
                            value = "off";
                            return true;
                        }
                    }
                }

                value = null;
                return false;
            }
        }

        /// <summary>
        /// Used when no predicate is given, so a matching selector turns every convention off for
        /// that path.
        /// </summary>
        static readonly Predicate<string> s_truepredicate = _ => true;
        /// <summary>
        /// Read directly by every FileContext through its Workspace reference rather than copied.
        /// </summary>
        readonly List<Entry> _ignoredProblemsByFolder = new List<Entry>();
        readonly WorkspaceProject _project;

        struct Entry
        {
            public SubPathMatchCallback Selector;
            public Predicate<string> Predicate;
        }

        public void SetProblemsSelector(string selector, Predicate<string>? predicate = null)
        {
            // A selector that cannot be parsed adds nothing and raises no change event.
            if (SubPathMatchFactory.TryCreateMatcher(selector.AsSpan(), out var subpath))
            {
                _ignoredProblemsByFolder.Add(new Entry { Selector = subpath, Predicate = predicate ?? s_truepredicate });

                FireConventionsOnChange();
            }
        }

        public void ClearProblemsSelector(bool value)
        {
            var count = _ignoredProblemsByFolder.Count;
            _ignoredProblemsByFolder.Clear();
            // The event fires only if the list held entries before clearing.
            if (count != _ignoredProblemsByFolder.Count)
            {
                FireConventionsOnChange();
            }
        }

        public WorkspaceConventions(WorkspaceProject project)
        {
            // Needed because each FileContext resolves relative paths through this project.
            _project = project ?? throw new ArgumentNullException(nameof(project));
        }

        /// <summary>
        /// Emits <see cref="OnChange"/> event, where we may allow to invalidate convention contexts.
        /// </summary>
        void FireConventionsOnChange() => FireConventionsOnChange(this, EventArgs.Empty);

        void FireConventionsOnChange(object? sender, EventArgs args)
        {
            OnChange?.Invoke(sender, args);
        }

        #region IConventionProvider

        public void Dispose()
        {
        }

        public event EventHandler? OnChange;

        /// <summary>
        /// A new context is built on each call and none is cached here.
        /// </summary>
        public IConventionContext GetContext(string fullPath)
        {
            return new FileContext(this, _project, fullPath);
        }

        /// <summary>
        /// Conventions here come only from registered selectors, so editorconfig file changes leave
        /// them as they are.
        /// </summary>
        public bool InvalidateEditorConfigFile(string fullPath, bool isReal)
        {
            return false;
        }

        public bool InvalidateDirectory(string fullPath)
        {
            return false;
        }

        #endregion
    }
}
