using System;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model
{
    // What the JSON source generator would add (it is off for this assembly): the metadata comes from
    // the reflection-based resolver, bound to the options the context was created with.
    internal partial class IdeJsonModelContext
    {
        private static readonly DefaultJsonTypeInfoResolver s_Resolver = new DefaultJsonTypeInfoResolver();

        public IdeJsonModelContext(JsonSerializerOptions options) : base(options)
        {
        }

        protected override JsonSerializerOptions? GeneratedSerializerOptions => null;

        public override JsonTypeInfo? GetTypeInfo(Type type) => s_Resolver.GetTypeInfo(type, Options);
    }
}
