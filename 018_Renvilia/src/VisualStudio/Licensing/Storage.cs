/*
 * Defines the key-value storage abstraction for license data and a composite that spreads it
 * across several stores. Reads return the first hit in constructor order, while writes and deletes
 * go to every store with each failure swallowed, so a value can end up in only some stores.
 */
using System;

namespace Renvilia.VisualStudio.Licensing
{
    internal abstract class LicenseStorage : IDisposable
    {
        /// <summary>
        /// A missing or wrongly typed value gives default(T), for example 0 for int, which
        /// IsLicenseAgreed relies on.
        /// </summary>
        public T GetValue<T>( string key ) => TryGetValue<T>(key, out var value) ? value : default;
        public T GetValue<T>( string key, T defaultValue ) => TryGetValue<T>(key, out var value) ? value : defaultValue;
        public abstract bool TryGetValue<T>( string key, out T value );
        public abstract void DeleteValue( string key );
        public abstract void SetValue<T>( string key, T value );
        public abstract void Dispose();
    }

    internal class MergedStorage : LicenseStorage
    {
        readonly LicenseStorage[] _storages;

        public MergedStorage(params LicenseStorage[] storages)
        {
            _storages = storages ?? throw new ArgumentNullException(nameof(storages));
        }

        public override void DeleteValue( string key )
        {
            // A failure in one store is ignored so that the remaining stores are still updated.
            foreach (var s in _storages)
            {
                try { s.DeleteValue(key); }
                catch (Exception) { }
            }
        }

        public override void Dispose()
        {
            foreach (var s in _storages)
            {
                try { s.Dispose(); }
                catch (Exception) { }
            }
        }

        public override void SetValue<T>( string key, T value )
        {
            foreach (var s in _storages)
            {
                try { s.SetValue<T>(key, value); }
                catch (Exception) { }
            }
        }

        public override bool TryGetValue<T>( string key, out T value )
        {
            // Earlier stores take priority: the first store holding the value with the requested
            // type wins, a later copy stays hidden, and a store that throws is skipped.
            foreach (var s in _storages)
            {
                try {
                    if (s.TryGetValue<T>( key, out value )) return true;
                }
                catch (Exception) { }
            }

            value = default;
            return false;
        }
    }
}
