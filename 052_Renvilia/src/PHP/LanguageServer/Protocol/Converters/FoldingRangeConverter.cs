using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvilia.PHP.LanguageServer.Protocol.Converters
{
    /// <summary>
    /// Writes a <see cref="FoldingRange"/> through its own <see cref="FoldingRange.Serialize"/>.
    /// Folding ranges only go from the server to the client, so reading is not supported.
    /// </summary>
    sealed class FoldingRangeConverter : JsonConverter<FoldingRange>
    {
        public override FoldingRange Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => throw new NotSupportedException();

        public override void Write(Utf8JsonWriter writer, FoldingRange value, JsonSerializerOptions options)
            => value.Serialize(writer);
    }
}
