/*
 * Inspects Visual Studio project objects to tell whether a project is a PHP console project, by
 * its OutputType build property, or whether it lists a particular project type GUID among its
 * aggregate types. Both checks return false rather than throwing when the input is null or a
 * lookup fails.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace PHP.Publish
{
    class ProjectTypeUtils
    {
        static public readonly Guid PWAGuid = new Guid("73520F3B-57D4-4D7D-8280-D81F0A3C992B");

        /// <summary>
        /// Is PHP console project. Value of OutputType must be "Console".
        /// </summary>
        public static bool IsPhpConsole(IVsBuildPropertyStorage buildStorage)
        {
            return buildStorage != null
                && ErrorHandler.Succeeded(buildStorage.GetPropertyValue("OutputType", string.Empty, 0, out var outputType))
                && string.Equals(outputType, "Console", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsPWA(IVsHierarchy hierarchy)
        {
            if (hierarchy != null && hierarchy is IVsAggregatableProject aggregableHierachy)
            {
                if (aggregableHierachy.GetAggregateProjectTypeGuids(out var projectTypeGuidsString) == VSConstants.S_OK)
                {
                    // The aggregate type list is a semicolon-separated string, so a trailing
                    // separator yields an empty entry that the next check skips.
                    string[] projectTypeGuids = projectTypeGuidsString.Split(';');
                    foreach (string projectTypeGuid in projectTypeGuids)
                    {
                        // Malformed entries fail TryParse and are ignored, and the first match
                        // returns true.
                        if (!string.IsNullOrEmpty(projectTypeGuid) && Guid.TryParse(projectTypeGuid, out Guid typeGuid) && typeGuid == PWAGuid)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
