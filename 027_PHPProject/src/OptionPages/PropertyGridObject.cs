/*
 * Exposes a set of project setting keys to a property grid through ICustomTypeDescriptor. The
 * constructor wraps each key node in a KeyPropertyDescriptor, and GetProperties hands back that
 * fixed collection. Each descriptor takes its value type from the key's generic argument and calls
 * the storage's generic GetProperty and SetProperty through reflection for that type. A write is
 * validated by the key first, reflection errors are unwrapped, and the value-changed event is
 * raised; a reset removes the key from the storage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Renvilia.PHP.Nodes.Project;

namespace PHP.Project.OptionPages
{
    /// <summary>
    /// Shows project properties (keys of the project settings) in a property grid: one grid row
    /// per key, under the key's category, read from and written to the settings storage.
    /// </summary>
    internal class PropertyGridObject : ICustomTypeDescriptor
    {
        /// <summary>A property key together with the category it is shown under.</summary>
        public sealed class PropertyNode
        {
            public PropertyNode(IPropertyKey key, string category)
            {
                Key = key ?? throw new ArgumentNullException(nameof(key));
                Category = category;
            }

            public IPropertyKey Key { get; }

            public string Category { get; }
        }

        private readonly PropertyDescriptorCollection _properties;

        public PropertyGridObject(IEnumerable<PropertyNode> properties, IProjectSettingsStorage settings)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            // The descriptors are built once, in input order; ToArray means later changes to the
            // source enumeration are not seen.
            _properties = new PropertyDescriptorCollection(properties.Select(p => (PropertyDescriptor)new KeyPropertyDescriptor(p, settings)).ToArray());
        }

        /// <summary>
        /// A grid row of one key. The key is a <see cref="PropertyKey{T}"/>; its T is the type of
        /// the row, and the storage's generic accessors are called for that T.
        /// </summary>
        private sealed class KeyPropertyDescriptor : PropertyDescriptor
        {
            /// <summary>
            /// These are open generic definitions; MakeGenericMethod closes them on each call with
            /// the row's value type.
            /// </summary>
            private static readonly MethodInfo s_getProperty = typeof(IProjectSettingsStorage).GetMethod(nameof(IProjectSettingsStorage.GetProperty));
            private static readonly MethodInfo s_setProperty = typeof(IProjectSettingsStorage).GetMethod(nameof(IProjectSettingsStorage.SetProperty));

            private readonly PropertyNode _node;
            private readonly IProjectSettingsStorage _settings;
            private readonly Type _valueType;

            /// <summary>
            /// The key's Key string names the row; a null category falls under "Misc" and a null
            /// description shows as empty.
            /// </summary>
            public KeyPropertyDescriptor(PropertyNode node, IProjectSettingsStorage settings)
                : base(node.Key.Key, new Attribute[] { new CategoryAttribute(node.Category ?? "Misc"), new DescriptionAttribute(node.Key.Description ?? string.Empty) })
            {
                _node = node;
                _settings = settings;
                var keyType = node.Key.GetType();
                // For a PropertyKey<int> the row's type is int; any other key type, including
                // non-generic ones, gives string.
                _valueType = keyType.IsGenericType && keyType.GetGenericTypeDefinition() == typeof(PropertyKey<>)
                    ? keyType.GetGenericArguments()[0]
                    : typeof(string);
            }

            public override Type ComponentType => typeof(PropertyGridObject);

            /// <summary>
            /// Only keys of a generic type can be edited; a row for a non-generic key is read-only
            /// and shows no value, because GetValue then returns null.
            /// </summary>
            public override bool IsReadOnly => !_node.Key.GetType().IsGenericType;

            public override Type PropertyType => _valueType;

            public override bool CanResetValue(object component) => true;

            /// <summary>
            /// For example, with PropertyKey&lt;bool&gt; this invokes GetProperty&lt;bool&gt;(key)
            /// on the storage and returns its boxed result.
            /// </summary>
            public override object GetValue(object component)
                => IsReadOnly ? null : s_getProperty.MakeGenericMethod(_valueType).Invoke(_settings, new object[] { _node.Key });

            /// <summary>Validates the value with the key, then stores it (in the project, not the user file).</summary>
            public override void SetValue(object component, object value)
            {
                if (IsReadOnly) throw new NotSupportedException();
                // Validation runs before the storage is touched, so an invalid value leaves the
                // setting as it was and the key's exception reaches the grid.
                _node.Key.ThrowIfInvalid(value);
                try
                {
                    s_setProperty.MakeGenericMethod(_valueType).Invoke(_settings, new object[] { _node.Key, value, false });
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    // Reflection wraps exceptions thrown by the storage; rethrowing the inner one
                    // lets the grid show the storage's own error instead of a
                    // TargetInvocationException.
                    throw ex.InnerException;
                }
                OnValueChanged(component, EventArgs.Empty);
            }

            /// <summary>
            /// Reset removes the key from the storage rather than writing a default value.
            /// </summary>
            public override void ResetValue(object component) => _settings.RemoveProperty(_node.Key);

            /// <summary>
            /// Always false, so the grid never shows a row's value in bold as changed.
            /// </summary>
            public override bool ShouldSerializeValue(object component) => false;
        }

        #region ICustomTypeDescriptor

        /// <summary>
        /// Only the properties carry meaning here; the other descriptor members return empty
        /// collections or null.
        /// </summary>
        public AttributeCollection GetAttributes() => AttributeCollection.Empty;

        public string GetClassName() => null;

        public string GetComponentName() => null;

        public TypeConverter GetConverter() => null;

        public EventDescriptor GetDefaultEvent() => null;

        public PropertyDescriptor GetDefaultProperty() => null;

        public object GetEditor(Type editorBaseType) => null;

        public EventDescriptorCollection GetEvents() => EventDescriptorCollection.Empty;

        public EventDescriptorCollection GetEvents(Attribute[] attributes) => EventDescriptorCollection.Empty;

        /// <summary>
        /// Any attribute filter is ignored, so every row is shown.
        /// </summary>
        public PropertyDescriptorCollection GetProperties() => _properties;

        public PropertyDescriptorCollection GetProperties(Attribute[] attributes) => _properties;

        /// <summary>
        /// Every descriptor's component is this object, which matches their ComponentType.
        /// </summary>
        public object GetPropertyOwner(PropertyDescriptor pd) => this;

        #endregion
    }
}
