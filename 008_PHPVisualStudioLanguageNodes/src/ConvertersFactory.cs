/*
 * Converts typed values to and from strings through one converter object per type.
 * ConvertersFactory picks a converter by exact type match: enums first, then a fixed list of types
 * (string, bool, int, Version, Uri, string arrays, nullable bool and int). Anything else throws
 * NotSupportedException. Most converters derive from ValueConverterBase<T>, whose untyped
 * ObjectFromString forwards to the typed FromString, so callers that hold only a Type can still
 * parse. Enum converters instead extend a non-generic EnumConverter that parses
 * case-insensitively.
 */
using System;
using System.Linq;
using System.Text;

namespace PHP.VisualStudio.Language.Nodes
{
    /// <summary>
    /// Supplies ValueType and the untyped ObjectFromString from T, so subclasses only write the two
    /// typed conversions.
    /// </summary>
    public abstract class ValueConverterBase<T> : IValueConverter<T>
    {
        #region IValueConverter Members

        public abstract string ToString(T value);

        public abstract T FromString(string str);

        public object ObjectFromString(string str)
        {
            return FromString(str);
        }

        public Type ValueType { get { return typeof(T); } }

        #endregion
    }

    public static class ConvertersFactory
    {
        /// <summary>
        /// Enums are handled here because the Type overload returns the non-generic EnumConverter,
        /// which does not implement IValueConverter&lt;T&gt;, so the as-cast below would give null.
        /// </summary>
        public static IValueConverter<T> GetConverter<T>()
        {
            if (typeof(T).IsEnum)
                return new EnumConverter<T>();
            return GetConverter(typeof(T)) as IValueConverter<T>;
        }

        public static IValueConverter GetConverter(Type t)
        {
            if (t.IsEnum)
                return new EnumConverter(t);
            if (t == typeof(String))
                return new StringConverter();
            if (t == typeof(Boolean))
                return new BoolConverter();
            if (t == typeof(Int32))
                return new IntConverter();
            if (t == typeof(System.Version))
                return new VersionConverter();
            if (t == typeof(Uri))
                return new UriConverter();
            if (t == typeof(String[]))
                return new StringArrayConverter();
            if (t == typeof(bool?))
                return new NullableBoolConverter();
            if (t == typeof(int?))
                return new NullableIntConverter();

            // Any type not matched above ends here, including other numeric or nullable types and
            // string lists that are not arrays.
            throw new NotSupportedException();
        }

        sealed class StringConverter : ValueConverterBase<String>
        {
            #region IValueConverter<String> Members

            /// <summary>
            /// Both directions trim and map null to empty, so a round trip never yields null.
            /// </summary>
            public override string ToString(string value)
            {
                if (value == null)
                    return String.Empty;

                return value.Trim();
            }

            public override string FromString(string str)
            {
                if (str == null)
                    return String.Empty;

                return str.Trim();
            }
            #endregion
        }

        sealed class StringArrayConverter : ValueConverterBase<String[]>
        {
            #region IValueConverter<String[]> Members

            public override string ToString(string[] value)
            {
                // Newline is the element separator, so an element containing one could not be
                // split back out and is rejected.
                if (value != null && value.Any(str => str.IndexOf('\n') != -1))
                    throw new ArgumentException();

                if (value == null)
                    return string.Empty;

                return String.Join("\n", value);
            }

            public override string[] FromString(string str)
            {
                if (str == null)
                    return new string[0];

                // Empty entries are dropped and elements are not trimmed: "a\n\nb" gives
                // ["a","b"], and "" gives an empty array.
                return str.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }

            #endregion
        }

        sealed class BoolConverter : ValueConverterBase<Boolean>
        {
            #region IValueConverter<Boolean> Members

            public override string ToString(bool value)
            {
                return (value ? "true" : "false");
            }

            public override bool FromString(string str)
            {
                bool val;
                // && binds tighter than ||. The result is true when the trimmed text parses as
                // true in any case, or when str is exactly "1", "on", "enable" or "yes". "TRUE"
                // gives true, while " yes" and null give false.
                return Boolean.TryParse(str?.Trim(), out val) && val || str == "1" || str == "on" || str == "enable" || str == "yes";
            }

            #endregion
        }

        sealed class NullableBoolConverter : ValueConverterBase<bool?>
        {
            #region IValueConverter<bool?> Members

            public override string ToString(bool? value)
            {
                // bool's ToString gives "True"/"False", so it is lowered to match BoolConverter's
                // output.
                return value.HasValue ? value.ToString().ToLowerInvariant() : string.Empty;
            }

            public override bool? FromString(string str)
            {
                bool result;
                // Only "true"/"false" in any case are recognised. "1", "yes", null or blank give
                // null, meaning unset.
                return (Boolean.TryParse(str, out result)) ? (bool?)result : null;
            }

            #endregion
        }

        sealed class IntConverter : ValueConverterBase<Int32>
        {
            #region IValueConverter<Int32> Members

            public override string ToString(Int32 value)
            {
                return value.ToString();
            }

            public override Int32 FromString(string str)
            {
                int val;
                // Null or unparseable text gives 0, so a missing value reads the same as zero.
                // NullableIntConverter keeps the two apart.
                return (str != null && Int32.TryParse(str.Trim(), out val)) ? val : 0;
            }

            #endregion
        }

        sealed class NullableIntConverter : ValueConverterBase<Int32?>
        {
            #region IValueConverter<Int32?> Members

            public override string ToString(Int32? value)
            {
                return value.HasValue ? value.ToString() : string.Empty;
            }

            public override Int32? FromString(string str)
            {
                int result;
                // Null, blank or out-of-range text gives null rather than 0.
                return (Int32.TryParse(str, out result)) ? (Int32?)result : null;
            }

            #endregion
        }

        /// <summary>
        /// Parses only; the typed ToString direction comes from EnumConverter&lt;TEnum&gt;.
        /// </summary>
        class EnumConverter : IValueConverter
        {
            public EnumConverter(Type type)
            {
                ValueType = type;
            }

            public Type ValueType { get; }

            public object ObjectFromString(string str)
            {
                try
                {
                    // With ignoreCase true, "foo" matches a member Foo. Any exception, from null
                    // or an unknown name, becomes null.
                    return Enum.Parse(ValueType, str, true);
                }
                catch
                {
                    return null;
                }
            }
        }

        sealed class EnumConverter<TEnum> : EnumConverter, IValueConverter<TEnum>
        {
            public EnumConverter() : base(typeof(TEnum))
            {
            }

            #region IValueConverter<T> Members

            public string ToString(TEnum value)
            {
                return value.ToString();
            }

            public TEnum FromString(string str)
            {
                var obj = ObjectFromString(str);
                // A failed parse gives default(TEnum), the zero value, which may not be a declared
                // member.
                return (obj != null) ? (TEnum)obj : default(TEnum);
            }

            #endregion
        }

        sealed class VersionConverter : ValueConverterBase<Version>
        {
            #region IValueConverter<Version> Members

            public override string ToString(Version value)
            {
                var sb = new StringBuilder(4);
                sb.Append(value.Major);
                sb.Append('.');
                sb.Append(value.Minor);
                if (value.Build > 0 || value.Revision > 0)
                {
                    sb.Append('.');
                    sb.Append(Math.Max(value.Build, 0));
                    sb.Append('.');
                    sb.Append(Math.Max(value.Revision, 0));
                }
                return sb.ToString();
            }

            public override Version FromString(string str)
            {
                // There is no fallback value here: text the Version constructor cannot parse
                // throws.
                return new Version(str.Trim());
            }

            #endregion
        }

        sealed class UriConverter : ValueConverterBase<Uri>
        {
            #region IValueConverter<Uri> Members

            public override string ToString(Uri value)
            {
                // Null maps to null here, not to empty as in the string converters.
                return (value != null) ? value.ToString() : null;
            }

            public override Uri FromString(string str)
            {
                // The Uri(string) constructor expects an absolute URI; relative or malformed text
                // throws UriFormatException.
                return new Uri(str);
            }

            #endregion
        }
    }
}
