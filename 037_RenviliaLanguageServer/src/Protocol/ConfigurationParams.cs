/*
 * Carries the items of a configuration request. Each item names a section and may also carry a
 * scope URI, which is left out of the JSON when it is null.
 */
using Renvilia.LanguageServer.Protocol;
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol {
    public class ConfigurationParams {
        public ConfigurationParams() {
        }

        public ConfigurationParams(ConfigurationItem[] items) : this() {
            this.items = items;
        }

        public ConfigurationItem[] items { get; set; }
    }

    public class ConfigurationItem {
        public ConfigurationItem() {
        }

        public ConfigurationItem(string section) {
            this.section = section;
        }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string scopeUri { get; set; }

        public string section { get; set; }
    }
}
