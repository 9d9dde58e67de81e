using System.Collections.Generic;

namespace Renvilia.PHP.ControlFlow
{
    internal static class ValueUtils
    {
        /// <summary>
        /// The pair with the same key and another value.
        /// </summary>
        public static KeyValuePair<TKey, TValue> With<TKey, TValue>(KeyValuePair<TKey, TValue> pair, TValue value) => new KeyValuePair<TKey, TValue>(pair.Key, value);
    }
}
