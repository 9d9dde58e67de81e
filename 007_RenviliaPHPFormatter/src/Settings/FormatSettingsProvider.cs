/*
 * Builds the setting metadata once per process by reflecting over KnownSettings, and exposes it as
 * a read-only map keyed by setting name, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Renvilia.PHP.Formatter.Settings.Metadata;

namespace Renvilia.PHP.Formatter.Settings
{
    public static class FormatSettingsProvider
    {
        /// <summary>
        /// Collecting settings during application live time.
        /// </summary>
        private static readonly Lazy<Dictionary<string, FormatSettingMetadata>> s_lazySettings = new Lazy<Dictionary<string, FormatSettingMetadata>>(() =>
        {
            return CollectSettings();
        }, LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Collect settings defined on <see cref="Settings.KnownSettings"/>.
        /// </summary>
        private static Dictionary<string, FormatSettingMetadata> CollectSettings()
        {
            var knowSettingstype = typeof(KnownSettings);
            // Names match ordinal and case-insensitive, so two fields whose names differ only in
            // case collide.
            var knowSettings = new Dictionary<string, FormatSettingMetadata>(128, System.StringComparer.OrdinalIgnoreCase);

            // Only public static fields declared on KnownSettings itself are examined.
            foreach (var field in knowSettingstype.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Static | BindingFlags.GetField))
            {
                var formatSetting = FormatSettingMetadata.TryCreate(field);
                // A field for which TryCreate returns null is skipped.
                if (formatSetting != null)
                {
                    // Add throws if a name is already present, which makes the lazy value fail to
                    // build.
                    knowSettings.Add(formatSetting.Name, formatSetting);
                }
            }

            return knowSettings;
        }

        public static IReadOnlyDictionary<string, FormatSettingMetadata> KnownSettings => s_lazySettings.Value;
    }
}
