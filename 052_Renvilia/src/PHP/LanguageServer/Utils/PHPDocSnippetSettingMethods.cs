/*
 * Merges configured PHPDoc tags with the default tags a snippet would emit. Default tags come
 * first in their own order, each replaced by a configured tag of the same name if one exists.
 * Configured tags that match no default are added afterwards in configuration order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.LanguageServer.Utils
{
    internal static class PHPDocSnippetSettingMethods
    {
        public static bool IsEnabled(this PHPDocSnippetSetting? settings)
        {
            // Missing settings count as enabled, so snippets are produced by default.
            return settings is null || settings.Enable;
        }

        public static void AddTags(this PHPDocSnippet.SnippetContent content, PHPDocSnippetSetting? settings, params PHPDocSnippetSetting.Tag[] defaultTag)
        {
            content.AddTags(settings, (IEnumerable<PHPDocSnippetSetting.Tag>)defaultTag);
        }

        public static void AddTags(this PHPDocSnippet.SnippetContent content, PHPDocSnippetSetting? settings, IEnumerable<PHPDocSnippetSetting.Tag>? defaultTags)
        {
            // required for snippet content to be inserted
            if (defaultTags == null) defaultTags = Array.Empty<PHPDocSnippetSetting.Tag>();

            // Tag names are matched without regard to case, so "Return" in the settings overrides
            // a default "return".
            var seenTags = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            // default list
            foreach (var tag in defaultTags)
            {
                seenTags.Add(tag.Name);

                // When nothing matches, or the settings are null, this yields `default(Tag)`, and
                // the default tag is used instead. A configured but disabled tag (named, with a
                // null value) is not default, so it replaces the default tag, keeping the
                // configured spelling of the name.
                var settingTag = settings?.Tags.FirstOrDefault(x => string.Equals(x.Name, tag.Name, StringComparison.InvariantCultureIgnoreCase)) ?? default;
                if (settingTag.IsDefault) settingTag = tag;

                content.AddTag(settingTag);
            }

            // additional list of 
            if (settings != null)
            {
                foreach (var tag in settings.Tags)
                {
                    // Configured tags already handled in the default list are skipped so that none
                    // is added twice.
                    if (!seenTags.Contains(tag.Name))
                    {
                        content.AddTag(tag);
                    }
                }
            }
        }
    }
}
