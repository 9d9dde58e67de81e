/*
 * Writes JSON text straight to a TextWriter through extension overloads for bool, int, long,
 * string and any IEnumerable, without building an intermediate object tree. The sequence overload
 * writes the brackets and commas itself and passes each element to the generic overload. The
 * string overload copies runs of plain characters unchanged and substitutes an escape sequence
 * only where one is needed.
 */
using System.Collections;
using System.IO;
using Newtonsoft.Json;

namespace Renvilia.PHP.LanguageServer.JsonRpc
{
    static partial class JsonHelper
    {
        public static void WriteJsonValue(this TextWriter output, bool value)
        {
            // Writes the JSON literal true or false as supplied by JsonConvert.
            output.Write(value ? JsonConvert.True : JsonConvert.False);
        }

        public static void WriteJsonValue(this TextWriter output, int n)
        {
            output.Write(n);
        }

        public static void WriteJsonValue(this TextWriter output, long n)
        {
            output.Write(n);
        }

        public static void WriteJsonValue(this TextWriter output, IEnumerable enumerable)
        {
            // A null sequence becomes the JSON null literal rather than an empty array.
            if (enumerable == null) { output.Write(JsonConvert.Null); return; }
            output.Write('[');
            bool firstElement = true;
            foreach (var element in enumerable)
            {
                // A comma goes before every element except the first, so the items 1, 2, 3 produce
                // [1,2,3] and an empty sequence produces [].
                if (firstElement)
                    firstElement = false;
                else
                    output.Write(',');

                // Each element is passed as object to the generic overload.
                output.WriteJsonValue<object>(element);
            }

            output.Write(']');
        }

        public static void WriteJsonValue(this TextWriter output, string value)
        {
            // Copied from Newtonsoft.Json with custom escaping
            if (value == null)
            {
                output.Write(JsonConvert.Null);
                return;
            }
            if (value.Length == 0)
            {
                output.Write("\"\"");
                return;
            }

            output.Write('"');

            // start marks the first character of the current run that still has to be copied
            // unchanged.
            int start = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];

                string escapedValue;
                switch (c)
                {
                    case '\0':
                        // A NUL character is written as a single space instead of an escape
                        // sequence.
                        escapedValue = " ";
                        break;
                    case '\t':
                        escapedValue = @"\t";
                        break;
                    case '\n':
                        escapedValue = @"\n";
                        break;
                    case '\r':
                        escapedValue = @"\r";
                        break;
                    case '\f':
                        escapedValue = @"\f";
                        break;
                    case '\b':
                        escapedValue = @"\b";
                        break;
                    case '\\':
                        escapedValue = @"\\";
                        break;
                    case '"':
                        escapedValue = @"\""";
                        break;
                    case '\u0085': // Next Line
                        escapedValue = @"\u0085";
                        break;
                    case '\u2028': // Line Separator
                        escapedValue = @"\u2028";
                        break;
                    case '\u2029': // Paragraph Separator
                        escapedValue = @"\u2029";
                        break;
                    // Any other character, including control characters not listed above, stays in
                    // the current run and is copied raw.
                    default:
                        escapedValue = null;
                        break;
                }

                if (escapedValue != null)
                {
                    // The pending run is flushed before the escape: for a"b, at i=1 the code
                    // writes a, then \", and sets start to 2.
                    if (start < i)
                        output.Write(value.Substring(start, i - start));
                    output.Write(escapedValue);
                    start = i + 1;
                }
            }
            
            // Copies the tail left after the last escape, which is the final b for a"b.
            if (start < value.Length)
                output.Write(value.Substring(start));

            output.Write('"');
        }
    }
}
