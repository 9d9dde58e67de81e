using System.Text.Json.Serialization;

namespace Renvilia.PHP.Manual
{
    [JsonSerializable(typeof(global::Renvilia.PHP.Manual.Model.Content))]
    internal partial class ContentJsonContext : JsonSerializerContext
    {
    }
}
