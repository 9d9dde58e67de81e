/*
 * Exposes formatter settings and code-action recommendations read from editorconfig-style
 * conventions, and falls back to a parent IFormatSettings for anything the conventions do not
 * supply. A lookup maps the setting name to its editorconfig rule name through
 * FormatSettingsProvider.KnownSettings and converts the string with a converter for the setting's
 * type. The instance is read-only, so both mutators throw NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Renvilia.PHP.Formatter.Settings.Metadata;
using Renvilia.PHP.Refactoring.CodeActions;
using PHP.VisualStudio.Language.Nodes;
using Renvilia.PHP.ControlFlow;
using Renvilia.Utils.EditorConfig;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Formatter.Settings;

internal class EditorConfigFormatSettings : IFormatSettings, IFormatCodeActions
{
    public IConventionContext Conventions { get; }

    public IFormatSettings Parent { get; }

    public EditorConfigFormatSettings(IConventionContext conventions, IFormatSettings parent)
    {
        Conventions = conventions;
        Parent = parent;
    }

    public bool RemoveSettingValue(string name)
    {
        throw new NotSupportedException();
    }

    public void SetSettingValue(string setting, object value)
    {
        throw new NotSupportedException();
    }

    public bool TryGetSettingValue(string name, out object value)
    {
        // New-line type is special-cased: once end_of_line is present, an unparseable value yields
        // NewLineType.Inherit and false without consulting the parent.
        if (name == KnownSettings.NewLine.Name &&
            this.Conventions.TryGetConvention("end_of_line", out var text))
        {
            if (text.TryGetNewLineType(out var newLineType))
            {
                value = newLineType;
                return true;
            }

            value = NewLineType.Inherit;
            return false;
        }

        // A convention that exists but converts to null also returns false here, so the parent is
        // never asked for that name.
        if (name != null && FormatSettingsProvider.KnownSettings.TryGetValue(name, out var option) &&
            this.Conventions.TryGetConvention(option.EditorConfigRuleName, out var val))
        {
            value = ConvertersFactory.GetConverter(option.Definition.Type).ObjectFromString(val);
            return value != null;
        }

        if (this.Parent != null && this.Parent.TryGetSettingValue(name, out value))
        {
            return true;
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Recommended only when the action's convention is set and its value says so; otherwise the
    /// parent decides, and no parent means false.
    /// </summary>
    bool IFormatCodeActions.IsRecommendedCodeAction(string id)
    {
        if (id != null &&
            KnownCodeActions.TryGetCodeActionById(id, out var convention) &&
            this.Conventions.TryGetConvention(convention.ConventionName, out var val) &&
            val.IsCodeActionRecommended())
        {
            return true;
        }

        return Parent?.IsRecommendedCodeAction(id) ?? false;
    }

    /// <summary>
    /// Only the parent's list is enumerated; the conventions are not scanned for recommended
    /// actions.
    /// </summary>
    System.Collections.Generic.IEnumerable<string> IFormatCodeActions.RecommendedCodeActions => Parent?.RecommendedCodeActions ?? EmptyArray<string>.Instance;
}
