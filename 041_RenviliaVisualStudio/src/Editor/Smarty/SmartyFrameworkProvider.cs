/*
 * One MEF part is exported as both framework provider and framework resolver. As provider it lists
 * a single SmartyFramework. As resolver it wraps each project in a SmartyFrameworks object whose
 * Frameworks holds Smarty only while the project's tables declare a class named Smarty. That
 * object relays the container's UpdateCompleted and ReferencesChanged events as FrameworksChanged,
 * so consumers re-read Frameworks; Dispose detaches both handlers.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using System.Windows;
using System.ComponentModel.Composition;
using Renvilia.PHP.Analysis;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.Nodes;

namespace Renvilia.VisualStudio.Editor.Smarty
{
    /// <summary>
    /// Exports (explicitly) PHP framework providers.
    /// NOTE: Framework providers have to be exported explicitly, otherwise MEF does not
    /// know those exports belong to us.
    /// </summary>
    [Export(typeof(IPhpFrameworkResolver))]
    [Export(typeof(IPhpFrameworkProvider))]
    internal class SmartyFrameworkProvider : IPhpFrameworkResolver, IPhpFrameworkProvider
    {
        #region IPhpFrameworkProvider Members

        /// <summary>
        /// A new instance is returned on every call.
        /// </summary>
        public IEnumerable<IPhpFramework> GetFrameworks()
        {
            return new SmartyFramework[] { new SmartyFramework() };
        }

        #endregion

        #region IPhpFrameworkResolver Members

        public IProjectFrameworks ResolveFrameworks(IProject project)
        {
            return new SmartyFrameworks(project);
        }

        #endregion

        /// <summary>
        /// Holds event subscriptions on the project, so it must be disposed to detach them; until
        /// then the project keeps this object reachable.
        /// </summary>
        private class SmartyFrameworks : IProjectFrameworks, IDisposable
        {
            private readonly IProject _project;

            /// <summary>
            /// Both arrays are created once per instance and handed out on every read.
            /// </summary>
            private readonly IPhpFramework[] _frameworks = new SmartyFramework[] { new SmartyFramework() };
            private readonly IPhpFramework[] _empty = new IPhpFramework[0];

            #region IProjectFrameworks Members

            internal SmartyFrameworks(IProject project)
            {
                if (project == null)
                    throw new ArgumentNullException();
                _project = project;

                // A project that is not a container gets no subscriptions, and IsSmartyPresent is
                // then always false, so Frameworks stays empty.
                if (_project is ICommonProjectContainer)
                {
                    (_project as ICommonProjectContainer).UpdateCompleted += SmartyFrameworks_UpdateCompleted;
                    (_project as ICommonProjectContainer).ReferencesChanged += SmartyFrameworks_ReferencesChanged;
                }
            }

            void SmartyFrameworks_ReferencesChanged(object sender, EventArgs e) { this.FrameworksChangedInvoke(); }

            void SmartyFrameworks_UpdateCompleted(object sender, EventArgs e) { this.FrameworksChangedInvoke(); }


            /// <summary>
            /// The Smarty check runs on every read and is not cached, so it follows the latest
            /// table contents.
            /// </summary>
            public IEnumerable<IPhpFramework> Frameworks
            {
                get
                {
                    //  if Smarty is referenced in this project, then support Smarty items
                    if (!IsSmartyPresent()) return _empty;

                    return _frameworks;
                }
            }

            #endregion

            #region IDisposable Members

            public event EventHandler<FrameworksChangedEventArgs> FrameworksChanged;

            public void Dispose()
            {
                if (_project is ICommonProjectContainer)
                {
                    (_project as ICommonProjectContainer).UpdateCompleted -= SmartyFrameworks_UpdateCompleted;
                    (_project as ICommonProjectContainer).ReferencesChanged -= SmartyFrameworks_ReferencesChanged;
                }
            }

            #endregion

            private bool IsSmartyPresent()
            {
                // Looks up a class with the qualified name Smarty in the project tables; a
                // non-container project yields null and so false.
                return (_project as ICommonProjectContainer)?.Tables.GetClass(SmartyAssignVisitor.SmartyClass) != null;
            }

            private void FrameworksChangedInvoke()
            {
                // Raised with no subscribers does nothing.
                FrameworksChanged?.Invoke(this, new FrameworksChangedEventArgs(_project));
            }
        }
    }
}
