/*
 * Gathers values from the PHP framework objects attached to a project, optionally including its
 * references, and flattens the framework lists of several providers. Collect dispatches on what
 * the node collection is. If it is a framework itself, the selector is applied to it directly. If
 * it is a project, its Frameworks are filtered by type through CollectFromFrameworks. Anything
 * else yields nothing. CollectFrameworks is a separate step that merges the Frameworks of several
 * providers into one list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Nodes.Project;

namespace PHP.VisualStudio.Language.Nodes.Frameworks
{
    public static class FrameworkExtensions
    {
        public static IEnumerable<T> Collect<TFramework, T>(this INodesCollection nodes, Func<TFramework, IEnumerable<T>> selector, bool includeReferences = false)
        {
            if (nodes is TFramework)
            {
                var fw = (TFramework)(object)nodes;
                return selector(fw);
            }
            else if (nodes is IProject p)
            {
                var values = CollectFromFrameworks(p, selector);

                if (includeReferences)
                {
                    // The recursive call uses the default includeReferences of false, so only
                    // direct references contribute and references of references are not followed.
                    values = values.ConcatSafe(p.References.SelectMany(x => x.Collect(selector)));
                }

                return values;
            }
            else
            {
                return EmptyArray<T>.Instance;
            }
        }

        public static IEnumerable<T> CollectFromFrameworks<TFramework, T>(this IProject project, Func<TFramework, IEnumerable<T>> selector)
        {
            IEnumerable<T> values = EmptyArray<T>.Instance;

            var frameworks = project.Frameworks;

            if (frameworks != null)
            {
                // nodes collection frameworks
                for (int i = 0; i < frameworks.Count; i++)
                {
                    // Frameworks of other types are skipped, so a project with no matching
                    // framework yields the empty starting sequence.
                    if (frameworks[i] is TFramework fw)
                    {
                        values = values.ConcatSafe(selector(fw));
                    }
                }
            }

            return values;
        }

        internal static List<IPhpFramework> CollectFrameworks(this IReadOnlyList<IProjectFrameworks>/*!*/providers)
        {
            // NOTE: can contain duplicities, should be evaluated at the end ...

            var list = new List<IPhpFramework>(providers.Count);

            for (int i = 0; i < providers.Count; i++)
            {
                var frameworks = providers[i].Frameworks;
                // Providers whose framework list is reported empty are skipped without enumerating
                // it. Null entries in the other lists are dropped, so the result holds only
                // non-null frameworks, in provider order.
                if (!frameworks.IsEmptyForSure())
                {
                    foreach (var fw in frameworks)
                    {
                        if (fw != null)
                        {
                            list.Add(fw);
                        }
                    }
                }
            }

            return list;
        }
    }
}
