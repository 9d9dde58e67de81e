/*
 * Stores license values under one current-user registry subkey, mapping each supported CLR type to
 * a registry value kind. Each instance holds an open key handle from construction until Dispose,
 * and MergedStorage combines two of them.
 */
using Microsoft.Win32;
using System;

namespace Renvilia.VisualStudio.Licensing
{
    internal class RegistryStorage : LicenseStorage
    {
        private readonly RegistryKey _root;
        /// <summary>
        /// Maps a logical name to the registry value name. The default passes names through and
        /// turns null into the empty name, which is the key's default value.
        /// </summary>
        private readonly Func<string, string> _keyTransform;

        /// <summary>
        /// Only string, byte[], string[] and int can be written. Any other T throws
        /// ArgumentException, which MergedStorage swallows, so such writes are silently lost.
        /// </summary>
        static RegistryValueKind GetKind<T>()
        {
            if (typeof(T) == typeof(string)) return RegistryValueKind.String;
            if (typeof(T) == typeof(byte[])) return RegistryValueKind.Binary;
            if (typeof(T) == typeof(string[])) return RegistryValueKind.MultiString;
            if (typeof(T) == typeof(int)) return RegistryValueKind.DWord;

            throw new ArgumentException();
        }

        string TransformKey( string key ) => _keyTransform(key);

        public RegistryStorage( string subkey, Func<string, string> keyTransform = null )
        {
            // CreateSubKey opens the key or creates it, so even read-only use leaves empty keys
            // behind.
            _root = Registry.CurrentUser.CreateSubKey(subkey);
            _keyTransform = keyTransform ?? (x => x ?? string.Empty);
        }

        public override void DeleteValue( string key )
        {
            // Passing false makes deleting a missing value a no-op instead of an error.
            _root.DeleteValue(TransformKey(key), false);
        }

        public override void SetValue<T>( string key, T value )
        {
            _root.SetValue(TransformKey(key), value, GetKind<T>());
        }

        public override bool TryGetValue<T>( string key, out T value )
        {
            // A value stored with a different type than requested, such as a string read as
            // byte[], reports not found instead of throwing, so callers and MergedStorage fall
            // back.
            var obj = _root.GetValue( TransformKey( key ) );

            if (obj != null && obj is T tvalue)
            {
                value = tvalue;
                return true;
            }

            value = default;
            return false;
        }

        public override void Dispose()
        {
            _root.Dispose();
        }
    }
}
