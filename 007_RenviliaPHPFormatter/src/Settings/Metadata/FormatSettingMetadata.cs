using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Renvilia.PHP.Formatter.Settings.Metadata
{
    /// <summary>
    /// Pairs a setting definition with the display data read from attributes on its declaring
    /// static field, for the settings dialog.
    /// </summary>
    public sealed class FormatSettingMetadata
    {
        public string Name => Definition.Name;

        public string EditorConfigRuleName { get; }

        public IFormatSettingDefinition Definition { get; }

        public string Description { get; }

        public string Category { get; }

        /// <summary>
        /// Display name of the setting's property in the Format settings dialog
        /// </summary>
        public string DisplayName { get; }

        public IReadOnlyDictionary<object, string> CodePreview { get; }

        public override string ToString() => $"{Name} {{group: {Definition.Group}, category: {Category}}}";

        /// <summary>
        /// Indicates that the property is visible in the settings dialog.
        /// </summary>
        public bool Browseable { get; } = true;

        public FormatSettingMetadata(IFormatSettingDefinition definition, string displayname, string description, string category, bool browseable, IReadOnlyDictionary<object, string> codepreview)
        {
            // An empty display name is stored as null, so callers test for null only.
            DisplayName = string.IsNullOrEmpty(displayname) ? null : displayname;
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            // Description is never null; a missing attribute becomes an empty string.
            Description = description ?? string.Empty;
            Category = category;
            CodePreview = codepreview;
            Browseable = browseable;
            // Computed once here from the definition, so later reads don't repeat the work.
            EditorConfigRuleName = definition.EditorConfigRuleName(); // Calculate the name of the equivalent editor config rule
        }

        /// <summary>
        /// Returns null when the static field's value is not an IFormatSettingDefinition, so
        /// callers can scan every field of a type and skip the rest.
        /// </summary>
        internal static FormatSettingMetadata TryCreate(FieldInfo field)
        {
            if (field.GetValue(null) is IFormatSettingDefinition def)
            {
                var displayname = field.GetCustomAttribute<DisplayNameAttribute>();
                var browseable = field.GetCustomAttribute<BrowseableAttribute>();
                var description = field.GetCustomAttribute<DescriptionAttribute>();
                var category = field.GetCustomAttribute<CategoryAttribute>();

                // GetCustomAttributes returns an empty sequence rather than null, so a field with
                // no previews gets an empty dictionary.
                var codepreviews = field.GetCustomAttributes<CodePreviewAttribute>();

                // ToDictionary throws if two CodePreview attributes on one field share the same
                // value.
                return new FormatSettingMetadata(def, displayname?.DisplayName, description?.Description, category?.Category,
                    browseable == null || browseable.Browseable, // visible when not set
                    codepreviews != null ? codepreviews.ToDictionary(attr => attr.Value, attr => attr.Preview) : null);
            }

            return null;
        }
    }

    /// <summary>
    /// If defined on <see cref="FormatSetting{T}"/> field, defines the display name of the setting in UI.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class DisplayNameAttribute : Attribute
    {
        /// <summary>
        /// Name of the setting to be shown for the user.
        /// </summary>
        public string DisplayName { get; }

        /// <summary>
        /// Sets the name of the setting displayed in the UI for the user.
        /// </summary>
        /// <param name="displayname"></param>
        public DisplayNameAttribute(string displayname)
        {
            this.DisplayName = displayname;
        }
    }

    /// <summary>
    /// Gets the description of the setting for the User in UI.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class DescriptionAttribute : Attribute
    {
        public string Description { get; }
        public DescriptionAttribute(string description)
        {
            this.Description = description;
        }
    }

    /// <summary>
    /// Indicates the setting field is visible based on the given value.
    /// Default is <c>true</c>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class BrowseableAttribute : Attribute
    {
        public bool Browseable { get; }
        public BrowseableAttribute(bool browseable)
        {
            this.Browseable = browseable;
        }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class CategoryAttribute : Attribute
    {
        public string Category { get; }
        public CategoryAttribute(string category)
        {
            this.Category = category;
        }
    }

    /// <summary>
    /// Several previews may sit on one field, one for each setting value, keyed by Value in
    /// FormatSettingMetadata.CodePreview.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class CodePreviewAttribute : Attribute
    {
        public CodePreviewAttribute(object value, string preview)
        {
            // Value must not be null because it becomes a dictionary key.
            Value = value ?? throw new ArgumentNullException(nameof(value));
            Preview = preview ?? throw new ArgumentNullException(nameof(preview));
        }

        public object Value { get; }

        public string Preview { get; }
    }
}
