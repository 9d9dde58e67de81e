/*
 * Holds formatter settings and recommended code actions in case-insensitive concurrent
 * dictionaries, layered over an optional parent that answers whatever this level lacks. Lookups
 * can be filtered by a language-feature mask, so settings that need unavailable features are
 * hidden. A read-only flag blocks storing non-null values and removing present ones through the
 * public mutators. The Add overloads for code actions and errors write the dictionaries directly.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Formatter.Settings.Metadata;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Formatter.Settings;

public class FormatSettings : IFormatSettings, IFormatCodeActions, IEnumerable<KeyValuePair<string, object>>
{
    /// <summary>
    /// Used when the constructor gets no features; while the mask equals this value, the feature
    /// filter in TryGetSettingValue is skipped entirely.
    /// </summary>
    const LanguageFeatures DefaultFeaturesMask = (LanguageFeatures)131056;

    readonly ConcurrentDictionary<string, object> _settings = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, bool> _recommendedCodeActions = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

    public bool IsReadOnly { get; }

    public IFormatSettings Parent { get; }

    readonly LanguageFeatures _featuresMask;

    public FormatSettings(IFormatSettings parent = null, bool @readonly = false, LanguageFeatures? features = null)
    {
        this.Parent = parent;
        this.IsReadOnly = @readonly;
        _featuresMask = features ?? DefaultFeaturesMask;
    }

    public bool TryGetSettingValue(string name, out object value)
    {
        // A locally stored null counts as absent and falls through to the parent; a null name is
        // looked up locally as the empty string.
        if ((_settings.TryGetValue(name ?? string.Empty, out value) && value != null) || (this.Parent != null && this.Parent.TryGetSettingValue(name, out value)))
        {
            // option does not need to be returned if it is not compatible with the parser mask
            if (name != null && _featuresMask != DefaultFeaturesMask && FormatSettingsProvider.KnownSettings.TryGetValue(name, out var meta))
            {
                var features = meta.Definition.Features;
                // Hidden unless every feature the setting requires is in the mask: with required
                // A|B and a mask holding only A, A|B & mask is A, which differs, so false is
                // returned while value stays assigned.
                if (features != null && (features.GetValueOrDefault() & _featuresMask) != features.GetValueOrDefault())
                {
                    return false;
                }
            }

            return true;
        }

        return false;
    }

    public bool RemoveSettingValue(string setting)
    {
        if (this.IsReadOnly && _settings.TryGetValue(setting, out var value) && value != null)
        {
            // cannot modify read-only instance
            throw new InvalidOperationException();
        }

        return setting != null && _settings.TryRemove(setting, out _);
    }

    public void SetSettingValue(string setting, object value)
    {
        if (setting == null)
        {
            throw new ArgumentNullException(nameof(setting));
        }

        // Storing null is still allowed on a read-only instance, as is removing an entry whose
        // value is null.
        if (this.IsReadOnly && value != null)
        {
            // cannot modify read-only instance
            throw new InvalidOperationException();
        }

        _settings[setting] = value;
    }

    /// <summary>
    /// With IEnumerable implemented, this overload enables collection-initializer syntax with
    /// definition and value pairs.
    /// </summary>
    public void Add<TValue>(IFormatSettingDefinition<TValue> setting, TValue value)
    {
        this.SetSettingValue(setting, value);
    }

    public void Add(CodeActionInfo codeAction)
    {
        _recommendedCodeActions[codeAction.Id] = true;
        // The code action's id is marked recommended and its convention is set to "error", without
        // the read-only check that SetSettingValue applies.
        _settings[codeAction.ConventionName] = "error";
    }

    public void Add(ErrorInfo err)
    {
        // As for code actions, the recommendation is keyed by the error code (which
        // IsRecommendedCodeAction is asked with) and the setting by the convention name.
        var name = ConventionUtils.ConventionName(err.Id);
        _recommendedCodeActions[err.ErrorCode] = true;
        this._settings[name] = "warning";
    }

    /// <summary>
    /// Enumerates only this level's entries, null values included; parent settings are not part of
    /// the sequence.
    /// </summary>
    public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _settings.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

    /// <summary>
    /// A local entry decides even when false; only an id unknown here is passed to the parent, and
    /// no parent gives false.
    /// </summary>
    bool IFormatCodeActions.IsRecommendedCodeAction(string id) => ((id != null && _recommendedCodeActions.TryGetValue(id, out var value)) ? value : this.Parent?.IsRecommendedCodeAction(id)) == true;

    /// <summary>
    /// Local and parent ids are merged, with duplicates that differ only in case removed.
    /// </summary>
    IEnumerable<string> IFormatCodeActions.RecommendedCodeActions => _recommendedCodeActions.Keys.Concat(Parent?.RecommendedCodeActions ?? EmptyArray<string>.Instance).Distinct(StringComparer.OrdinalIgnoreCase);
}
