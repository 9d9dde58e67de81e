/*
 * Describes one foldable region by its start and end line and character, plus an optional kind
 * such as comment or region. The second constructor copies the positions from a protocol Range. A
 * null kind is left out of the serialized JSON.
 */
using Newtonsoft.Json;

namespace Renvilia.PHP.LanguageServer.Protocol
{
    class FoldingRange
    {
        public const string Comment = "comment";
        public const string Region = "region";
        public int startLine;
        public int startCharacter;
        public int endLine;
        public int endCharacter;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string kind;

        public FoldingRange() { }
        public FoldingRange(Renvilia.LanguageServer.Protocol.Range range, string kind = null)
        {
            startLine = range.Start.Line;
            startCharacter = range.Start.Character;
            endLine = range.End.Line;
            endCharacter = range.End.Character;
            this.kind = kind;
        }
    }
}
