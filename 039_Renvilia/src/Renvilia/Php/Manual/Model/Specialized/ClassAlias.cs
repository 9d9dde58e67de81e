/*
 * Pairs an alias with a class name, read and written as JSON under keys "a" and "c".
 */
using System.Text.Json.Serialization;

namespace Renvilia.Php.Manual.Model.Specialized;

public class ClassAlias
{
    [JsonPropertyName("a")]
    public string Alias { get; set; }

    [JsonPropertyName("c")]
    public string ClassName { get; set; }

    /// <summary>
    /// The parameterless constructor lets System.Text.Json build instances when deserializing.
    /// </summary>
    public ClassAlias() { }

    public ClassAlias(string alias, string className)
    {
        Alias = alias;
        ClassName = className;
    }
}
