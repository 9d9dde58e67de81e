using System.Text.Json.Serialization;

namespace PHP.VisualStudio.Language.Nodes.Composer.Model
{
    /// <summary>
    /// Distribution info of a package; only the archive type is read.
    /// </summary>
    public class DistModel
    {
        /// <summary>
        /// The type of package (e.g `zip` or `xz-bzip2`).
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; }

        /// <summary>
        /// Renders the type as a JSON-like fragment for display.
        /// </summary>
        public override string ToString() => $"\"type\": \"{Type}\"";
    }
}
