using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Text.Collections
{
    public partial class StringDictionary<TValue>
    {
        /// <summary>
        /// The comparison of keys added without one.
        /// </summary>
        readonly StringComparison _comparison;

        public StringDictionary()
            : this(StringComparison.Ordinal)
        {
        }

        /// <param name="comparison">The comparison of keys added without one.</param>
        public StringDictionary(StringComparison comparison)
        {
            _comparison = comparison;
        }

        public ICollection<TValue> Values
        {
            get
            {
                var list = new List<TValue>(_dict.Count);
                foreach (var pair in this)
                {
                    list.Add(pair.Value);
                }
                return list;
            }
        }

        /// <summary>
        /// Entries are never removed; the lookup relies on it.
        /// </summary>
        public bool Remove(string key) => throw new NotSupportedException();

        bool ICollection<KeyValuePair<string, TValue>>.Remove(KeyValuePair<string, TValue> item) => throw new NotSupportedException();
    }
}
