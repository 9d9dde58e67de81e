namespace PHP.VisualStudio.Language.Nodes.Builtin;

using System.Collections.Generic;
using System.Text.Json.Serialization;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;
using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using Renvilia.PHP.Manual.Model;

[JsonSerializable(typeof(LibraryNodeContent))]
[JsonSerializable(typeof(Renvilia.PHP.Manual.Model.Content))]
[JsonSerializable(typeof(IList<StubId>))]
[JsonSerializable(typeof(IList<StubContent>))]
[JsonSerializable(typeof(List<LaravelRoute>))]
[JsonSerializable(typeof(List<BladeComponentMeta>))]
internal partial class LibraryNodeContentContext : JsonSerializerContext
{
}
