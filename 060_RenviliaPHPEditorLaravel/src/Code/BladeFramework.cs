/*
 * Registers Blade as a PHP framework with the editor through the MEF-exported
 * BladeFrameworkProvider, which reports one BladeFramework for every project. When a project
 * session is hooked, BladeExtensibilityVisitor runs over each source file as it is analysed. It
 * also runs once over every file already in the project on a thread-pool thread, so directive
 * lists fill in without blocking the caller. The framework offers no project creation,
 * environments, requirements or file extensions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Project;
using Attribute = System.ComponentModel.Composition.ExportAttribute;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Syntax;
using Renvilia.VisualStudio.Editor.Htmlx;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace Renvilia.PHP.Editor.Laravel.Code
{

    class BladeFramework : IPhpFramework, IEquatable<IPhpFramework>
    {
        const string _name = "Blade";
        public bool CanCreateNewProject => false;

        public object IconImage => null;

        public string Name => _name;

        public string[] PhpFileExtensions => EmptyArray<string>.Instance;

        IPhpFrameworkRequirement[] IPhpFramework.Requirements => EmptyArray<IPhpFrameworkRequirement>.Instance;

        public IEnumerable<PhpEnvironmentId> SupportedEnvironments => Enumerable.Empty<PhpEnvironmentId>();

        public string Url => @"https://laravel.com/docs/5.6/blade";

        public IEnumerable<IPropertyKey> UsedProjectProperties => Enumerable.Empty<IPropertyKey>();

        public string Vendor => _name;

        public string Description => null;

        public Task CreateNewProjectAsync(INewPhpProjectHost host, CancellationToken cancellationToken)
        {
            return null;
        }

        /// <summary>
        /// Equality is by type: every BladeFramework instance equals any other.
        /// </summary>
        public bool Equals(IPhpFramework other) => other is BladeFramework;

        public void HookProject(IPhpFrameworkProjectSession session)
        {
            // Keeps the directive data current as individual files are reanalysed.
            session.RegisterOnSourceFileAnalysed(file => ConstructProvider<BladeExtensibilityVisitor>.SourceFileAnalysed(session, file));

            // The initial scan of all project files runs in the background after the callback is
            // registered.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                foreach (var file in session.Project.EnumerateFiles())
                    ConstructProvider<BladeExtensibilityVisitor>.SourceFileAnalysed(session, file);
            });
        }
    }

    [Attribute(typeof(IPhpFrameworkResolver))]
    [Attribute(typeof(IPhpFrameworkProvider))]
    class BladeFrameworkProvider : IPhpFrameworkResolver, IPhpFrameworkProvider
    {
        public IEnumerable<IPhpFramework> GetFrameworks()
        {
            return new[] { new BladeFramework() };
        }

        public IProjectFrameworks ResolveFrameworks(IProject project)
        {
            return new BladeFrameworks(project);
        }

        private class BladeFrameworks : IProjectFrameworks
        {
            private readonly IProject _project;
            /// <summary>
            /// Shared across instances, so each project resolves to this same single-element list.
            /// </summary>
            private static readonly IPhpFramework[] _frameworks = new[] { new BladeFramework() };

            /// <summary>
            /// A null project is rejected at construction.
            /// </summary>
            internal BladeFrameworks(IProject project) => _project = project ?? throw new ArgumentNullException();

            public IEnumerable<IPhpFramework> Frameworks => _frameworks;
            private void FireFrameworksChanged() => FrameworksChanged?.Invoke(this, new FrameworksChangedEventArgs(_project));
            public event EventHandler<FrameworksChangedEventArgs> FrameworksChanged;
            public void Dispose() { }
        }
    }
}
