using System;
using System.Collections.Generic;
using System.Text.Json;
using Renvilia.PHP.ControlFlow.Collections;

namespace Renvilia.PHP.LanguageServer.Utils
{
    internal class PHPDocSnippetSetting
    {
        public struct Tag
        {
            public string? Name { get; set; }

            public string? Value { get; set; }

            /// <summary>
            /// A tag with a null value has been switched off in the configuration.
            /// </summary>
            public bool IsEnabled => Value is not null;

            /// <summary>
            /// True only for `default(Tag)`, which is what a lookup that finds nothing returns. A
            /// configured tag always has a name, so it is never default.
            /// </summary>
            public bool IsDefault => Name is null && Value is null;

            public Tag(string? name, string? value)
            {
                Name = name;
                Value = value;
            }
        }

        /// <summary>
        /// Stays empty unless the JSON was an object.
        /// </summary>
        public IReadOnlyList<Tag> Tags => _tags ?? Array.Empty<Tag>();

        private Tag[]? _tags;

        public bool SingleLine { get; private set; }

        public string? SummaryPlaceHolder { get; set; }

        public static PHPDocSnippetSetting FromJson(JsonElement element, bool singleLine = false)
        {
            PHPDocSnippetSetting settings = new PHPDocSnippetSetting() { SingleLine = singleLine };

            if (element.ValueKind == JsonValueKind.Object)
            {
                ValueList<Tag> list = new();
                foreach (var item in element.EnumerateObject())
                {
                    if (!string.IsNullOrEmpty(item.Name))
                    {
                        // Only keys beginning with '@' name tags. The '@' is stripped, so "@param"
                        // is stored as "param".
                        if (item.Name[0] == '@')
                        {
                            string tag = item.Name.Substring(1);
                            // A string gives the tag text, while `false` or `null` disables the
                            // tag. Numbers, `true`, objects and arrays are ignored for tags.
                            if (item.Value.ValueKind == JsonValueKind.String)
                            {
                                list.Add(new Tag(tag, item.Value.GetString()!));
                            }
                            else if (item.Value.ValueKind == JsonValueKind.False || item.Value.ValueKind == JsonValueKind.Null)
                            {
                                list.Add(new Tag(tag, null));
                            }
                        }
                        else if (item.Name.Equals("enable", StringComparison.OrdinalIgnoreCase))
                        {
                            // Any value other than JSON `true`, including the string "true",
                            // disables snippets.
                            settings.Enable = item.Value.ValueKind == JsonValueKind.True;
                        }
                        else if (item.Name.Equals("singleline", StringComparison.OrdinalIgnoreCase))
                        {
                            settings.SingleLine = item.Value.ValueKind == JsonValueKind.True;
                        }
                        else if (item.Name.Equals("summary", StringComparison.OrdinalIgnoreCase))
                        {
                            // A non-string summary value becomes an empty placeholder rather than
                            // null.
                            settings.SummaryPlaceHolder = item.Value.ValueKind == JsonValueKind.String ? item.Value.ToString() : string.Empty;
                        }
                    }
                }
                settings._tags = list.ToArray();
            }
            else if (element.ValueKind == JsonValueKind.False)
            {
                // A bare `false` disables snippets and leaves the tag list empty.
                settings.Enable = false;
            }

            return settings;
        }

        /// <summary>
        /// Snippets are enabled unless the JSON explicitly turns them off.
        /// </summary>
        public bool Enable { get; private set; } = true;
    }
}
