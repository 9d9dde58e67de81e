/*
 * Converts a short-open-tag setting, given as JSON or as text, into ShortOpenTagEnum. JSON strings
 * go through the case-insensitive text parser, JSON booleans map directly, and every other case
 * falls back to Auto.
 */
using System;
using System.Text;
using System.Text.Json;

namespace Renvilia.PHP.LanguageServer.Project
{
    internal static class ShortOpenTagExtension
    {
        public static ShortOpenTagEnum ToEnum(this JsonElement data)
        {
            if (data.ValueKind == JsonValueKind.String)
            {
                return ToEnum(data.GetString().AsSpan());
            }
            else if (data.ValueKind == JsonValueKind.True)
            {
                return ShortOpenTagEnum.True;
            }
            else if (data.ValueKind == JsonValueKind.False)
            {
                return ShortOpenTagEnum.False;
            }
            // Numbers, null, objects and arrays all end here.
            return ShortOpenTagEnum.Auto;
        }

        public static ShortOpenTagEnum ToEnum(ReadOnlySpan<char> shortOpenTag)
        {
            // Case is ignored but whitespace is not, so " true" yields Auto.
            if (shortOpenTag.Equals("auto".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return ShortOpenTagEnum.Auto;
            }
            else if (shortOpenTag.Equals("true".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return ShortOpenTagEnum.True;
            }
            else if (shortOpenTag.Equals("false".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return ShortOpenTagEnum.False;
            }
            // Unrecognised or empty text defaults to Auto rather than failing.
            return ShortOpenTagEnum.Auto;
        }
    }
}
