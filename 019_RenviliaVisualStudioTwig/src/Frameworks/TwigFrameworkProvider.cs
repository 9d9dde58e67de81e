/*
 * One class is exported through MEF as both the framework list and the per-project resolver.
 * GetFrameworks returns a new single-element array holding a TwigFramework. ResolveFrameworks
 * wraps each project in a TwigFrameworks object. That object reports Twig only while the project's
 * tables contain the Twig_Environment class, and it checks again on every read of Frameworks
 * rather than caching the answer. It turns the project container's UpdateCompleted and
 * ReferencesChanged events into FrameworksChanged, so listeners re-read Frameworks after code or
 * references change. Dispose removes both handlers.
 */
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.VisualStudio.Twig.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Renvilia.VisualStudio.Twig.Frameworks
{
    /// <summary>
    /// Frameworks resolver and provider for Twig engine.
    /// </summary>
    [Export(typeof(IPhpFrameworkResolver))]
    [Export(typeof(IPhpFrameworkProvider))]
    internal class TwigFrameworkProvider : IPhpFrameworkResolver, IPhpFrameworkProvider
    {
        public IEnumerable<IPhpFramework> GetFrameworks()
        {
            return new[] {
                // TWIG
                new TwigFramework()
            };
        }

        public IProjectFrameworks ResolveFrameworks(IProject project)
        {
            return new TwigFrameworks(project);
        }

        /// <summary>
        /// Represents (TWIG) frameworks resolved for a particular project.
        /// </summary>
        private class TwigFrameworks : IProjectFrameworks, IDisposable
        {
            /// <summary>
            /// A list of framworks represented in a IPhpFramework form.
            /// </summary>
            readonly IPhpFramework[] _frameworks = new[]
                        {
                            new TwigFramework()
                        };

            readonly IPhpFramework[] _empty = new IPhpFramework[0];

            readonly IProject _project;

            /// <summary>
            /// A null project throws ArgumentNullException. A project that is not an
            /// ICommonProjectContainer is accepted but never raises change events and always
            /// reports no frameworks.
            /// </summary>
            internal TwigFrameworks(IProject project)
            {
                if (project == null)
                {
                    throw new ArgumentNullException();
                }

                _project = project;

                if (_project is global::PHP.VisualStudio.Language.Nodes.Project.ICommonProjectContainer)
                {
                    (_project as global::PHP.VisualStudio.Language.Nodes.Project.ICommonProjectContainer).UpdateCompleted += TwigFrameworks_UpdateCompleted;
                    (_project as global::PHP.VisualStudio.Language.Nodes.Project.ICommonProjectContainer).ReferencesChanged += TwigFrameworks_ReferencesChanged;
                }
            }

            private void TwigFrameworks_ReferencesChanged(object sender, EventArgs e)
            {
                FrameworksChangedInvoke();
            }

            private void TwigFrameworks_UpdateCompleted(object sender, EventArgs e)
            {
                FrameworksChangedInvoke();
            }

            public IEnumerable<IPhpFramework> Frameworks
            {
                get
                {
                    // Example: while the tables lack Twig_Environment, the shared empty array is
                    // returned; once an update adds that class, the next read returns the single
                    // TwigFramework.
                    if (!IsTwigPresent())
                        return _empty;

                    return _frameworks;
                }
            }

            public event EventHandler<FrameworksChangedEventArgs> FrameworksChanged;

            /// <summary>
            /// Removes the same two handlers the constructor added, so the project's events no
            /// longer hold a reference to this object.
            /// </summary>
            public void Dispose()
            {
                if (_project is global::PHP.VisualStudio.Language.Nodes.Project.ICommonProjectContainer)
                {
                    (_project as global::PHP.VisualStudio.Language.Nodes.Project.ICommonProjectContainer).UpdateCompleted -= TwigFrameworks_UpdateCompleted;
                    (_project as global::PHP.VisualStudio.Language.Nodes.Project.ICommonProjectContainer).ReferencesChanged -= TwigFrameworks_ReferencesChanged;
                }
            }

            private bool IsTwigPresent()
            {
                var tables = _project as global::PHP.VisualStudio.Language.Nodes.Project.ICommonProjectContainer;

                // For a project that is not a container, the null-conditional gives null, which
                // counts as Twig absent.
                ITableType twigEnv = tables?.Tables.GetClass(TwigFramework.TwigEnvironmentClass);

                return twigEnv != null;
            }

            private void FrameworksChangedInvoke()
            {
                // Raises nothing when no handler is attached. The arguments carry the project, so
                // listeners can tell which project changed.
                FrameworksChanged?.Invoke(
                    this,
                    new FrameworksChangedEventArgs(_project)
                );
            }

            private bool IsTwigClass(PHP.Nodes.ITypeNode t)
            {
                return t.QualifiedName == TwigFramework.TwigEnvironmentClass;
            }
        }
    }
}
