/*
 * Converts a QualifiedName to and from a single JSON string. Read accepts only string tokens and
 * parses them; Write emits the name's ToString form.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renvilia.PHP.Syntax;

namespace PHP.VisualStudio.Language.Nodes.Builtin
{
    /// <summary>
    /// Reads and writes a <see cref="QualifiedName"/> as its PHP name string (<c>"A\B\C"</c>), always fully qualified.
    /// </summary>
    internal sealed class QualifiedNameConverter : JsonConverter<QualifiedName>
    {
        public override QualifiedName Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.String)
            {
                // Any other token, including a null token that reaches Read, is rejected.
                throw new JsonException($"Expected a string with a qualified name, got {reader.TokenType}.");
            }

            // For a String token GetString never returns null, so the empty-string fallback only
            // satisfies nullability.
            return QualifiedName.Parse(reader.GetString() ?? string.Empty, true);
        }

        public override void Write(Utf8JsonWriter writer, QualifiedName value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }
    }
}
