/*
 * A MEF-exported service that answers project queries for the PHP tooling from the shared solution
 * hierarchy. It forwards open and close subscriptions straight to that hierarchy's events and
 * finds the file node for a path by searching the loaded projects. It resolves many kinds of host
 * objects to a project, recursing through the project-system wrappers until it reaches a hierarchy
 * or hits an unsupported type. It also builds profiler launch profiles for PHP projects with an
 * installed runtime on a built-in web host, and contributes a single "project opened" event
 * description.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.InteropServices;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.ProjectEvents;
using Renvilia.VisualStudio;
using Renvilia.VisualStudio.Imaging;
using Renvilia.VisualStudio.ProjectEvents.UI;
using Renvilia.VisualStudio.Resources;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Project.Immutable.Profiler;
using PHP.VisualStudio.Language.Editor;
using PHP.VisualStudio.Language.Nodes.Project;
using System.Collections;
using System.Windows.Controls;
using System.Windows.Media;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    [Export(typeof(IProjectManagerService))]
    [Export(typeof(IProjectEventsProvider))]
    [Export(typeof(IPhpProfilerLaunchProfileProvider))]
    public sealed class ProjectManagerService : IProjectManagerService, IProjectEventsProvider, IPhpProfilerLaunchProfileProvider
    {
        /// <summary>
        /// Fetches the singleton on every access instead of caching it, so each use sees whatever
        /// instance `GetInstance` currently returns.
        /// </summary>
        private SolutionHierarchy _solution => SolutionHierarchy.GetInstance();

        /// <summary>
        /// Handlers are attached to the hierarchy's own event, so unsubscribing goes through the
        /// same singleton; no handler list is kept here.
        /// </summary>
        public event EventHandler<ProjectEvent> ProjectOpened
        {
            add => _solution.ProjectAdded += value;
            remove => _solution.ProjectAdded -= value;
        }

        public event EventHandler<ProjectEvent> ProjectClosed
        {
            add => _solution.ProjectRemoved += value;
            remove => _solution.ProjectRemoved -= value;
        }

        IEnumerable<IProject> IProjectManagerService.Projects
        {
            get
            {
                _solution.Initialize();
                return _solution.Projects.Values;
            }
        }

        /// <summary>
        /// Returns the first node found while enumerating the project dictionary, or null if no
        /// project holds the file.
        /// </summary>
        IFileInfo IProjectManagerService.TryGetFileInfo(string filename)
        {
            foreach (var project in _solution.Projects)
            {
                var fileNode = project.Value.GetNode(filename);
                if (fileNode != null)
                {
                    return fileNode;
                }
            }

            return null;
        }

        /// <summary>
        /// A `ProjectHierarchy` decides by its own flag. Phar and folder projects always count as
        /// PHP, and any other project type does not.
        /// </summary>
        public bool IsPhpProject(IProject project)
        {
            if (project is ProjectHierarchy h)
            {
                return h.IsPhpProj;
            }

            return project is IPharProject || project is FolderProject;
        }

        IProject IProjectManagerService.TryGetProjectFromObject(object obj)
        {
            // A null argument is rejected up front. The hierarchy is initialized before any
            // lookup, so the first call may trigger loading.
            ExceptionUtils.ThrowIfNull(obj);

            _solution.Initialize();

            // obj is IVsHierarchy
            if (obj is IVsHierarchy)
            {
                // A hierarchy object that is not a COM object is passed through its `IUnknown`
                // pointer before the lookup.
                if (!Marshal.IsComObject(obj))
                {
                    obj = Marshal.GetObjectForIUnknown(Marshal.GetIUnknownForObject(obj));
                }

                return _solution.LookupProjectByHierarchy((IVsHierarchy)obj, ensureProjectLoaded: true);
            }

            // obj is ITextDocument
            if (obj is ITextDocument document)
            {
                return document.ResolveProject();
            }

            // obj is ITextView
            if (obj is ITextView textView)
            {
                // Tries the hierarchy attached to the native text view first. If that fails or
                // yields null, it falls back to resolving the project through the view's text
                // document.
                var vsTextView = textView.ToVsTextView();
                if (vsTextView != null)
                {
                    if (vsTextView.GetIVsHierarchy(out var vsHierarchy, out _) && vsHierarchy != null)
                    {
                        return _solution.LookupProjectByHierarchy(vsHierarchy, ensureProjectLoaded: true);
                    }
                }

                // iterate over all hierarchies to find the document 
                return textView.GetTextDocument().ResolveProject();
            }

            // obj is string dir or filename
            if (obj is string filenameOrDir && filenameOrDir.Length != 0)
            {
                // Trailing slashes are trimmed on both sides, so "C:\site\" matches a project dir
                // "C:\site", compared case-insensitively. If the directory does not match, the
                // project is asked whether it contains the path as a file. The first project
                // matching either way wins.
                var filenameOrDirSpan = filenameOrDir.AsSpan().TrimTrailingSlash();
                foreach (var item in _solution.Projects)
                {
                    var p = item.Value;

                    var projectdir = p.ProjectDir;
                    if (projectdir != null)
                    {
                        if (projectdir.AsSpan().TrimTrailingSlash().Equals(filenameOrDirSpan, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return p;
                        }
                    }

                    if (p.Contains(filenameOrDir))
                    {
                        return p;
                    }
                }

                return null; // not found
            }

            // obj is ConfiguredProject
            if (obj is ConfiguredProject configuredProject)
            {
                // A configured project is unwrapped to its unconfigured project. That in turn is
                // unwrapped to its host object, which normally re-enters the `IVsHierarchy` branch
                // above.
                return ((IProjectManagerService)this).TryGetProjectFromObject(configuredProject.UnconfiguredProject);
            }

            // obj is UnconfiguredProject
            if (obj is UnconfiguredProject unconfiguredProject)
            {
                return ((IProjectManagerService)this).TryGetProjectFromObject(unconfiguredProject.Services.HostObject);
            }

            // Any other type ends here. So does an empty string, because the string branch only
            // accepts non-empty text.
            throw new ArgumentException($"'{obj.GetType().Name}' cannot be resolved as a project object.");
        }

        public IEnumerable<IProjectEvent> CreateEvents(IProjectEventsController controller)
        {
            // Contributes exactly one event type, regardless of the controller.
            yield return new ProjectOpenedEvent();
        }

        IEnumerable<PhpProfilerLaunchProfile> IPhpProfilerLaunchProfileProvider.GetLaunchProfiles()
        {
            var manager = (IProjectManagerService)this;

            foreach (var p in manager.Projects)
            {
                // Enumerating `Projects` initializes the solution. Projects with no directory, or
                // that `IsPhpProject` rejects, produce no profile.
                if (string.IsNullOrEmpty(p.ProjectDir) || !manager.IsPhpProject(p))
                {
                    continue;
                }

                var runtime = p.Environment;
                if (!runtime.Id.IsPhp || !runtime.IsInstalled())
                {
                    continue; // skip PHP projects with invalid runtime
                }

                // Only the three built-in hosts get a profile; PHP projects on other hosts are
                // silently skipped.
                if (p.Environment.Id.HostName == ProjectProperties.KnownHost.PHPDev || p.Environment.Id.HostName == ProjectProperties.KnownHost.IISExpress || p.Environment.Id.HostName == ProjectProperties.KnownHost.IIS)
                {
                    // internal environment
                    // {name, "-S localhost:{port} -t {webroot}"}
                    var webroot = p.Settings.GetProperty<string>(ProjectProperties.WebRoot);
                    if (string.IsNullOrEmpty(webroot))
                    {
                        webroot = ".";
                    }

                    // The port is fixed at 8000. For example, a project "Site" with no web root
                    // set gets the name "Site (root: .)" and the arguments "-S localhost:8000 -t
                    // .", run from the project directory.
                    yield return new PhpProfilerLaunchProfile
                    {
                        Name = $"{p.ProjectName} (root: {webroot})",
                        WorkingPath = p.ProjectDir,
                        PhpExecutable = p.Environment.Id.Path,
                        PhpArguments = $"-S localhost:8000 -t {webroot}",
                    };
                }
            }
        }

        #region ProjectOpenedEvent

        /// <summary>
        /// Describes the project-opened trigger for the events UI. It supplies no custom control or
        /// display text, so both return null.
        /// </summary>
        class ProjectOpenedEvent : IProjectEvent, IProjectEventUI
        {
            private ImageSource _icon;

            public string Identifier => ProjectEventsConstants.OnProjectOpenedEventId;

            public string DisplayName => EventsTexts.EventProjectOpened;

            /// <summary>
            /// The 16x16 icon is created on first request and cached in `_icon` for later calls.
            /// </summary>
            ImageSource IProjectEventUI.Icon => _icon ?? (_icon = PHPToolsMonikers.PhpProjectNode.ToImageSource(16, 16, 0u));

            public void Dispose() { }

            UserControl IProjectEventUI.CreateControl(ProjectActionBinding binding) => null;

            string IProjectEventUI.GetDisplayText(ProjectActionBinding binding) => null;
        }

        #endregion
    }
}
