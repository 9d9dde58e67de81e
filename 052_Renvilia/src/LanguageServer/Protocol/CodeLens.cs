/*
 * A code lens with its range and an optional command that is left out of the JSON when null. Its
 * Data record names the document URI, the lens command kind, the node kind, the element name and
 * an optional containing type.
 */
using Renvilia.PHP.Nodes;
using System.Text.Json.Serialization;
using System;

namespace Renvilia.LanguageServer.Protocol
{
    class CodeLens
    {
        public Range range { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Command command { get; set; }

        public Data data { get; set; }

        public class Data
        {
            public string uri { get; set; }
            public CodeLensCommand codeLensCmd { get; set; }
            public NodeKind nodeKind { get; set; }
            public string elementName { get; set; }
            public string? containingType { get; set; }
        }


        public enum CodeLensCommand
        {
            None = 0,
            References = 1,
            BaseImplementation = 2,
            Implementations = 3,
            TraitUses = 4,
        }
    }
}
