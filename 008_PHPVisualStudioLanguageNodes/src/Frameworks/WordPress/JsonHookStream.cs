/*
 * Opens a gzip-compressed JSON resource embedded in this assembly and returns a stream that
 * decompresses it as it is read.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.WordPress
{
    static class JsonHookStream
    {
        public static Stream GetJsonStream(string resourceName = "hooks.g")
        {
            var ns = typeof(JsonHookStream).Namespace;
            // With the default argument, the name is the namespace plus ".hooks.g.json.gz"; a
            // missing resource throws FileNotFoundException.
            var name = $"{ns}.{resourceName}.json.gz";

            return new GZipStream(
                typeof(JsonHookStream).Assembly.GetManifestResourceStream(name)
                    ?? throw new FileNotFoundException($"Resource '{name}' was not found."),
                CompressionMode.Decompress);
        }
    }
}
