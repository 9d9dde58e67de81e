/*
 * Null-object settings: every lookup misses, removal reports that nothing was removed, writes
 * throw NotSupportedException, and no code action is recommended.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Formatter.Settings;

public sealed class EmptyFormatSettings : IFormatSettings, IFormatCodeActions
{
    public bool RemoveSettingValue(string name) => false;

    /// <summary>
    /// Unlike removal, which quietly returns false, storing a value is always rejected.
    /// </summary>
    public void SetSettingValue(string setting, object value) => throw new NotSupportedException();

    public bool TryGetSettingValue(string name, out object value)
    {
        value = null;
        return false;
    }

    bool IFormatCodeActions.IsRecommendedCodeAction(string id) => false;

    IEnumerable<string> IFormatCodeActions.RecommendedCodeActions => EmptyArray<string>.Instance;
}
