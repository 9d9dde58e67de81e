using Renvilia.PHP.Manual.Model;
using Renvilia.Php.Manual.Model.Specialized;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

#nullable enable

namespace Renvilia.PHP.Manual
{
    /// <summary>
    /// Provides functionality to read manual as a typed object model.
    /// </summary>
    public class ManualProvider
    {
        /// <summary>
        /// Name of the edition read when no name is given.
        /// </summary>
        public const string DefaultBookName = "default";

        /// <summary>
        /// Returns a manual instance of the given edition.
        /// </summary>
        /// <param name="as">Manual edition.</param>
        public static Content GetManual(string? @as = null)
        {
            // The caller owns nothing here; the decompressing stream and its underlying resource
            // are disposed together once deserialization ends, even if it throws.
            using (var s = GetManualJsonStream(@as))
            {
                // The null-forgiving operator assumes the resource holds a JSON object; a literal
                // null payload would return null despite the non-nullable signature.
                return JsonSerializer.Deserialize(s, ContentJsonContext.Default.Content)!;
            }
        }

        static string NormalizeName(string? @as = null)
        {
            // A null edition maps to the resource named "default", so the parameterless overloads
            // read that edition.
            @as ??= "default";
            // Lowercasing and mapping underscores to dashes makes "Default" and "my_book" resolve
            // to "default" and "my-book", so resource names must be stored in that form.
            @as = @as.ToLowerInvariant().Replace('_', '-');
            return @as;
        }

        /// <summary>
        /// Returns an uncompressed stream of JSON representation of the PHP manual.
        /// </summary>
        /// <param name="as">Which manual to read. Default is the <c>default</c> edition.</param>
        /// <exception cref="FileNotFoundException">The content for the given edition is not found.</exception>
        public static Stream GetManualJsonStream(string? @as = null)
        {
            // For edition "Default" this becomes "Renvilia.PHP.Manual.Resources.default.json.gz";
            // the name is matched exactly, so the embedded file must keep this namespace prefix.
            var resourceName = $"{typeof(ManualProvider).Namespace}.Resources.{NormalizeName(@as)}.json.gz";
            var resource = typeof(ManualProvider).Assembly.GetManifestResourceStream(resourceName);
            if (resource == null)
            {
                throw new FileNotFoundException($"Resource '{resourceName}' was not found.");
            }
            // Decompression is lazy, so a corrupt archive surfaces only when the returned stream
            // is read.
            return new GZipStream(resource, CompressionMode.Decompress);
        }

        /// <summary>
        /// Lists all available PHP manual editions.
        /// </summary>
        public static string[] GetBookNames() => new List<string>(EnumerateBookNames()).ToArray();

        static IEnumerable<string> EnumerateBookNames()
        {
            foreach (var resourceName in typeof(ManualProvider).Assembly.GetManifestResourceNames())
            {
                // Resources lacking the marker, or having it at position zero, are skipped.
                var i = resourceName.IndexOf(".Resources.", StringComparison.OrdinalIgnoreCase);
                if (i <= 0)
                    continue;
                var j = resourceName.LastIndexOf(".json", StringComparison.OrdinalIgnoreCase);
                if (j <= 0)
                    continue;
                // The text between the marker and the last ".json" is the edition; for
                // "X.Resources.default.json.gz" that yields "default", normalized the same way as
                // lookups so listed names round-trip into GetManual.
                yield return NormalizeName(resourceName.Substring(i + ".Resources.".Length, j - i - ".Resources.".Length));
            }
        }
    }
}
