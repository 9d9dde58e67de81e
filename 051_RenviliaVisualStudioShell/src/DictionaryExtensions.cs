using System.Collections;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// Typed views of the non-generic dictionaries the framework returns
    /// (<see cref="System.Environment.GetEnvironmentVariables()"/>).
    /// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// The entries as typed pairs; every key and value must be of the given types.
        /// </summary>
        public static IEnumerable<KeyValuePair<TKey, TValue>> AsEnumerable<TKey, TValue>(this IDictionary dictionary)
        {
            foreach (DictionaryEntry entry in dictionary)
            {
                yield return new KeyValuePair<TKey, TValue>((TKey)entry.Key, (TValue)entry.Value);
            }
        }
    }
}
