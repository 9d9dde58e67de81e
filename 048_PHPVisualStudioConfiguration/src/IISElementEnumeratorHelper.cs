/*
 * Extension iterators that yield the children of an IIS configuration element by index, lazily,
 * using the collection count taken when enumeration starts. Three of them read the element's own
 * collection, which serves here as a site's applications or an application's virtual directories.
 * GetBindingsEnumerator instead reads the collection of the element's "bindings" child.
 */
using System.Collections.Generic;
using AppHostAdminLibrary;

namespace PHP.VisualStudio.Configuration
{
    internal static class IISElementEnumeratorHelper
    {
        /// <summary>
        /// Yields the same children as GetApplicationEnumerator and GetVirtualDirectoryEnumerator,
        /// whatever kind of element it is given.
        /// </summary>
        public static IEnumerable<IAppHostElement> GetEnumerator(this IAppHostElement element)
        {
            var childElements = element.Collection;
            var childrenCount = (int)childElements.Count;
            for (int i = 0; i < childrenCount; i++)
                yield return childElements[i];
        }
    
        public static IEnumerable<IAppHostElement> GetBindingsEnumerator(this IAppHostElement site)
        {
            var bindigsCollection = site.ChildElements["bindings"].Collection;
            var bindingsCount = (int)bindigsCollection.Count;
            for (int i = 0; i < bindingsCount; i++)
                yield return bindigsCollection[i];
        }
    
        public static IEnumerable<IAppHostElement> GetApplicationEnumerator(this IAppHostElement site)
        {
            var bindigsCollection = site.Collection;
            var bindingsCount = (int)bindigsCollection.Count;
            for (int i = 0; i < bindingsCount; i++)
                yield return bindigsCollection[i];
        }
        public static IEnumerable<IAppHostElement> GetVirtualDirectoryEnumerator(this IAppHostElement application)
        {
            var bindigsCollection = application.Collection;
            var bindingsCount = (int)bindigsCollection.Count;
            for (int i = 0; i < bindingsCount; i++)
                yield return bindigsCollection[i];
        }
    }
}
