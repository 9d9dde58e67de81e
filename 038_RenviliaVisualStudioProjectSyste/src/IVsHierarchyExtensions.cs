/*
 * Reads project facts from a Visual Studio hierarchy node: its automation project, full path,
 * directory, name, and whether it declares the PHP web application capability. Each query targets
 * the root item. The DTE and directory lookups must run on the UI thread. GetProjectName goes
 * through GetDTEProject, so it has the same requirement and returns null for unloaded projects.
 */
using System;
using JoinableTaskContext = Microsoft.VisualStudio.Threading.JoinableTaskContext;
using JoinableTaskFactory = Microsoft.VisualStudio.Threading.JoinableTaskFactory;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Renvilia.VisualStudio.ProjectSystem;

namespace Renvilia.VisualStudio.ProjectSystem
{
    /// <summary>
    /// Extension methods for IVisualHierarchy
    /// </summary>
    static class IVsHierarchyExtensions
    {
        /// <summary>
        /// Gets the Dte implementation of the project.
        /// </summary>
        /// <returns>An implementation of an EnvDTE.Project interface.</returns>
        public static Project GetDTEProject(this IVsHierarchy hierarchy)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            object dte;
            // A failing HRESULT returns null rather than throwing.
            if (!ErrorHandler.Succeeded(hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out dte)))
            {
                // If project is unloaded, then return null
                return null;
            }
            // The as-cast yields null when the automation object is not an EnvDTE Project.
            return dte as Project;
        }

        /// <summary>
        /// Gets the full path of the project.
        /// </summary>
        public static string GetProjectFullPath(this IVsHierarchy hierarchy)
        {
            // Starting from empty means a hierarchy that is not an IVsProject returns an empty
            // string rather than null. GetMkDocument's HRESULT is not checked, so on failure the
            // result is whatever it wrote to the out value.
            string path = string.Empty;

            var project = hierarchy as IVsProject;

            project?.GetMkDocument(VSConstants.VSITEMID_ROOT, out path);

            return path;
        }

        /// <summary>
        /// Gets the directory of the project.
        /// </summary>
        internal static string GetProjectDirectory(this IVsHierarchy hierarchy)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            object result;
            // Returns null on a failed HRESULT or when the property value is not a string.
            return ErrorHandler.Succeeded(hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ProjectDir, out result)) ?
                result as string : null;
        }

        public static string GetProjectName(this IVsHierarchy hierarchy)
        {
            return hierarchy.GetDTEProject()?.Name;
        }

        /// <summary>
        /// Returns if the project is an Web Application.
        /// </summary>
        public static bool IsWebProject(this IVsHierarchy hierarchy, bool forceUIThread = false)
        {
            if (hierarchy != null)
            {
                try
                {
                    // Off the main thread with forceUIThread set, the capability check is
                    // marshalled to the main thread, and this call blocks until it finishes;
                    // otherwise it runs on the calling thread.
                    if (forceUIThread && !ThreadHelper.JoinableTaskContext.IsOnMainThread)
                    {
                        
                        return ThreadHelper.JoinableTaskFactory.Run(async () =>
                        {
                            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                            return PackageUtilities.IsCapabilityMatch(hierarchy, "PHPWebApp");
                        });
                    }
                    else
                    {
                        return PackageUtilities.IsCapabilityMatch(hierarchy, "PHPWebApp");
                    }
                }
                catch (NotSupportedException)
                {

                }
            }
            // Reached for a null hierarchy or when the capability check threw
            // NotSupportedException.
            return false;
        }
    }
}
