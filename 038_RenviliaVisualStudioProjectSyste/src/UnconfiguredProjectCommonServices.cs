/*
 * Bundles the unconfigured project, its threading service and its active configured project into
 * one MEF export. Other components can then import a single service instead of three separate
 * imports.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.ProjectSystem;

namespace Renvilia.VisualStudio.ProjectSystem {
    [Export(typeof(IUnconfiguredProjectCommonServices))]
    internal class UnconfiguredProjectCommonServices : IUnconfiguredProjectCommonServices
    {
        readonly UnconfiguredProject _project;
        /// <summary>
        /// Lazy, so the threading service is resolved only when ThreadingService is first read.
        /// </summary>
        readonly Lazy<IProjectThreadingService> _threadingService;
        readonly ActiveConfiguredProject<ConfiguredProject> _activeConfiguredProject;

        public IProjectThreadingService ThreadingService => _threadingService.Value;

        public UnconfiguredProject Project => _project;

        /// <summary>
        /// Reads Value on every access, so callers get whichever configuration is active at that
        /// moment rather than one captured at construction.
        /// </summary>
        public ConfiguredProject ActiveConfiguredProject => _activeConfiguredProject.Value;

        [ImportingConstructor]
        public UnconfiguredProjectCommonServices(
            UnconfiguredProject project, 
            Lazy<IProjectThreadingService> threadingService, 
            ActiveConfiguredProject<ConfiguredProject> activeConfiguredProject)
        {
            _project = project;
            _threadingService = threadingService;
            _activeConfiguredProject = activeConfiguredProject;
        }
    }
}
