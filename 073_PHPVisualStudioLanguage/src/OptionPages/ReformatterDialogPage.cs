/*
 * Lets a property grid edit formatter settings through their metadata. Each
 * SettingPropertyDescriptor stands for one setting and reads or writes it in the Settings store of
 * the automation object it is given. When nothing is stored, it falls back to the definition's
 * default. Enum-typed settings get a SettingPropertyConverter, which turns ints, bools and strings
 * into values of that enum.
 */
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Settings.Metadata;
using System;
using System.Linq;
using System.ComponentModel;
using Microsoft.VisualStudio.Shell;
using PHP.VisualStudio.Language.OptionPages;
using Renvilia.PHP.Syntax;

namespace PHP.VisualStudio.Language.OptionPages
{
    class SettingPropertyDescriptor : PropertyDescriptor
    {
        public FormatSettingMetadata Setting { get; }

        public SettingPropertyDescriptor(FormatSettingMetadata p)
            : base(p.Name, null)
        {
            Setting = p;

            // Settings that are not enums use the converter the base class picks for the property
            // type.
            if (p.Definition.Type.IsEnum)
            {
                _converter = new SettingPropertyConverter(this);
            }
        }

        readonly TypeConverter _converter;

        private static IReformatterAutomationObject AsNode(object component)
        {
            // A component that does not implement the interface makes this cast throw
            // InvalidCastException.
            return (IReformatterAutomationObject)component;
        }

        public override bool CanResetValue(object component)
        {
            return true;
        }

        public override TypeConverter Converter
        {
            get
            {
                return _converter ?? base.Converter;
            }
        }

        public override object GetValue(object component)
        {
            // A stored null counts as missing. For example, after ResetValue removes the entry,
            // the next read returns Definition.Default.
            if (AsNode(component).Settings.TryGetSettingValue(this.Setting.Name, out var value) &&
                value != null)
            {
                return value;
            }
            return Setting.Definition.Default;
        }

        public override void ResetValue(object component)
        {
            AsNode(component).Settings.RemoveSettingValue(this.Setting.Name);
            // Handlers registered with AddValueChanged are notified only after the entry is gone.
            OnValueChanged(component, EventArgs.Empty);
        }

        public override void SetValue(object component, object value)
        {
            // The value is stored as given, with no check against the setting's type. This
            // includes null, which SetSettings in the options page passes for settings absent from
            // its source.
            AsNode(component).Settings.SetSettingValue(this.Setting.Name, value);
            OnValueChanged(component, EventArgs.Empty);
        }

        public override bool ShouldSerializeValue(object component)
        {
            // Every value is reported as needing persistence, even one equal to the default.
            return true;
        }

        public override Type ComponentType { get { return typeof(IReformatterAutomationObject); } }
        public override bool IsReadOnly { get { return false; } }
        public override Type PropertyType { get { return Setting.Definition.Type; } }
        public override bool IsBrowsable { get { return Setting.Browseable; } }
        public override string Category { get { return Setting.Category; } }
        public override string Description { get { return Setting.Description; } }
        /// <summary>
        /// A setting without a display name is listed under its raw setting name.
        /// </summary>
        public override string DisplayName { get { return Setting.DisplayName ?? Setting.Name; } }
        public override bool SupportsChangeEvents { get { return true; } }
    }

    /// <summary>
    /// Represents a converter that converts <see cref="bool"/> to /from specialized enum.
    /// </summary>
    internal sealed class SettingPropertyConverter : TypeConverter
    {
        public SettingPropertyDescriptor PropertyDescriptor { get; }

        /// <summary>
        /// When a bool is mapped to an enum, true becomes the member numbered 1 and false the
        /// member numbered 0.
        /// </summary>
        public int FalseValue => 0;
        public int TrueValue => 1;

        public SettingPropertyConverter(SettingPropertyDescriptor propertyDescriptor)
        {
            this.PropertyDescriptor = propertyDescriptor;
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            var t = PropertyDescriptor.PropertyType;
            // Enum properties also accept int, string, bool and the enum's underlying type; other
            // properties accept only their exact type.
            if (t == sourceType)
            {
                return true;
            }

            return
                t.IsEnum &&
                (sourceType == typeof(int) || sourceType == typeof(string) || sourceType == typeof(bool) || sourceType == t.GetEnumUnderlyingType());
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            var pd = this.PropertyDescriptor;

            // A null input gives the setting's default, not null.
            if (value == null)
            {
                return pd.Setting.Definition.Default;
            }
            else if (value.GetType() == pd.PropertyType)
            {
                return value;
            }
            else
            {
                if (pd.PropertyType.IsEnum)
                {
                    if (value.GetType() == typeof(int))
                    {
                        // Enum.ToObject does not require a defined member, so a number with no
                        // matching member still becomes an enum value.
                        return Enum.ToObject(pd.PropertyType, (int)value);
                    }
                    else if (value.GetType() == typeof(bool))
                    {
                        return Enum.ToObject(pd.PropertyType, (bool)value ? TrueValue : FalseValue);
                    }
                    else if (value.GetType() == typeof(string))
                    {
                        var enumvalue = (string)value;
                        try
                        {
                            // The parse ignores case and also accepts numeric text. Its exceptions
                            // are swallowed so that the true/false checks below still run.
                            return Enum.Parse(pd.PropertyType, enumvalue, true);
                        }
                        catch { }

                        // if enum value name is not valid, try convert string "true"/"false" to 1/0
                        if (string.Equals(enumvalue, true.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            // For example, "TRUE" with no enum member of that name reaches this
                            // line and becomes the member numbered 1.
                            return Enum.ToObject(pd.PropertyType, TrueValue);
                        }
                        if (string.Equals(enumvalue, false.ToString(), StringComparison.OrdinalIgnoreCase) || enumvalue.Length == 0) // empty string is parsed as "false"
                        {
                            return Enum.ToObject(pd.PropertyType, FalseValue);
                        }

                        // Text that names no member and is not true/false goes to the base
                        // TypeConverter, which throws NotSupportedException.
                        return base.ConvertFrom(context, culture, value);
                    }
                }

                // Any value for a non-enum property, or a value of another type for an enum
                // property, is returned unconverted.
                return value;
            }
        }
    }
}
