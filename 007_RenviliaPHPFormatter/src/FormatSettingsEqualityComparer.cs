/*
 * Compares FormatSettings instances by value. It walks every public instance property via
 * reflection and uses object.Equals on the boxed values. The hash is built from the same
 * properties, so instances that compare equal also hash alike.
 */
using System.Collections.Generic;
using System.Reflection;
using Renvilia.PHP.Formatter.Settings;

namespace Renvilia.PHP.Formatter
{
    public class FormatSettingsEqualityComparer : IEqualityComparer<FormatSettings>
    {
        #region IEqualityComparer Members

        private readonly int InitialHashCode = 17;
        private readonly int HashCodeMultiplier = 23;

        /// <summary>
        /// Two nulls are equal and a single null is not. Otherwise the method returns false at the
        /// first differing property, for example TabSize 4 against 2.
        /// </summary>
        public bool Equals(FormatSettings x, FormatSettings y)
        {
            if (x == null || y == null) return x == y;

            foreach (var p in typeof(FormatSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var xVal = p.GetValue(x);
                var yVal = p.GetValue(y);

                if (!object.Equals(xVal, yVal))
                {
                    return false;
                }
            }

            return true;
        }

        public int GetHashCode(FormatSettings obj)
        {
            var properties = typeof(FormatSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            int hash = InitialHashCode;

            foreach (var p in properties)
            {
                var val = p.GetValue(obj);

                // Folds in each property by multiplying the running value by 23 before adding that
                // property's hash; a null nullable-bool adds 0.
                hash = hash * HashCodeMultiplier + (val != null ? val.GetHashCode() : 0);
            }

            return hash;
        }

        #endregion
    }
}
