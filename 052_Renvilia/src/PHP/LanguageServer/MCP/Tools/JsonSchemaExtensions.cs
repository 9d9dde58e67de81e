using System.Text.Json;
using System.Text.Json.Schema;
using System.Text.Json.Serialization.Metadata;

namespace Renvilia.PHP.LanguageServer.MCP.Tools;

/// <summary>
/// JSON Schemas of the tools' input and output types, as <c>tools/list</c> reports them.
/// </summary>
internal static class JsonSchemaExtensions
{
    /// <summary>
    /// The JSON Schema that <see cref="JsonSchemaExporter"/> derives from the type's serialization
    /// metadata.
    /// </summary>
    public static JsonElement GetJsonSchemaAsElement(this JsonTypeInfo typeInfo)
    {
        var schema = JsonSchemaExporter.GetJsonSchemaAsNode(typeInfo);
        using var document = JsonDocument.Parse(schema.ToJsonString());
        return document.RootElement.Clone();
    }
}
