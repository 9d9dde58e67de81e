using System.Collections.Generic;
using System.Text.Json.Serialization;
using PHP.VisualStudio.Language.Nodes.Builtin;
using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;

namespace PHP.VisualStudio.Language.Nodes.Builtin
{
    [JsonSerializable(typeof(LibraryNodeContent))]
    [JsonSerializable(typeof(global::Renvilia.PHP.Manual.Model.Content))]
    [JsonSerializable(typeof(IList<StubId>))]
    [JsonSerializable(typeof(IList<StubContent>))]
    [JsonSerializable(typeof(List<LaravelRoute>))]
    [JsonSerializable(typeof(List<BladeComponentMeta>))]
    partial class LibraryNodeContentContext : JsonSerializerContext;
}
