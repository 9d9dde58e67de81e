/*
 * Exposes the frameworks of a ProjectContainer that also implement IReference as that project's
 * references. It raises ReferencesChanged when such a framework is added to or removed from the
 * project's framework collection. Projects of any other type get no references object.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;
using Renvilia.PHP.Nodes.Providers;
using PHP.VisualStudio.Language.Nodes.Project;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    public sealed class ReferencesFromFrameworkProvider : IReferencesProvider
    {
        public IProjectReferences GetReferences(IProject project)
        {
            // Returns null for any project that is not a ProjectContainer.
            var projectContainer = project as ProjectContainer;
            return projectContainer != null ? new ReferencesFromFramework(projectContainer) : null;
        }

        sealed class ReferencesFromFramework : IProjectReferences, System.IDisposable
        {
            readonly ProjectContainer _project;

            /// <summary>
            /// Subscribes to the framework collection at construction. Dispose removes the handler
            /// again.
            /// </summary>
            public ReferencesFromFramework(ProjectContainer project)
            {
                _project = project;
                _project.FrameworksInternal.CollectionChanged += Frameworks_CollectionChanged;
            }

            void Frameworks_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                // Skips the scan when nothing is listening. A reset carries no item lists, so it
                // raises no event.
                if (ReferencesChanged != null)
                {
                    if (HasInterface<IReference>(e.NewItems) || HasInterface<IReference>(e.OldItems))
                    {
                        ReferencesChanged?.Invoke(this, new RefrencesChangedEventArgs(_project));
                    }
                }
            }

            static bool HasInterface<T>(IList list)
            {
                if (list != null)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i] is T)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            public void Dispose()
            {
                _project.FrameworksInternal.CollectionChanged -= Frameworks_CollectionChanged;
            }

            /// <summary>
            /// Filtered lazily on each enumeration, so it always reflects the current frameworks.
            /// </summary>
            public IEnumerable<IReference> References => _project.FrameworksInternal.OfType<IReference>();

            public event System.EventHandler<RefrencesChangedEventArgs> ReferencesChanged;
        }
    }
}
