/*
 * A span between two positions, written as JSON with start and then end, each serialized by
 * Position.
 */
using Newtonsoft.Json;
using System.IO;
using Renvilia.PHP.LanguageServer.JsonRpc;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    struct Range : IJsonSerializable
    {
        public Range(Position start, Position end)
        {
            this.Start = start;
            this.End = end;
        }

        /// <summary>
        /// Builds a range on a single line by adding length to the start character. For example,
        /// start (3, 4) with length 5 ends at (3, 9). The line never changes, so this range cannot
        /// cross a line break.
        /// </summary>
        public Range(Position start, int length)
            : this(start, new Position(start.Line, start.Character + length))
        { }

        [JsonProperty("start")]
        public Position Start { get; set; }

        [JsonProperty("end")]
        public Position End { get; set; }

        public void Serialize(TextWriter output)
        {
            output.Write('{');
            output.Write("\"start\":");
            Start.Serialize(output);
            output.Write(",\"end\":");
            End.Serialize(output);
            output.Write('}');
        }
    }
}
