using Renvilia.PHP.Manual.Model;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace PHP.VisualStudio.Language.Nodes.Builtin;

[JsonSerializable(typeof(LibraryNodeContent))]
[JsonSerializable(typeof(Content))]
[JsonSerializable(typeof(IList<StubId>))]
[JsonSerializable(typeof(IList<StubContent>))]
[JsonSerializable(typeof(List<Frameworks.Laravel.LaravelRoute>))]
[JsonSerializable(typeof(List<Frameworks.Blade.BladeComponentMeta>))]
partial class LibraryNodeContentContext : JsonSerializerContext
{
}
