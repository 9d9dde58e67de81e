// Stand-in for the shared Visual Studio tools helpers (Microsoft.VisualStudioTools): the cookie
// collection that advise/unadvise pairs use.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.VisualStudioTools.Project
{
    /// <summary>
    /// Items kept under a non-zero cookie handed out by <see cref="Add"/>. Removing an item frees
    /// its slot; enumeration yields the items still present, in cookie order.
    /// </summary>
    public class IdCollection<T> : IEnumerable<T> where T : class
    {
        private readonly List<T> _items = new List<T>();

        /// <summary>
        /// Stores the item in the first free slot and returns its cookie (slot index + 1).
        /// </summary>
        public uint Add(T item)
        {
            var index = _items.IndexOf(null);
            if (index < 0)
            {
                _items.Add(item);
                index = _items.Count - 1;
            }
            else
            {
                _items[index] = item;
            }
            return (uint)index + 1;
        }

        /// <summary>
        /// Frees the slot of the cookie; an unknown cookie is ignored.
        /// </summary>
        public void RemoveAt(uint cookie)
        {
            if (cookie > 0 && cookie <= _items.Count)
                _items[(int)cookie - 1] = null;
        }

        public IEnumerator<T> GetEnumerator()
        {
            foreach (var item in _items.ToArray())
            {
                if (item != null)
                    yield return item;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
