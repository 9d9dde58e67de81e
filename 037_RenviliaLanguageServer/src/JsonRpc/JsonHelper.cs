using System.Buffers;
using System.Globalization;
using System.Text.Json;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Protocol.Converters;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;

namespace Renvilia.LanguageServer.JsonRpc
{
    /// <summary>
    /// Writes values straight to a <see cref="Utf8JsonWriter"/> and reads command arguments back.
    /// </summary>
    public static class JsonHelper
    {
        public static void WriteJsonValue(Utf8JsonWriter writer, string value)
        {
            if (value == null) writer.WriteNullValue();
            else writer.WriteStringValue(value);
        }

        public static void WriteJsonValue(Utf8JsonWriter writer, int value) => writer.WriteNumberValue(value);

        public static void WriteJsonValue(Utf8JsonWriter writer, bool value) => writer.WriteBooleanValue(value);

        /// <summary>
        /// Writes the tags as an array of their numbers; null as JSON null.
        /// </summary>
        public static void WriteJsonValue(Utf8JsonWriter writer, CompletionItemTag[] tags)
        {
            if (tags == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            foreach (var tag in tags)
            {
                writer.WriteNumberValue((int)tag);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// Writes the edit as the serializer would, with <paramref name="newTextSuffix"/> appended to
        /// its new text.
        /// </summary>
        public static void WriteJsonValue(Utf8JsonWriter writer, TextEdit edit, ReadOnlySpan<char> newTextSuffix)
        {
            writer.WriteStartObject();
            writer.WritePropertyName(JsonEncodedTexts.s_range);
            edit.Range.Serialize(writer);
            writer.WritePropertyName(JsonEncodedTexts.s_newText);
            WriteStringValue(writer, edit.NewText.AsSpan(), newTextSuffix);

            if (edit.Snippet != null)
            {
                writer.WritePropertyName("snippet");
                JsonSerializer.Serialize(writer, edit.Snippet, CommonRpcContext.Writer.StringValue);
            }

            if (edit.AnnotationId != null)
            {
                writer.WriteString("annotationId", edit.AnnotationId);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Writes the two parts as one JSON string.
        /// </summary>
        public static void WriteStringValue(Utf8JsonWriter writer, ReadOnlySpan<char> first, ReadOnlySpan<char> second)
        {
            if (second.IsEmpty)
            {
                writer.WriteStringValue(first);
                return;
            }

            var buffer = ArrayPool<char>.Shared.Rent(first.Length + second.Length);
            try
            {
                first.CopyTo(buffer);
                second.CopyTo(buffer.AsSpan(first.Length));
                writer.WriteStringValue(buffer.AsSpan(0, first.Length + second.Length));
            }
            finally
            {
                ArrayPool<char>.Shared.Return(buffer);
            }
        }

        /// <summary>
        /// Writes the items as an array, each one writing itself; null as JSON null.
        /// </summary>
        public static void WriteJsonList<T>(Utf8JsonWriter writer, IReadOnlyList<T> items) where T : IJsonSerializable
        {
            if (items == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < items.Count; i++)
            {
                items[i].Serialize(writer);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// Writes a command argument of one of the types commands carry: null, string, bool, int,
        /// long, <see cref="Span"/>, <see cref="QualifiedName"/> (as its text), <see cref="ClientUri"/>,
        /// <see cref="JsonElement"/>, a type that writes itself, or an array of these.
        /// </summary>
        public static void WriteJsonValueOfKnownType(Utf8JsonWriter writer, object value)
        {
            switch (value)
            {
                case null: writer.WriteNullValue(); break;
                case string str: writer.WriteStringValue(str); break;
                case bool b: writer.WriteBooleanValue(b); break;
                case int i: writer.WriteNumberValue(i); break;
                case long l: writer.WriteNumberValue(l); break;
                case Span span: SpanConverter.Write(writer, span); break;
                case QualifiedName qname: writer.WriteStringValue(qname.ToString()); break;
                case ClientUri uri: WriteJsonValue(writer, uri.Uri); break;
                case JsonElement element: element.WriteTo(writer); break;
                case IJsonSerializable serializable: serializable.Serialize(writer); break;
                case Array array:
                    writer.WriteStartArray();
                    foreach (var item in array)
                    {
                        WriteJsonValueOfKnownType(writer, item);
                    }
                    writer.WriteEndArray();
                    break;
                default:
                    throw new ArgumentException($"Values of type {value.GetType()} cannot be written as a command argument.", nameof(value));
            }
        }

        /// <summary>
        /// Reads a string; other values give their JSON text and null gives null.
        /// </summary>
        public static string ReadString(this JsonElement element) => element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => element.GetRawText(),
        };

        /// <summary>
        /// Reads a number, or a string holding one.
        /// </summary>
        public static int ReadInt(this JsonElement element) => element.ValueKind == JsonValueKind.String
            ? int.Parse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture)
            : element.GetInt32();

        /// <summary>
        /// Reads <c>{"start": ..., "length": ...}</c>; anything else gives <see cref="Span.Invalid"/>.
        /// </summary>
        public static Span ReadSpan(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Object &&
                element.TryGetProperty("start", out var start) && start.ValueKind == JsonValueKind.Number &&
                element.TryGetProperty("length", out var length) && length.ValueKind == JsonValueKind.Number)
            {
                return new Span(start.GetInt32(), length.GetInt32());
            }

            return Span.Invalid;
        }

        /// <summary>
        /// Reads <c>{"line": ..., "character": ...}</c>.
        /// </summary>
        public static Position ReadPosition(this JsonElement element) => element.Deserialize(CommonRpcContext.Reader.Position);

        public static ClientUri ReadClientUri(JsonElement element) => new ClientUri(ReadString(element));

        /// <summary>
        /// Reads a fully qualified name written as its text.
        /// </summary>
        public static QualifiedName ReadQualifiedName(JsonElement element) => QualifiedName.Parse(ReadString(element) ?? string.Empty, fullyQualified: true);

        /// <summary>
        /// Reads an array of strings; null gives null.
        /// </summary>
        public static string[] ReadStringArray(JsonElement element)
        {
            if (element.ValueKind != JsonValueKind.Array)
            {
                return element.ValueKind == JsonValueKind.Null ? null : throw new JsonException("An array of strings is expected.");
            }

            var result = new string[element.GetArrayLength()];
            int i = 0;
            foreach (var item in element.EnumerateArray())
            {
                result[i++] = ReadString(item);
            }

            return result;
        }
    }
}
