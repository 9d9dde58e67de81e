/*
 * Reads one php.ini directive through the configuration object and caches it as a bool, int or
 * string. Reading HasValue or Value inspects the ini file again at most once per cache timeout.
 * TryUpdateValue reloads the setting only when the file's UTC write time is newer than the last
 * one loaded, and UpdateValue converts the raw text to TValue. The constructor primes the value
 * with null, which also rejects unsupported TValue types at construction.
 */
using System;
using System.IO;

namespace Renvilia.PHP.Nodes.Environments.Config
{
    /// <summary>
    /// Gets PHP.ini directive value and updates the value when php.ini file changes.
    /// </summary>
    /// <typeparam name="TValue"><see cref="bool"/>, <see cref="int"/> or <see cref="string"/>.</typeparam>
    public sealed class IniDirectiveValue<TValue>
    {
        readonly PhpPureConfiguration _config;
        readonly TimeSpan _cachetimeout;

        public string Name { get; }

        private bool _hasValue;
        private TValue _value;
        /// <summary>
        /// MinValue makes the first successful inspection load the setting, because any real write
        /// time is later.
        /// </summary>
        private DateTime _configLastWriteTime = DateTime.MinValue;
        private DateTime _configLastCheckTime = DateTime.MinValue;

        public IniDirectiveValue(PhpPureConfiguration config, string name, TimeSpan? cachetimeout = null)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // With the default, accesses at 0 s and 2 s share one check, while an access at 4 s
            // checks the file again.
            _cachetimeout = cachetimeout ?? TimeSpan.FromSeconds(3.0);

            Name = name ?? throw new ArgumentNullException(nameof(name));

            UpdateValue(null);
        }

        /// <summary>
        /// Updates the value if the PHP.ini file has changed since our last check.
        /// </summary>
        /// <returns>whether the PHP.ini has been inspected successfully.</returns>
        private bool TryUpdateValue()
        {
            string phpinipath = null;

            try
            {
                phpinipath = _config.TryGetPhpIniPath();
            }
            catch
            {
            }

            // An unresolvable ini path counts as a failed inspection and leaves the cached value
            // and flag untouched.
            if (string.IsNullOrEmpty(phpinipath))
            {
                return false;
            }

            // PHP.INI LastWriteTime
            try
            {
                var lastWriteTime = System.IO.File.GetLastWriteTimeUtc(_config.TryGetPhpIniPath());
                if (lastWriteTime <= _configLastWriteTime)
                {
                    // Not changed, assume valid and loaded
                    return true;
                }

                // LOAD SETTING
                var iniSetting = _config.GetPHPIniSettings().GetSetting(Name);
                if (iniSetting != null)
                {
                    UpdateValue(iniSetting.GetTrimmedValue() /* works for "On", "Off", ... */);
                    _hasValue = true;
                }
                else
                {
                    // reset _hasValue
                    _value = default(TValue);
                    // A directive that is absent from the file clears the cached value, so Value
                    // falls back to the type's default.
                    _hasValue = false;
                }

                // The write time is recorded only after a successful load, so after an exception
                // the next check tries again.
                _configLastWriteTime = lastWriteTime;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void UpdateValue(string rawvalue)
        {
            // normalize value:
            if (typeof(TValue) == typeof(bool))
            {
                // Only "1" or "on" in any letter case give true; "Off", "0", "yes" and null all
                // give false.
                _value = (TValue)(object)(rawvalue != null && (rawvalue == "1" || rawvalue.Equals("on", StringComparison.OrdinalIgnoreCase)));
            }
            else if (typeof(TValue) == typeof(int))
            {
                // Non-numeric text such as "128M" fails TryParse and yields 0.
                if (int.TryParse(rawvalue, out var i))
                {
                    _value = (TValue)(object)i;
                }
                else
                {
                    _value = default(TValue);
                }
            }
            else if (typeof(TValue) == typeof(string))
            {
                _value = (TValue)(object)rawvalue;
            }
            else
            {
                throw new NotImplementedException($"INI directive of type {typeof(TValue).Name} is not handled.");
            }
        }

        public TValue Value
        {
            get
            {
                if (HasValue)
                {
                    return _value;
                }
                else
                {
                    return default(TValue);
                }
            }
        }

        public bool HasValue
        {
            get
            {
                var now = DateTime.UtcNow;

                // Check PHP.INI LastWriteTime only once per cache timeout
                if (_configLastCheckTime.Add(_cachetimeout) < now)
                {
                    TryUpdateValue();
                    // The check time advances even when the inspection fails, so a failed read is
                    // retried only after the next timeout.
                    _configLastCheckTime = now;
                }

                return _hasValue;
            }
        }
    }
}
