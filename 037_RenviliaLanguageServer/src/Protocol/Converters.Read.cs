/*
 * Reads two protocol types by walking their properties token by token. Each name is matched
 * against a pre-encoded UTF-8 name, and values of unknown properties are skipped. The file also
 * gives the position and span converters their property names as UTF-8 literals.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Renvilia.LanguageServer.JsonRpc;

namespace Renvilia.LanguageServer.Protocol.Converters
{
    public sealed partial class MarkupContentConverter
    {
        /// <summary>
        /// Reads <c>{"kind": ..., "value": ...}</c>; JSON null gives null and a missing kind plain text.
        /// </summary>
        public override MarkupContent Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // As in any converter Read, the reader starts on the value's first token.
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }

            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException("MarkupContent expects an object.");
            }

            string kind = null, value = null;
            // Each pass starts on a property name, and the loop stops at the object's closing
            // brace.
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                // The name is compared before the next Read moves off it, because ValueTextEquals
                // checks the current token.
                var isKind = reader.ValueTextEquals(JsonEncodedTexts.s_kind.EncodedUtf8Bytes);
                var isValue = reader.ValueTextEquals(JsonEncodedTexts.s_value.EncodedUtf8Bytes);
                reader.Read();

                // Skip passes over an unknown value whole, nested objects included, so the next
                // Read lands on the next name.
                if (isKind) kind = reader.GetString();
                else if (isValue) value = reader.GetString();
                else reader.Skip();
            }

            // The comparison is case-sensitive. {"kind":"markdown","value":"x"} gives markdown,
            // while "Markdown", "plaintext" or a missing kind give plain text "x".
            return kind == "markdown" ? MarkupContent.CreateMd(value) : MarkupContent.CreateText(value);
        }
    }

    public partial class OptionalVersionedTextDocumentIdentifierConverter
    {
        /// <summary>
        /// Reads <c>{"uri": ..., "version": ...}</c>; a null or missing version stays null.
        /// </summary>
        public override OptionalVersionedTextDocumentIdentifier Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }

            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException("A text document identifier expects an object.");
            }

            var result = new OptionalVersionedTextDocumentIdentifier();
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                var isUri = reader.ValueTextEquals(JsonEncodedTexts.s_uri.EncodedUtf8Bytes);
                var isVersion = reader.ValueTextEquals(JsonEncodedTexts.s_version.EncodedUtf8Bytes);
                reader.Read();

                // A JSON null version gives null; any other token goes through GetInt32, which
                // throws for a non-number or a value outside Int32.
                if (isUri) result.Uri = reader.GetString();
                else if (isVersion) result.Version = reader.TokenType == JsonTokenType.Null ? null : reader.GetInt32();
                else reader.Skip();
            }

            return result;
        }
    }

    public sealed partial class PositionConverter
    {
        /// <summary>
        /// A u8 literal behind a span-returning property points at data in the assembly, so no
        /// bytes are allocated on each access.
        /// </summary>
        static ReadOnlySpan<byte> s_line => "line"u8;

        static ReadOnlySpan<byte> s_character => "character"u8;
    }

    public sealed partial class SpanConverter
    {
        static ReadOnlySpan<byte> s_start => "start"u8;

        static ReadOnlySpan<byte> s_length => "length"u8;
    }
}
