using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Serialization;

namespace PHP.VisualStudio.Language.Nodes.Composer.Model
{
    /// <summary>
    /// Represents composer package.
    /// </summary>
    [DebuggerDisplay("{Name}, {Version,nq}")]
    public class PackageModel
    {
        /// <summary>
        /// Name of the package (e.g <c>owner/package</c>).
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// Current version of the package.
        /// </summary>
        [JsonPropertyName("version")]
        public string Version { get; set; }

        /// <summary>
        /// Package name to version constraint; null when the key is absent.
        /// </summary>
        [JsonPropertyName("require")]
        public IReadOnlyDictionary<string, string> Require { get; set; }

        /// <summary>
        /// Development requirements as package name to version constraint; null when absent.
        /// </summary>
        [JsonPropertyName("require-dev")]
        public IReadOnlyDictionary<string, string> RequireDev { get; set; }

        /// <summary>
        /// Composer package type string as written in the file.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; }

        /// <summary>
        /// Null for packages without a dist section.
        /// </summary>
        [JsonPropertyName("dist")]
        public DistModel Dist { get; set; }

        /// <summary>
        /// Path where package is installed.
        /// </summary>
        [JsonPropertyName("install-path")]
        public string InstallPath { get; set; }
        
        /// <summary>
        /// Description of what the package does.
        /// </summary>
        [JsonPropertyName("description")]
        public string Description { get; set; }
    }
}
