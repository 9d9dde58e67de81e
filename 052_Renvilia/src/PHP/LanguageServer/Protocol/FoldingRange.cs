/*
 * Copies a protocol Range into four integer line and character fields plus an optional kind, then
 * writes them as one flat JSON object. The class attribute names FoldingRangeConverter as its
 * System.Text.Json converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.PHP.LanguageServer.Protocol.Converters;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.PHP.LanguageServer.Protocol
{
    [JsonConverter(typeof(FoldingRangeConverter))]
    sealed class FoldingRange : IJsonSerializable
    {
        public int startLine, startCharacter, endLine, endCharacter;
        public string kind;

        /// <summary>
        /// The start and end positions are copied into plain ints, so the object keeps no reference
        /// to the passed range.
        /// </summary>
        public FoldingRange(Range range, string kind = null)
        {
            this.startLine = range.Start.Line;
            this.startCharacter = range.Start.Character;
            this.endLine = range.End.Line;
            this.endCharacter = range.End.Character;
            this.kind = kind;
        }

        public void Serialize(Utf8JsonWriter writer)
        {
            writer.WriteStartObject();
            writer.WriteNumber(JsonEncodedTexts.s_startLine, startLine);
            writer.WriteNumber(JsonEncodedTexts.s_startCharacter, startCharacter);
            writer.WriteNumber(JsonEncodedTexts.s_endLine, endLine);
            writer.WriteNumber(JsonEncodedTexts.s_endCharacter, endCharacter);
            // A null or empty kind leaves the "kind" property out of the object entirely, rather
            // than writing null or an empty string.
            if (!string.IsNullOrEmpty(kind))
                writer.WriteString(JsonEncodedTexts.s_kind, kind);
            writer.WriteEndObject();
        }
    }
}
