/*
 * Filters project files against a collection of exclude rules, matching each file by its path
 * relative to the project folder that holds it.
 */
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.LanguageServer.Text;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.LanguageServer.Utils
{
    public static class ExcludeCollectionExtensions
    {
        internal static bool IsExcluded(this IReadOnlyExcludeCollection excludes, Project.WorkspaceProject project, ReadOnlySpan<char> sourceUnitName)
        {
            // A document counts as excluded only when the project has a folder containing it and
            // its relative path matches a rule. Documents outside every project folder are never
            // excluded.
            return project.HasFolderForDocument(sourceUnitName, out IProjectFolder folder, out var relativePath) && excludes.IsExcluded(relativePath);
        }

        internal static IEnumerable<IFileInfo> Exclude(this IEnumerable<IFileInfo> list, Project.WorkspaceProject project, IReadOnlyExcludeCollection exclude, IFileInfo include)
        {
            foreach (var item in list)
            {
                // The `include` file is always yielded even when a rule matches it. The filtering
                // is lazy and runs only as the result is enumerated.
                if (item != include && IsExcluded(exclude, project, item.FileName))
                    continue;

                yield return item;
            }
        }
    }
}
