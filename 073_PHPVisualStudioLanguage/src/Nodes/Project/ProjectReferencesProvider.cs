/*
 * Lists the PHP projects that a PHP project references through the Visual Studio VSLangProj
 * reference model. Only a ProjectHierarchy flagged IsPhpProj gets a collection. The collection
 * takes the VSProject automation object from the hierarchy, subscribes to its reference added,
 * changed and removed events, and raises ReferencesChanged for project-to-project references.
 * References walks the current automation references on each enumeration and maps each PHP or
 * Phalanger source project back to the solution's own project object.
 */
namespace PHP.VisualStudio.Language.Nodes.Project
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using VSLangProj;
    using VSLangProj80;
    using Microsoft.VisualStudio.Shell.Interop;
    using Renvilia.PHP.Nodes.Project;
    using Renvilia.PHP.Nodes.Providers;
    using Renvilia.VisualStudio.Shell;

    /// <summary>
    /// Gets project's references to other projects.
    /// </summary>
    [Export(typeof(IReferencesProvider))]
    public sealed class ProjectReferencesProvider : IReferencesProvider
    {
        IProjectReferences IReferencesProvider.GetReferences(IProject project)
        {
            if (!(project is ProjectHierarchy proj) || !proj.IsPhpProj)
            {
                return null;
            }

            return new ProjectReferences(proj);
        }

        private sealed class ProjectReferences : IProjectReferences
        {
            private readonly ProjectHierarchy _project;
            private VSProject _vsproject;

            /// <summary>
            /// Null when the hierarchy provides no VSProject, or after Dispose. Every caller checks
            /// for null, so such a project simply has no references and no events.
            /// </summary>
            private References VSLangProjReferences => (_vsproject != null) ? _vsproject.References : null;

            public ProjectReferences(ProjectHierarchy hier)
            {
                _project = hier;
                _vsproject = hier.GetService<VSProject>();

                HookEvents();
            }

            private void HookEvents()
            {
                // The cast to the COM event interface yields null if the references object does
                // not expose these events, and then nothing is hooked.
                var events = VSLangProjReferences as _dispReferencesEvents_Event;
                if (events != null)
                {
                    events.ReferenceAdded += ReferencesEvents_Changed;
                    events.ReferenceChanged += ReferencesEvents_Changed;
                    events.ReferenceRemoved += ReferencesEvents_Changed;
                }
            }

            private void UnhookEvents()
            {
                var events = VSLangProjReferences as _dispReferencesEvents_Event;
                if (events != null)
                {
                    events.ReferenceAdded -= ReferencesEvents_Changed;
                    events.ReferenceChanged -= ReferencesEvents_Changed;
                    events.ReferenceRemoved -= ReferencesEvents_Changed;
                }
            }

            private void ReferencesEvents_Changed(Reference pReference)
            {
                // Only references with a SourceProject, that is references to other projects,
                // raise ReferencesChanged; assembly and file references are ignored.
                if (pReference != null && pReference.SourceProject != null)
                {
                    FireReferencesChanged();
                }
            }

            private void FireReferencesChanged()
            {
                GuardedOperations.RaiseEvent(this, ReferencesChanged, new RefrencesChangedEventArgs(_project));
            }

            public IEnumerable<IReference> References
            {
                get
                {
                    var refs = VSLangProjReferences;
                    if (refs != null)
                    {
                        if (refs.Count == 0)
                        {
                            yield break;
                        }

                        // The typed loop variable casts each COM collection item to Reference.
                        foreach (VSLangProj.Reference r in refs)
                        {
                            if (r != null
                                && (ProjectHierarchy.IsPhpProjectInternal(r.SourceProject)
                                 || ProjectHierarchy.IsPhalangerProjectInternal(r.SourceProject)))
                            {
                                // The automation project is converted to its IVsHierarchy within
                                // the solution and then looked up among the solution's known
                                // projects. A source project that is not found is skipped rather
                                // than returned as null.
                                IVsHierarchy hier = PHP.VisualStudio.ShellUtils.GetIVsHierarchy(_project.SolutionHierarchy.VsSolution, r.SourceProject);
                                var proj = _project.SolutionHierarchy.LookupProjectByHierarchy(hier, false);
                                if (proj != null)
                                {
                                    yield return proj;
                                }
                            }
                        }
                    }
                }
            }

            public event EventHandler<RefrencesChangedEventArgs> ReferencesChanged;

            public void Dispose()
            {
                UnhookEvents();
                // Unhooking must come first, because it reads the references through this field.
                // Once the field is cleared, References yields nothing and a second Dispose
                // unhooks nothing.
                _vsproject = null;
            }
        }
    }
}
