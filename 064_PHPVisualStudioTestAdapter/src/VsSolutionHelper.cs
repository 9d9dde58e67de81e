/*
 * Lazily yields the IVsProject of each hierarchy that the solution reports as loaded; a null
 * solution, a failed call or a null enumerator yields nothing.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace PHP.VisualStudio.TestAdapter
{
    static class VsSolutionHelper
    {
        /// <summary>
        /// The projects loaded in the solution; any of them may hold PHPUnit configurations.
        /// </summary>
        public static IEnumerable<IVsProject> EnumerateLoadedTestProjects(this IVsSolution solution)
        {
            // GetProjectEnum takes the type GUID by ref, so it needs a variable.
            var guid = Guid.Empty;
            if (solution == null || ErrorHandler.Failed(solution.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION, ref guid, out var hierarchies)) || hierarchies == null)
            {
                yield break;
            }

            var hierarchy = new IVsHierarchy[1];
            // Fetches one hierarchy per call into the one-slot array and stops when Next fails or
            // fetches none.
            while (ErrorHandler.Succeeded(hierarchies.Next(1, hierarchy, out var fetched)) && fetched == 1)
            {
                // Hierarchies that are not IVsProject are skipped.
                if (hierarchy[0] is IVsProject project)
                {
                    yield return project;
                }
            }
        }
    }
}
