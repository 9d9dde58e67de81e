namespace Microsoft.CodeAnalysis
{
#nullable enable

    /// <summary>
    /// For embedding in assemblies that require C# 8+ nullable reference types in API but still want to target earlier framework versions.
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
