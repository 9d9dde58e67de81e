/*
 * A line and character pair within a document, written by hand as JSON with line before character.
 * The DebuggerDisplay attribute shows it as (Line:x, Character:y) in the debugger.
 */
using Newtonsoft.Json;
using System.Diagnostics;
using System.IO;
using Renvilia.PHP.LanguageServer.JsonRpc;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    [DebuggerDisplay("(Line:{Line}, Character:{Character})")]
    struct Position : IJsonSerializable
    {
        /// <summary>
        /// Positional constructor: l is the line and c the character.
        /// </summary>
        public Position(int l, int c)
        {
            Line = l;
            Character = c;
        }

        [JsonProperty("line")]
        public int Line { get; set; }

        [JsonProperty("character")]
        public int Character { get; set; }

        public void Serialize(TextWriter output)
        {
            output.Write('{');
            output.Write("\"line\":");
            PHP.LanguageServer.JsonRpc.JsonHelper.WriteJsonValue(output, Line);
            output.Write(",\"character\":");
            PHP.LanguageServer.JsonRpc.JsonHelper.WriteJsonValue(output, Character);
            output.Write('}');
        }
    }
}
