/*
 * Describes a service by name, class and alias target, with JSON keys "n", "c" and "a".
 */
using System.Text.Json.Serialization;

namespace Renvilia.Php.Manual.Model.Specialized;

public class ServiceDefinition
{
    [JsonPropertyName("n")]
    public string ServiceName { get; set; }

    [JsonPropertyName("c")]
    public string ServiceClass { get; set; }

    [JsonPropertyName("a")]
    public string ServiceAliasTarget { get; set; }

    /// <summary>
    /// A service without a name still gets a readable label.
    /// </summary>
    public override string ToString() => ServiceName ?? "(unknown)";
}
