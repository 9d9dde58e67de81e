using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using PHP.VisualStudio.Language.Nodes.Composer.PSR;

namespace PHP.VisualStudio.Language.Nodes.Composer.Model
{
    /// <summary>
    /// Composer.json file structure.
    /// </summary>
    /// <remarks>
    /// https://getcomposer.org/doc/04-schema.md
    /// </remarks>
    public class ComposerJsonModel
    {
        ///<summary>
        /// It is very useful to have a hash of the composer.json file, so that it knows whether the file has
        /// changed compared to the last time dependencies were installed. It helps ensure almost-not missing dependencies.
        /// </summary>
        [JsonPropertyName("content-hash")]
        public string ContentHash { get; set; }

        /// <summary>
        /// Packages installed for production; null when the source JSON has no "packages" key.
        /// </summary>
        [JsonPropertyName("packages")]
        public IReadOnlyList<PackageModel> Packages { get; set; }

        /// <summary>
        /// Development-only packages; null when the source JSON has no "packages-dev" key.
        /// </summary>
        [JsonPropertyName("packages-dev")]
        public IReadOnlyList<PackageModel> PackagesDev { get; set; }

        /// <summary>
        /// Finds an installed package by its name ("vendor/name", case-insensitive) in <see cref="Packages"/> and <see cref="PackagesDev"/>.
        /// </summary>
        public bool HasPackage(string name, out PackageModel package)
        {
            foreach (var list in new[] { Packages, PackagesDev })
            {
                if (list == null) continue;

                for (int i = 0; i < list.Count; i++)
                {
                    if (string.Equals(list[i]?.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        package = list[i];
                        return true;
                    }
                }
            }

            package = null;
            return false;
        }

        /// <summary>
        ///List of configuration options.
        /// <see cref="ConfigModel"/>
        /// </summary>
        [JsonPropertyName("config")]
        public ConfigModel Config { get; set; }

        /// <summary>
        /// Arbitrary extra data that can be used by plugins (see <see cref="ExtraModel"/>).
        /// </summary>
        [JsonPropertyName("extra")]
        public ExtraModel Extra { get; set; }

        /// <summary>
        /// This defines autoloader mappings for the package. This is a dictionary, where each key is an
        /// autoloader type (e.g. <c>psr-4</c>, <c>classmap</c> or <c>files</c>).
        /// Note all paths are relative to the <c>composer.json</c> file.
        /// </summary>
        [JsonPropertyName("autoload")]
        public JsonElement Autoload { get; set; }

        /// <summary>
        /// This section allows you to define autoload rules for your tests, and only install it when it is the root
        /// package (see <see cref="Autoload"/>).
        /// </summary>
        [JsonPropertyName("autoload-dev")]
        public JsonElement AutoloadDev { get; set; }

        /// <summary>
        /// Enumerates PSR autoload rules registered in Composer, <c>autoload</c> first, then <c>autoload-dev</c>.
        /// </summary>
        public IEnumerable<PsrRule> EnumeratePsrAutoloadRules()
        {
            // Production rules are yielded before development rules, so consumers that stop at the
            // first match prefer autoload over autoload-dev.
            foreach (var rule in EnumeratePsrAutoloadRules(Autoload))
            {
                yield return rule;
            }

            foreach (var rule in EnumeratePsrAutoloadRules(AutoloadDev))
            {
                yield return rule;
            }
        }

        /// <summary>
        /// Walks one autoload section lazily; a missing section leaves the JsonElement as
        /// Undefined, which the kind check below turns into an empty sequence.
        /// </summary>
        private static IEnumerable<PsrRule> EnumeratePsrAutoloadRules(JsonElement autoload)
        {
            if (autoload.ValueKind != JsonValueKind.Object)
            {
                yield break;
            }

            foreach (var property in autoload.EnumerateObject())
            {
                // Only object-valued entries can hold namespace-to-path mappings; "classmap" and
                // "files" are arrays and are skipped here.
                if (property.Value.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                if (property.Name == "psr-4")
                {
                    foreach (var mapping in property.Value.EnumerateObject())
                    {
                        // A namespace may map to one path or to a list of paths; both forms yield
                        // one rule per string path, and non-string array items are ignored.
                        if (mapping.Value.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var path in mapping.Value.EnumerateArray())
                            {
                                if (path.ValueKind == JsonValueKind.String)
                                {
                                    yield return new PsrRule(PsrVersion.Psr4, mapping.Name, path.GetString().Trim());
                                }
                            }
                        }
                        else if (mapping.Value.ValueKind == JsonValueKind.String)
                        {
                            yield return new PsrRule(PsrVersion.Psr4, mapping.Name, mapping.Value.GetString().Trim());
                        }
                    }
                }
                else if (property.Name == "psr-0")
                {
                    foreach (var mapping in property.Value.EnumerateObject())
                    {
                        string psr0Key = mapping.Name;

                        // PSR-0 keys are namespace or class prefixes; the part before the last
                        // backslash becomes the namespace appended to the path.
                        int lastSlashIdx = psr0Key.LastIndexOf('\\');
                        // Index zero or -1 means no namespace part, so nothing is appended.
                        // Example: key "Foo\\Bar" with path "src/" yields path "src/Foo".
                        string ns = lastSlashIdx > 0 ? psr0Key.Remove(lastSlashIdx) : String.Empty;

                        if (mapping.Value.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var path in mapping.Value.EnumerateArray())
                            {
                                if (path.ValueKind == JsonValueKind.String)
                                {
                                    // The namespace is appended after a separator, which is added
                                    // when the path value does not already end with one.
                                    yield return new PsrRule(PsrVersion.Psr0, psr0Key, AppendPsr0Namespace(path.GetString().Trim(), ns));
                                }
                            }
                        }
                        else if (mapping.Value.ValueKind == JsonValueKind.String)
                        {
                            yield return new PsrRule(PsrVersion.Psr0, psr0Key, AppendPsr0Namespace(mapping.Value.GetString().Trim(), ns));
                        }
                    }
                }
            }
        }

        private static string AppendPsr0Namespace(string path, string ns)
        {
            if (ns.Length == 0 || path.Length == 0 || path.EndsWith("/") || path.EndsWith("\\"))
            {
                return path + ns;
            }

            return path + "/" + ns;
        }

        /// <summary>
        /// Shared options: composer files written by hand may contain comments and trailing commas,
        /// and key casing is matched loosely.
        /// </summary>
        internal static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions
        {
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            PropertyNameCaseInsensitive = true
        };
    }
}
