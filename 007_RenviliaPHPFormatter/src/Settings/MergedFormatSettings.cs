/*
 * Combines two settings providers into one, with Settings taking priority over Other. Reads and
 * removals try Settings first and then Other, writes go only to Settings, and code-action
 * recommendations are the union of both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.Formatter.Settings
{
    /// <summary>
    /// Settings implementation which combines multiple settings.
    /// </summary>
    internal class MergedFormatSettings : IFormatSettings, IFormatCodeActions
    {
        public IFormatSettings Settings { get; }

        public IFormatSettings Other { get; }

        public MergedFormatSettings(IFormatSettings settings, IFormatSettings other)
        {
            this.Settings = settings ?? throw new ArgumentNullException(nameof(settings));
            this.Other = other ?? throw new ArgumentNullException(nameof(other));
        }

        /// <summary>
        /// The || short-circuits, so Other is asked only when Settings removes nothing.
        /// </summary>
        public bool RemoveSettingValue(string name) => this.Settings.RemoveSettingValue(name) || this.Other.RemoveSettingValue(name);

        public void SetSettingValue(string setting, object value) => this.Settings.SetSettingValue(setting, value);

        /// <summary>
        /// Other is queried only when Settings misses, and its result overwrites the out value.
        /// </summary>
        public bool TryGetSettingValue(string name, out object value) => this.Settings.TryGetSettingValue(name, out value) || this.Other.TryGetSettingValue(name, out value);

        bool IFormatCodeActions.IsRecommendedCodeAction(string id)
            => this.Settings.IsRecommendedCodeAction(id) || this.Other.IsRecommendedCodeAction(id);

        /// <summary>
        /// Distinct with ordinal comparison drops ids that both providers list, keeping the order
        /// in which they first appear.
        /// </summary>
        IEnumerable<string> IFormatCodeActions.RecommendedCodeActions
            => this.Settings.RecommendedCodeActions.Concat(this.Other.RecommendedCodeActions).Distinct(StringComparer.Ordinal);
    }
}
