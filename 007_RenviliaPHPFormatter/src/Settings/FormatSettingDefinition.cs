using System;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Formatter.Settings;

/// <summary>
/// Describes one formatting setting. When Features is null the setting is never filtered out by the
/// language features mask.
/// </summary>
public class FormatSettingDefinition<TValue> : IFormatSettingDefinition<TValue>
{
    /// <summary>
    /// Gets the underlying type of the setting.
    /// </summary>
    public Type Type => typeof(TValue);

    /// <summary>
    /// Gets the setting name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the setting default value.
    /// </summary>
    public TValue Default { get; }

    object IFormatSettingDefinition.Default => Default;

    public FormatSettingGroup Group { get; }

    /// <summary>
    /// Gets the languge features with which the setting is compatible with.
    /// Enables filtering settings if language feature is not available.
    /// </summary>
    public LanguageFeatures? Features { get; set; }

    /// <summary>
    /// The name is required because settings are looked up by it. The default value falls back to
    /// default(TValue).
    /// </summary>
    public FormatSettingDefinition(string name, FormatSettingGroup group = FormatSettingGroup.General, TValue @default = default)
    {
        this.Name = name ?? throw new ArgumentNullException(nameof(name));
        this.Default = @default;
        this.Group = group;
    }

    /// <summary>
    /// A definition named "X" of type int prints as "X (Int32)".
    /// </summary>
    public override string ToString() => $"{this.Name} ({this.Type.Name})";
}
