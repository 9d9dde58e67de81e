/*
 * Wraps another IFormatSettings and memoizes each TryGetSettingValue lookup by name, so the
 * wrapped settings are asked at most once per non-empty name, undefined names included.
 * Code-action queries and RemoveSettingValue pass straight through, while SetSettingValue throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Formatter.Settings;

namespace Renvilia.PHP.Formatter.Helpers
{
    /// <summary>
    /// Implements <see cref="IFormatSettings" /> for reading only with operation caching for performance optimization purposes.
    /// </summary>
    internal sealed class CachingReadOnlyFormatSettings : IFormatSettings, IFormatCodeActions
    {
        private readonly IFormatSettings _settings;

        /// <summary>
        /// Ordinal keys mean names that differ only in case are cached as separate entries.
        /// </summary>
        readonly Dictionary<string, Value> _cache = new Dictionary<string, Value>(StringComparer.Ordinal);

        public CachingReadOnlyFormatSettings(IFormatSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public IEnumerable<string> RecommendedCodeActions => _settings.RecommendedCodeActions;

        public bool IsRecommendedCodeAction(string id) => _settings.IsRecommendedCodeAction(id);

        public bool RemoveSettingValue(string name) => _settings.RemoveSettingValue(name);

        public void SetSettingValue(string setting, object value) => throw new System.NotSupportedException();

        public bool TryGetSettingValue(string name, out object value)
        {
            // Returning early keeps a null name out of the dictionary, which would throw on a null
            // key.
            if (string.IsNullOrEmpty(name))
            {
                value = null;
                return false;
            }
            // On a miss both the result and the value are stored, so a name the wrapped settings
            // lack is remembered as undefined and not asked again.
            if (!_cache.TryGetValue(name, out Value val))
                _cache[name] = val = new Value
                {
                    Defined = _settings.TryGetSettingValue(name, out value),
                    Obj = value
                };

            value = val.Obj;

            return val.Defined;
        }

        struct Value
        {
            public object Obj;
            public bool Defined;
        }
    }
}
