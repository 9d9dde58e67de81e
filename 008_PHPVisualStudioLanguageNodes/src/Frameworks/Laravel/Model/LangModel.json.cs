using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model
{
    [JsonSerializable(typeof(Dictionary<string, string>))]
    internal partial class LangModelContext : JsonSerializerContext
    {
    }
}
