/*
 * Decides whether one framework applies to a project by checking that every required class,
 * function and constant is declared in the project's tables. It hands out the framework only while
 * that holds. The first check subscribes to the project's container events. Each later file
 * addition or reference change re-runs the check, logging and raising FrameworksChanged when the
 * outcome flips. The three int flags are swapped with Interlocked, so hooking happens once and
 * each state change is reported once.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;

using System;
using System.Collections.Generic;
using System.Threading;

namespace PHP.VisualStudio.Language.Nodes.Frameworks
{
    /// <summary>
    /// Utility enabling the <see cref="IPhpFramework"/> based on the existence of required project declarations.
    /// </summary>
    internal sealed class PhpFrameworkEnabler : IProjectFrameworks, IDisposable
    {
        readonly string frameworkName;
        readonly IProject/*!*/project;
        readonly Func<IProject, IPhpFramework>/*!*/frameworkFactory;
        readonly QualifiedName[]/*!*/requiredClasses, requiredFunctions, requiredConstants;

        /// <summary>
        /// _hasFramework caches the last outcome, with 1 meaning enabled and 0 disabled. _hooked
        /// and _disposed are each set once to 1.
        /// </summary>
        int _hasFramework;
        int _hooked;
        int _disposed;

        public event EventHandler<FrameworksChangedEventArgs> FrameworksChanged;

        /// <summary>
        /// Creates a new instance of <see cref="PhpFrameworkEnabler"/>.
        /// </summary>
        /// <param name="frameworkName">Framework display name.</param>
        /// <param name="project">Involved project.</param>
        /// <param name="frameworkFactory">Framework singleton resolver.</param>
        /// <param name="requiredClasses">Required unique available classes to enable the framework.</param>
        public PhpFrameworkEnabler(
            string frameworkName,
            IProject project,
            Func<IProject, IPhpFramework> frameworkFactory,
            QualifiedName[] requiredClasses = null,
            QualifiedName[] requiredFunctions = null,
            QualifiedName[] requiredConstants = null)
        {
            this.frameworkName = frameworkName ?? throw new ArgumentNullException(nameof(frameworkName));
            this.project = project ?? throw new ArgumentNullException(nameof(project));
            this.frameworkFactory = frameworkFactory ?? throw new ArgumentNullException(nameof(frameworkFactory));

            // A null requirement list becomes empty, so an enabler built with no requirements at
            // all reports IsEnabled as true.
            this.requiredClasses = requiredClasses ?? EmptyArray<QualifiedName>.Instance;
            this.requiredFunctions = requiredFunctions ?? EmptyArray<QualifiedName>.Instance;
            this.requiredConstants = requiredConstants ?? EmptyArray<QualifiedName>.Instance;
        }

        private void HookEvents(IProjectContainer container)
        {
            container.NodeUpdated += Container_NodeUpdated;
            container.ReferencesChanged += Container_ReferencesChanged;
        }

        private void UnhookEvents(IProjectContainer container)
        {
            container.NodeUpdated -= Container_NodeUpdated;
            container.ReferencesChanged -= Container_ReferencesChanged;
        }

        private void Container_NodeUpdated(IFileInfo node, string code, ContainerUpdateFlags flags)
        {
            // Only additions re-run the check; edits and other updates are ignored here.
            if ((flags & ContainerUpdateFlags.Added) != 0)
            {
                // a file was added to the project
                UpdateHasFramework(fire: true);
            }
        }

        private void Container_ReferencesChanged(object sender, EventArgs e)
        {
            // project references changed
            UpdateHasFramework(fire: true);
        }

        /// <summary>
        /// The required declarations are available.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                // After Dispose the framework stays disabled regardless of what the tables
                // contain.
                if (_disposed != 0)
                {
                    return false;
                }

                // required classes

                foreach (var c in this.requiredClasses)
                {
                    // Each loop stops at the first missing declaration, so enabling needs every
                    // listed item to resolve.
                    if (this.project.Tables.GetClass(c) == null)
                    {
                        return false;
                    }
                }

                // required functions

                foreach (var c in this.requiredFunctions)
                {
                    if (this.project.Tables.GetFunction(c) == null)
                    {
                        return false;
                    }
                }
                // required constants

                foreach (var c in this.requiredConstants)
                {
                    if (this.project.Tables.GetConstant(c) == null)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Gets project frameworks, even yet not resolved.
        /// </summary>
        public IEnumerable<IPhpFramework> Frameworks
        {
            get
            {
                // Reading Frameworks re-runs the check without firing FrameworksChanged. Each
                // enabled read calls the factory again, so whether the same instance comes back
                // depends on the factory.
                if (!UpdateHasFramework())
                {
                    return EmptyArray<IPhpFramework>.Instance;
                }
                else
                {
                    return new IPhpFramework[] { frameworkFactory(project) };
                }
            }
        }

        private bool UpdateHasFramework(bool fire = false)
        {
            if (_disposed != 0)
            {
                return false;
            }

            // Exchange returns the previous value, so only the first caller across threads
            // subscribes the handlers. A project that is not a container is never hooked, and its
            // flag is refreshed only when Frameworks is read.
            if (Interlocked.Exchange(ref _hooked, 1) == 0)
            {
                if (this.project is IProjectContainer pc)
                {
                    // hook events to keep the flag up to date
                    HookEvents(pc);
                }
            }

            bool framework = IsEnabled;
            int n = framework ? 1 : 0;

            // The new outcome is swapped in and compared with the old one, so logging and the
            // event happen only on a change. The flag starts at 0, so a first check that finds the
            // framework logs "enabled", while a first check that finds nothing stays silent.
            if (Interlocked.Exchange(ref _hasFramework, n) != n)
            {
                project.LogMessage($"{frameworkName} support {(framework ? "enabled" : "disabled")} ...");

                if (fire)
                {
                    FrameworksChanged?.Invoke(this, new FrameworksChangedEventArgs(project));
                }
            }

            return framework;
        }

        public void Dispose()
        {
            // Setting _disposed first makes checks that start after this point return false while
            // the handlers are being removed.
            Interlocked.Exchange(ref _disposed, 1);

            if (this.project is IProjectContainer pc)
            {
                UnhookEvents(pc);
            }

            // Clearing the event drops all subscribers, so later state changes notify no one.
            this.FrameworksChanged = null;
        }
    }
}
