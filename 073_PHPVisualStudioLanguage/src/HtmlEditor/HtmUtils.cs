/*
 * Finds the HTML editor's service manager for an editor buffer or view, then asks it for services
 * by GUID. GetServiceManager first looks for an IVsTextBuffer in the owner's property bag and
 * reads its IVsUserData under the IHtmServiceManager interface GUID. Only when no such buffer is
 * stored does it take an IHtmServiceManager stored directly in the properties. The TryFindService
 * overloads chain downward: the type-only overload uses T's GUID as the service GUID, the owner
 * overload resolves the manager and returns null if there is none, and the manager overload
 * requests the service with T's GUID as the interface ID.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Web.HTML;
using System.Diagnostics.CodeAnalysis;
using PHP.VisualStudio.Language.Classify;

namespace PHP.VisualStudio.Language.HtmlEditor
{
    internal static class HtmUtils
    {
        /// <summary>
        /// Get the DiskBuffer for a TextBuffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <remarks>This function abstracts access to the IVsUserData associated with a buffer.</remarks>
        /// <returns></returns>
        public static ITextBuffer GetDiskBuffer(ITextBuffer buffer)
        {
            // Passes straight through to ClassifyUtils.GetDiskBuffer and adds no logic of its own.
            return ClassifyUtils.GetDiskBuffer(buffer);
        }

        /// <summary>
        /// Given an IPropertyOwner (TextBuffer or TextView), get the associated IHtmServiceManager if it exists.
        /// It synchronously acquires the ServiceManager, so it's unlikely to be called during shutdown.
        /// </summary>
        public static IHtmServiceManager GetServiceManager(IPropertyOwner buffer)
        {
            IHtmServiceManager manager = null;

            IVsTextBuffer vsTextBuffer;
            buffer.Properties.TryGetProperty(typeof(IVsTextBuffer), out vsTextBuffer);

            // When a VS buffer adapter is present, its user data is the only source checked, so
            // the property-bag fallback is skipped even if GetData fails.
            if (vsTextBuffer is not null)
            {
                var IID_IHtmServiceManager = typeof(IHtmServiceManager).GUID;
                // A result counts only if GetData returns S_OK and a non-null object; an object of
                // some other type still leaves manager null through the as cast.
                if (((IVsUserData)vsTextBuffer).GetData(ref IID_IHtmServiceManager, out var var) == VSConstants.S_OK && var != null)
                {
                    manager = var as IHtmServiceManager;
                }
            }
            else
            {
                buffer.Properties.TryGetProperty(typeof(IHtmServiceManager), out manager);
            }

            return manager;
        }

        public static T TryFindService<T>(IPropertyOwner buffer, Guid serviceGuid) where T : class
        {
            var serviceManager = GetServiceManager(buffer);
            return serviceManager is not null ? TryFindService<T>(serviceManager, serviceGuid) : null;
        }

        public static T TryFindService<T>(IPropertyOwner buffer) where T : class
        {
            var serviceGuid = typeof(T).GUID;
            return TryFindService<T>(buffer, serviceGuid);
        }

        public static T TryFindService<T>(IHtmServiceManager serviceManager, Guid serviceGuid) where T : class
        {
            // Only this overload throws on a null manager; the owner-based overload checks first
            // and returns null instead.
            if (serviceManager is null) throw new ArgumentNullException(nameof(serviceManager));

            var iid = typeof(T).GUID;

            // The as cast turns a service that does not implement T into null rather than an
            // exception.
            return serviceManager.TryFindService(ref serviceGuid, ref iid) as T;
        }
    }
}
