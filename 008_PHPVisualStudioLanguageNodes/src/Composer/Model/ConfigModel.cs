using System.Text.Json.Serialization;

namespace PHP.VisualStudio.Language.Nodes.Composer.Model
{
    /// <summary>
    /// Subset of the "config" section; unset keys keep the defaults below because the initializers
    /// run before deserialization.
    /// </summary>
    public class ConfigModel
    {
        /// <summary>
        /// The location where all packages are installed, relative to the composer.json file. Defaults to <c>vendor</c>.
        /// </summary>
        /// <example>
        /// "config": {
        ///    "vendor-dir": "my-other-vendor-dir"
        /// }
        /// </example>
        [JsonPropertyName("vendor-dir")]
        public string VendorDir { get; set; }  = "vendor";

        /// <summary>
        /// The location where all binaries (from all the dependencies) are installed, relative to the
        /// composer.json file. Defaults to <c>vendor/bin</c>.
        /// </summary>
        [JsonPropertyName("bin-dir")]
        public string BinDir { get; set; } = "vendor/bin";
    }
}
