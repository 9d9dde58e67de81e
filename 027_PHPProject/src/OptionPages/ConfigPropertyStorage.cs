/*
 * Buffers edits to a project's settings in memory until Apply writes them through. Each
 * SetProperty or RemoveProperty records the pending value together with the delegate that will
 * later write it: a user-level set, a project-level set or a removal. Reads return pending values
 * first and fall back to the project's stored ones. Apply validates and commits every pending
 * entry, then empties the buffer.
 */
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.Shell;
using System;
using System.Collections.Generic;

namespace PHP.Project.OptionPages
{
    class ConfigPropertyStorage : IProjectSettingsStorage
    {
        /// <summary>
        /// Sentinel marking a key as pending removal; compared by reference, so it cannot match any
        /// real value.
        /// </summary>
        static readonly object RemovedValueObject = new object();

        private readonly IProjectSettingsStorage _storage;
        /// <summary>
        /// One pending entry per key; a later set or remove replaces the earlier one.
        /// </summary>
        private readonly Dictionary<IPropertyKey, Tuple<object, Delegate>> _props = new Dictionary<IPropertyKey, Tuple<object, Delegate>>();

        /// <summary>
        /// Initializes the settings storage by linking it with the project settings.
        /// </summary>
        public ConfigPropertyStorage(IProject project)
        {
            if (project == null)
            {
                throw new ArgumentNullException(nameof(project));
            }

            _storage = project.Settings;
        }

        public event EventHandler<ProjectPropertyChangedEventArgs> PropertyChanged;

        #region Private Methods

        void SetUserProperty<T>(PropertyKey<T> key, T value)
            => _storage.SetProperty(key, value, true);

        void SetProjectProperty<T>(PropertyKey<T> key, T value)
            => _storage.SetProperty(key, value, false);

        void RemoveProperty(IPropertyKey key, object value)
            => _storage.RemoveProperty(key);

        #endregion

        public void Apply()
        {
            // Entries are committed in dictionary order; if validation throws, entries already
            // written stay written and the buffer is not cleared.
            foreach (var p in _props)
            {
                if (p.Value.Item1 != RemovedValueObject)
                {
                    // validate the property if it was changed
                    PropertyValidationException.ValidateAndWrap(p.Key, p.Value.Item1);
                }

                // apply
                p.Value.Item2.DynamicInvoke(p.Key, p.Value.Item1);
            }

            _props.Clear();
        }

        public T GetProperty<T>(PropertyKey<T> key)
        {
            if (_props.TryGetValue(key, out var value)) // use changed in-memory value if it was changed in UI and not yet _applied_
            {
                // A pending removal reads as the key's DefaultValue.
                return (value.Item1 == RemovedValueObject) ? key.DefaultValue : (T)value.Item1;
            }
            else
                return _storage.GetProperty(key);
        }

        public void SetProperty<T>(PropertyKey<T> key, T value, bool user = false)
        {
            // The user flag chooses which write method runs at Apply time.
            _props[key] = new Tuple<object, Delegate>(value, user ? (Delegate)new Action<PropertyKey<T>, T>(SetUserProperty) : new Action<PropertyKey<T>, T>(SetProjectProperty));
            GuardedOperations.RaiseEvent(this, PropertyChanged, new ProjectPropertyChangedEventArgs(key, user));
        }

        public void RemoveProperty(IPropertyKey key)
        {
            // The stored delegate ignores the sentinel value and removes the key from the project
            // storage.
            _props[key] = new Tuple<object, Delegate>(RemovedValueObject, (Action<IPropertyKey, object>)RemoveProperty);
        }
    }
}
