/*
 * Static helpers that inspect a Visual Studio project: one reads the OutputType build property and
 * compares it with "Console", the other reads the aggregate project type GUIDs and looks for
 * PWAGuid. Both return false for a null project.
 */
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using System;

namespace PHP.Publish
{
    class PublishUtils
    {
        public static readonly Guid PWAGuid = new Guid("73520F3B-57D4-4D7D-8280-D81F0A3C992B");

        #region Is Console type

        public static bool IsPhpConsole(IVsBuildPropertyStorage /*!*/buildStorage)
        {
            if (buildStorage == null)
            {
                return false;
            }

            string outputType;
            // The returned HRESULT is not checked, so if the read leaves outputType null, the
            // comparison below yields false.
            buildStorage.GetPropertyValue("OutputType", string.Empty, 0u, out outputType);

            return string.Equals(outputType, "Console", StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region IsPhpWebApp


        public static bool IsPWA(IVsHierarchy hierarchy)
        {
            if (hierarchy == null) return false;
            if (hierarchy is IVsAggregatableProject)
            {
                string list = null;
                // Any nonzero HRESULT, including success codes such as S_FALSE, makes the method
                // return false.
                if (((IVsAggregatableProject)hierarchy).GetAggregateProjectTypeGuids(out list) != 0)
                    return false;

                // The GUIDs arrive as one semicolon-separated string, so "{A};{B};" splits into
                // "{A}", "{B}" and "", and the empty piece is skipped.
                foreach (string element in list.Split(';'))
                {
                     if(string.IsNullOrEmpty(element))
                        continue;
                     // The Guid constructor throws on an element that is not a well-formed GUID.
                     Guid current = new Guid(element);
                     if(PWAGuid.Equals(current))
                        return true;
                }
            }
            // Hierarchies that do not implement IVsAggregatableProject also end here.
            return false;
        }
        #endregion
    }
}
