/*
 * Describes Smarty as a PHP framework and decides, per project, whether it applies.
 * SmartyFrameworkProvider exports both the framework list and a per-project resolver. Each
 * resolved SmartyFrameworks object listens to the project's update and reference-change events. It
 * reports the framework only while the project's tables contain the Smarty class, and raises
 * FrameworksChanged when that answer flips. When a project is hooked, the SmartyAssignVisitor
 * construct provider runs on each file as it is analysed, and once over all existing files on a
 * thread-pool thread.
 */
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.VisualStudio.Editor.Htmlx;
using Renvilia.VisualStudio.Smarty.PhpAnalysis;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.VisualStudio.Smarty.Framework
{
    internal class SmartyFramework : IPhpFramework
    {
        const string _name = "Smarty";

        public bool CanCreateNewProject => false;

        public object IconImage => null;

        public string Name => _name;

        public string[] PhpFileExtensions => Array.Empty<string>();

        IPhpFrameworkRequirement[] IPhpFramework.Requirements => new IPhpFrameworkRequirement[0];

        public string Url => "http://www.smarty.net/";

        public IEnumerable<IPropertyKey> UsedProjectProperties => new IPropertyKey[] { ProjectProperties.SmartyDelimiter };

        public string Vendor => _name;

        public string Description => null;

        public Task CreateNewProjectAsync(INewPhpProjectHost host, CancellationToken cancellationToken)
        {
            return null;
        }

        public bool Equals(IPhpFramework other)
        {
            // Equality compares names only, so any framework named "Smarty" equals this one. A
            // null argument gives false.
            return other != null && this.Name.Equals(other.Name);
        }

        public void HookProject(IPhpFrameworkProjectSession session)
        {
            // Keeps results current: each time the session finishes analysing a source file, the
            // Smarty construct provider runs on that file.
            session.RegisterOnSourceFileAnalysed((file) =>
            {
                ConstructProvider<SmartyAssignVisitor>.SourceFileAnalysed(session, file);
            });

            // Covers the files already enumerable at hook time with a single background pass. This
            // pass can run at the same time as the per-file callback above for the same file.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                foreach (var f in session.Project.EnumerateFiles())
                {
                    ConstructProvider<SmartyAssignVisitor>.SourceFileAnalysed(session, f);
                }
            });
        }
    }

    [Export(typeof(IPhpFrameworkProvider))]
    [Export(typeof(IPhpFrameworkResolver))]
    internal class SmartyFrameworkProvider : IPhpFrameworkResolver, IPhpFrameworkProvider
    {
        public IEnumerable<IPhpFramework> GetFrameworks()
        {
            return new[] { new SmartyFramework() };
        }

        public IProjectFrameworks ResolveFrameworks(IProject project)
        {
            return new SmartyFrameworks(project);
        }

        class SmartyFrameworks : IProjectFrameworks, IDisposable
        {
            private readonly IProject _project;
            private readonly IPhpFramework[] _frameworks;
            /// <summary>
            /// Starts false, so Frameworks stays empty until an update or reference-change event
            /// finds the Smarty class.
            /// </summary>
            private bool _isSmartyPresent;

            public SmartyFrameworks(IProject project)
            {
                _frameworks = new[] {new SmartyFramework()};

                // Throws on a null project before subscribing to any events, so a failed
                // construction leaves no handlers attached.
                this._project = project ?? throw new ArgumentNullException();

                // Only ICommonProjectContainer projects are subscribed. For any other project,
                // _isSmartyPresent stays false and Frameworks is always empty.
                if (_project is ICommonProjectContainer project2)
                {
                    project2.UpdateCompleted += OnUpdate;
                    project2.ReferencesChanged += OnUpdate;
                }
            }

            void OnUpdate(object sender, EventArgs e)
            {
                var isSmartyPresent = IsSmartyPresent();
                // Raises the event only when the answer changes, not on every project update. For
                // example, it goes false to true when the Smarty class first appears in the
                // tables, and true to false when a reference change removes it.
                if (isSmartyPresent != _isSmartyPresent)
                {
                    _isSmartyPresent = isSmartyPresent;
                    this.FrameworksChangedInvoke();
                }
            }

            public IEnumerable<IPhpFramework> Frameworks => _isSmartyPresent ? _frameworks : EmptyArray<IPhpFramework>.Instance;

            public event EventHandler<FrameworksChangedEventArgs> FrameworksChanged;

            /// <summary>
            /// Detaches the same handlers the constructor attached, using the same type test, so
            /// the project's events no longer reference this object.
            /// </summary>
            public void Dispose()
            {
                if (_project is ICommonProjectContainer project)
                {
                    project.UpdateCompleted -= OnUpdate;
                    project.ReferencesChanged -= OnUpdate;
                }
            }

            private bool IsSmartyPresent()
            {
                // Looks up the class named by SmartyAssignVisitor.SmartyClass in the project's
                // tables. A non-null result counts as Smarty being present.
                return _project is ICommonProjectContainer commonProject &&
                       ((IProject)commonProject).Tables.GetClass(SmartyAssignVisitor.SmartyClass) != null;
            }

            private void FrameworksChangedInvoke()
            {
                FrameworksChanged?.Invoke(this, new FrameworksChangedEventArgs(this._project));
            }

            private static bool IsSmartyClass(ITypeNode t)
            {
                return ((ITableWithQualifiedName)t).QualifiedName == SmartyAssignVisitor.SmartyClass;
            }
        }
    }
}
