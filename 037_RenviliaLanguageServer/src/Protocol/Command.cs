/*
 * Models an editor command (title, command name, optional tooltip and arguments) and writes it as
 * a JSON object. Equality compares command names and then the arguments pairwise through
 * IsSameArgument. WellKnownCommands unpacks the document and range arguments of a format-code
 * command, either from raw JSON elements or from already-typed objects.
 * CommandExtensions.TryCombine merges two commands into one when they match exactly, or when both
 * are the same format-code or implement-abstracts command aimed at the same target.
 */
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;
using System.Text.Json;

namespace Renvilia.LanguageServer.Protocol
{
    #region Command

    public sealed class Command : IJsonSerializable, IEquatable<Command>
    {
        public Command(string title, string command, params object[] arguments)
        {
            this.title = title;
            this.command = command;
            this.arguments = arguments;
        }

        public string title { get; set; }

        public string tooltip { get; set; }
        public string command { get; set; }
        public object[] arguments { get; set; }

        public override int GetHashCode()
        {
            // A null title or command hashes as an empty string, so two commands whose names are
            // both null hash alike.
            return StringComparer.InvariantCulture.GetHashCode(title ?? string.Empty) ^
                   StringComparer.InvariantCulture.GetHashCode(command ?? string.Empty);
        }

        public override bool Equals(object obj)
        {
            var other = obj as Command;
            return other != null && this.Equals(other);
        }

        public bool Equals(Command other)
        {
            // Two commands are equal when their command names match and ArgumentsEqual accepts
            // their argument arrays.
            return other != null && other.command == this.command && CommandExtensions.ArgumentsEqual(this, other);
        }

        void IJsonSerializable.Serialize(Utf8JsonWriter writer)
        {
            writer.WriteStartObject();
            writer.WriteString(JsonEncodedTexts.s_title, this.title);
            writer.WriteString("command", this.command);

            // The tooltip is written only when it is non-empty, and the arguments only when at
            // least one exists, so empty values never appear in the output.
            if (!string.IsNullOrEmpty(this.tooltip))
            {
                writer.WriteString("tooltip", this.tooltip);
            }

            if (this.arguments != null && this.arguments.Length != 0)
            {
                writer.WritePropertyName("arguments");
                writer.WriteStartArray();

                foreach (object argument in this.arguments)
                {
                    // Each argument is written by its runtime type through
                    // WriteJsonValueOfKnownType.
                    JsonHelper.WriteJsonValueOfKnownType(writer, argument);
                }

                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }
    }

    #endregion

    #region WellKnownCommands

    public static class WellKnownCommands
    {
        /// <summary>
        /// A null array counts as empty and gives false. Given ["file"], document is "file", range
        /// is Span.Invalid and the result is true. The result is true only when arguments[0] yields
        /// a string.
        /// </summary>
        public static bool UnpackFormatCode(JsonElement[] arguments, out string document, out Span range)
        {
            if (arguments == null) arguments = global::Renvilia.PHP.Syntax.EmptyArray<JsonElement>.Instance;
            // document: string
            // range: Span?
            document = (arguments.Length >= 1) ? JsonHelper.ReadString(arguments[0]) : null;
            range = (arguments.Length >= 2) ? JsonHelper.ReadSpan(arguments[1]) : Span.Invalid;

            return document != null;
        }

        /// <summary>
        /// Unpacks arguments of a command to get format code with document and eventually range.
        /// </summary>
        public static bool UnpackFormatCode(object[] arguments, out string document, out Span range)
        {
            if (arguments == null) arguments = global::Renvilia.PHP.Syntax.EmptyArray<object>.Instance;

            document = arguments.Length >= 1 ? arguments[0] as string : null;      // document : string
            // A second argument that is missing or is not a boxed Span leaves range as
            // Span.Invalid.
            range = (arguments.Length >= 2 && arguments[1] is Span) ? (Span)arguments[1] : Span.Invalid; // range : Span?

            return document != null;
        }
    }


    #endregion

    public static class CommandExtensions
    {
        public static bool TryCombine(Command first, Command second, out Command combined)
        {
            // This is a reference comparison. Two nulls combine to null and the method returns
            // true. If only one command is null, the other is returned.
            if (first == second) { combined = first; return true; }
            if (first == null) { combined = second; return true; }
            if (second == null) { combined = first; return true; }

            if (first.command == second.command)
            {
                if (ArgumentsEqual(first, second))
                {
                    combined = first;
                    return true;
                }

                // Null argument arrays are treated as empty so the length checks below can run
                // safely.
                object[] args1 = first.arguments ?? EmptyArray<object>.Instance;
                object[] args2 = second.arguments ?? EmptyArray<object>.Instance;

                // { "renvilia:formatCode" }
                if (first.command == "renvilia:formatCode" &&
                    args1.Length == 3 && args2.Length == 3 && // document, rangestart, rangeend
                    WellKnownCommands.UnpackFormatCode(args1, out string document1, out Span range1) &&
                    WellKnownCommands.UnpackFormatCode(args2, out string document2, out Span range2) &&
                    document1 == document2) // documents equal
                {
                    // The combined range runs from the smaller Start to the larger End of the two
                    // unpacked ranges. Both bounds are written as strings, and the first command's
                    // title is kept.
                    combined = new Command(first.title, first.command, new string[]
                    {
                        document1,
                        Math.Min(range1.Start, range2.Start).ToString(),
                        Math.Max(range1.End, range2.End).ToString()
                    });
                    return true;
                }

                // Merges only when both commands carry four arguments and the first three
                // (document, line, character) match. It also needs the fourth argument of each to
                // be a string array.
                if (first.command == "renvilia:implementabstracts" &&
                        args1.Length == 4 && args2.Length == 4 && // [document, line, character, [members...]]
                        IsSameArgument(args1[0], args2[0]) &&
                        IsSameArgument(args1[1], args2[1]) &&
                        IsSameArgument(args1[2], args2[2]))
                {
                    string[] members1 = args1[3] as string[];
                    if (members1 != null)
                    {
                        string[] members2 = args2[3] as string[];
                        if (members2 != null)
                        {
                            // Keeps the first command's position and joins both member lists with
                            // ArrayUtils.Concat.
                            combined = new Command(first.title, first.command, new object[]
                            {
                                args1[0],
                                args1[1],
                                args1[2],
                                ArrayUtils.Concat(members1, members2)
                            });
                            return true;
                        }
                    }
                }
            }

            // Different command names, other command names, or arguments that do not fit these
            // shapes give no merge.
            combined = null;
            return false;
        }

        /// <summary>
        /// Two null argument arrays count as equal. A null array against an empty one, or arrays of
        /// different lengths, do not.
        /// </summary>
        internal static bool ArgumentsEqual(Command first, Command second)
        {
            if (first == second)
            {
                return true;
            }

            if (first == null || second == null)
            {
                return false;
            }

            object[] args1 = first.arguments;
            object[] args2 = second.arguments;

            if (args1 == args2)
            {
                return true;
            }

            if (args1 == null || args2 == null || args1.Length != args2.Length)
            {
                return false;
            }

            for (int index = 0; index < args1.Length; index++)
            {
                if (!IsSameArgument(args1[index], args2[index]))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsSameArgument(object first, object second)
        {
            bool same = first == second;

            // Reference equality is checked first, then typed value comparisons, then
            // object.Equals. Values of different types never match here; a boxed int 1 against a
            // boxed long 1 falls through to object.Equals and gives false.
            return same ? same :
                    first is string str1 && second is string str2 ? str1 == str2 :
                    first is bool bool1 && second is bool bool2 ? bool1 == bool2 :
                    first is int int1 && second is int int2 ? int1 == int2 :
                    first is long long1 && second is long long2 ? long1 == long2 :
                    first is global::Renvilia.LanguageServer.Protocol.Range range1 && second is global::Renvilia.LanguageServer.Protocol.Range range2 ? range1.Equals(range2) :
                    first is global::Renvilia.PHP.Text.Span span1 && second is global::Renvilia.PHP.Text.Span span2 ? span1.Equals(span2) :
                    object.Equals(first, second);
        }
    }
}
