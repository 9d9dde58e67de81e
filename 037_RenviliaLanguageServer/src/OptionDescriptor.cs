/*
 * Binds an option name to an OptionHandler that receives the option's name and JsonElement value;
 * the Create overloads convert that element into bool, bool?, int?, string or the raw element
 * before calling a typed callback.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace Renvilia.LanguageServer
{
    public struct OptionDescriptor
    {
        public string Name { get; }

        /// <summary>
        /// Excluded from JSON serialization, so a serialized descriptor carries only Name.
        /// </summary>
        [JsonIgnore]
        public OptionHandler Handler { get; }

        public static OptionDescriptor Create(string name, Action<bool> handler, bool @default = false)
        {
            return new OptionDescriptor(name, (optionName, element) =>
            {
                handler(element.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => @default
                });
            });
        }

        /// <summary>
        /// Like the bool overload, but anything other than true or false passes null, so the
        /// handler can tell an unset option apart.
        /// </summary>
        public static OptionDescriptor Create(string name, Action<bool?> handler)
        {
            return new OptionDescriptor(name, (optionName, element) =>
            {
                handler(element.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null
                });
            });
        }

        /// <summary>
        /// Example: true gives 1, false 0, 5 gives 5, "12" gives 12 (invariant culture), "keep"
        /// gives -1 once integer parsing fails, and "abc", null or an object give null.
        /// </summary>
        public static OptionDescriptor Create(string name, Action<int?> handler)
        {
            return new OptionDescriptor(name, (_, element) =>
            {
                int? i = element.ValueKind switch
                {
                    JsonValueKind.True => 1,
                    JsonValueKind.False => 0,
                    JsonValueKind.Number => element.GetInt32(),
                    JsonValueKind.String => int.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n :
                                            element.ValueEquals("keep") ? -1 : (int?)null,
                    _ => null,
                };
                handler(i);
            });
        }

        /// <summary>
        /// Non-string values, including numbers and booleans, reach the handler as null.
        /// </summary>
        public static OptionDescriptor Create(string name, Action<string> handler)
        {
            return new OptionDescriptor(name, (optionName, element) =>
            {
                handler(element.ValueKind == JsonValueKind.String ? element.GetString() : null);
            });
        }

        public static OptionDescriptor Create(string name, Action<JsonElement> handler)
        {
            return new OptionDescriptor(name, (optionName, element) =>
            {
                handler(element);
            });
        }

        /// <summary>
        /// A null name or handler throws ArgumentNullException at construction.
        /// </summary>
        public OptionDescriptor(string name, OptionHandler handler)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }
    }
}
