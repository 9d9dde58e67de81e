/*
 * Makes Twig known to the PHP project system as a framework and tells when a project uses it.
 * TwigFrameworkProvider lists one TwigFramework and wraps each project in TwigFrameworks, which
 * watches the project's update and reference events and reports Twig only while one of
 * TwigParser's two environment class names is found in the project tables. Hooking the framework
 * into a project session runs TwigAssignVisitor's analysis on each analysed file, and once, on a
 * thread pool thread, over the files the project already has.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.Twig.Parser;
using Renvilia.VisualStudio.Editor.Htmlx;
using Renvilia.VisualStudio.Twig.Analysis;

namespace Renvilia.VisualStudio.Twig.Framework
{
    /// <summary>
    /// Simple framework that listens on Twig_Environment initialization and its template type.
    /// </summary>
    sealed class TwigFramework : IPhpFramework, IEquatable<IPhpFramework>
    {
        const string _name = "Twig";

        public bool CanCreateNewProject => false;

        public object IconImage => null;

        public string Name => _name;

        public string Description => Name;

        public string[] PhpFileExtensions => Array.Empty<string>();

        IPhpFrameworkRequirement[] IPhpFramework.Requirements => new IPhpFrameworkRequirement[0];

        public string Url => "https://twig.symfony.com/";

        public IEnumerable<IPropertyKey> UsedProjectProperties => Enumerable.Empty<IPropertyKey>();

        public string Vendor => _name;

        public Task CreateNewProjectAsync(INewPhpProjectHost host, CancellationToken cancellationToken)
        {
            return null;
        }

        /// <summary>
        /// Frameworks match by name alone, so any framework named "Twig" counts as equal; a null
        /// argument throws when its Name is read.
        /// </summary>
        public bool Equals(IPhpFramework other)
        {
            return Name.Equals(other.Name);
        }

        public void HookProject(IPhpFrameworkProjectSession session)
        {
            // Files analysed later reach the visitor through this callback; the queued work below
            // covers files present when the project is hooked.
            session.RegisterOnSourceFileAnalysed(file =>
            {
                ConstructProvider<TwigAssignVisitor>.SourceFileAnalysed(session, file);
            });

            // Runs on the thread pool so hooking returns without waiting for the scan of all
            // project files.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // analyze the project sources
                foreach (IFileInfo file in global::PHP.VisualStudio.Language.Nodes.Helpers.NodeHelpers.EnumerateFiles(session.Project))
                {
                    ConstructProvider<TwigAssignVisitor>.SourceFileAnalysed(session, file);
                }
            });
        }
    }

    /// <summary>
    /// Resolves one framework for the project.
    /// </summary>
    [Export(typeof(IPhpFrameworkResolver))]
    [Export(typeof(IPhpFrameworkProvider))]
    sealed class TwigFrameworkProvider : IPhpFrameworkResolver, IPhpFrameworkProvider
    {
        public IEnumerable<IPhpFramework> GetFrameworks() => new[] { new TwigFramework() };

        public IProjectFrameworks ResolveFrameworks(Renvilia.PHP.Nodes.Project.IProject project) => new TwigFrameworks(project);

        sealed class TwigFrameworks : IProjectFrameworks, IDisposable
        {
            IProject Project { get; }

            public TwigFrameworks(IProject project)
            {
                // A null project throws at once, since every later check reads Project.
                Project = project ?? throw new ArgumentNullException();

                if (Project is global::PHP.VisualStudio.Language.Nodes.Project.ICommonProjectContainer commonProject)
                {
                    // Both events lead to the same recheck, since new sources or references can
                    // add or remove the environment class.
                    commonProject.UpdateCompleted += OnUpdate;
                    commonProject.ReferencesChanged += OnUpdate;
                }
            }

            void OnUpdate(object sender, System.EventArgs e)
            {
                var value = IsTwigPresent(Project as global::PHP.VisualStudio.Language.Nodes.Project.ICommonProjectContainer);
                // FrameworksChanged is raised only when presence flips, e.g. false to true after a
                // reference brings in the class; repeated updates with the same answer stay
                // silent.
                if (value != _isTwigPresent)
                {
                    _isTwigPresent = value;
                    FrameworksChangedInvoke();
                }
            }

            /// <summary>
            /// Until an update finds the class, _isTwigPresent stays false and the list is empty.
            /// </summary>
            public IEnumerable<IPhpFramework> Frameworks => _isTwigPresent
                ? new IPhpFramework[] { new TwigFramework() }
                : EmptyArray<IPhpFramework>.Instance;

            bool _isTwigPresent;

            public event EventHandler<FrameworksChangedEventArgs> FrameworksChanged;

            public void Dispose()
            {
                if (Project is global::PHP.VisualStudio.Language.Nodes.Project.ICommonProjectContainer commonProject)
                {
                    commonProject.UpdateCompleted -= OnUpdate;
                    commonProject.ReferencesChanged -= OnUpdate;
                }
            }

            /// <summary>
            /// Check if there is defined <c>Twig_Environment</c> class.
            /// </summary>
            static bool IsTwigPresent(global::PHP.VisualStudio.Language.Nodes.Project.ICommonProjectContainer project)
            {
                // A project that isn't a common project container arrives here as null and reports
                // no Twig.
                return project != null && (project.Tables.GetClass(TwigParser.Twig_Environment_2) != null || project.Tables.GetClass(TwigParser.Twig_Environment) != null);
            }

            void FrameworksChangedInvoke() => FrameworksChanged?.Invoke(this, new FrameworksChangedEventArgs(Project));
        }
    }
}
