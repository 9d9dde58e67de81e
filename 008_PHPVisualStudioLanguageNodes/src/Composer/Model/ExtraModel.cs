/*
 * Maps the extra object of composer.json and reads only its bamarni-bin entry. When that entry is
 * present but lacks target-directory, the directory stays vendor-bin.
 */
using System.Text.Json.Serialization;

namespace PHP.VisualStudio.Language.Nodes.Composer.Model
{
    public class ExtraModel
    {
        [JsonPropertyName("bamarni-bin")]
        public BamarniBinModel BamarniBin { get; set; }

        public class BamarniBinModel
        {
            public const string BamarniBinExtensionName = "bamarni-bin";
            public const string DefaultTargetDirectory = "vendor-bin";

            [JsonPropertyName("target-directory")]
            public string TargetDirectory { get; set; } = DefaultTargetDirectory;
        }
    }
}
