using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renvilia.PHP.Manual.Model;
using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;

namespace PHP.VisualStudio.Language.Nodes.Builtin
{
    [JsonSerializable(typeof(LibraryNodeContent))]
    [JsonSerializable(typeof(Content))]
    [JsonSerializable(typeof(IList<StubId>))]
    [JsonSerializable(typeof(IList<StubContent>))]
    [JsonSerializable(typeof(List<LaravelRoute>))]
    [JsonSerializable(typeof(List<BladeComponentMeta>))]
    internal partial class LibraryNodeContentContext : JsonSerializerContext
    {
    }
}
