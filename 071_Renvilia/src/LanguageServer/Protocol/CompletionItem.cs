/*
 * Describes one completion entry and writes it as JSON by hand through Serialize, in a fixed key
 * order. The label always comes first, and each optional key follows only when its value adds
 * something. Serialize opens and closes the object itself on the TextWriter, so every key after
 * the label starts with its own leading comma. The Newtonsoft attributes give the same key names
 * when the item goes through attribute-driven serialization instead.
 */
using Newtonsoft.Json;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    struct CompletionItem : Renvilia.PHP.LanguageServer.JsonRpc.IJsonSerializable
    {
        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("kind")]
        public CompletionItemKind Kind { get; set; }

        [JsonProperty("detail")]
        public string Detail { get; set; }

        [JsonProperty("documentation", NullValueHandling = NullValueHandling.Ignore)]
        public string Documentation { get; set; }
        
        [JsonProperty("filterText", NullValueHandling = NullValueHandling.Ignore)]
        public string FilterText { get; set; }

        [JsonProperty("insertText", NullValueHandling = NullValueHandling.Ignore)]
        public string InsertText { get; set; }
        
        /// <summary>
        /// No key name is given, so the property name insertTextFormat is used as the key; the
        /// attribute leaves out the enum's default value.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public InsertTextFormat insertTextFormat { get; set; }

        [JsonProperty("textEdit", NullValueHandling = NullValueHandling.Ignore)]
        public TextEdit TextEdit { get; set; }

        [JsonProperty("data")]
        public int? data { get; set; }

        public void Serialize(System.IO.TextWriter output)
        {
            output.Write('{');
            output.Write("\"label\":");
            PHP.LanguageServer.JsonRpc.JsonHelper.WriteJsonValue(output, Label);

            // An item whose Kind is Text writes no kind key; other kinds are written as their
            // integer value.
            if (Kind != CompletionItemKind.Text)
            {
                output.Write(",\"kind\":");
                PHP.LanguageServer.JsonRpc.JsonHelper.WriteJsonValue(output, (int)Kind);
            }

            if (!string.IsNullOrEmpty(Detail))
            {
                output.Write(",\"detail\":");
                PHP.LanguageServer.JsonRpc.JsonHelper.WriteJsonValue(output, Detail);
            }

            if (!string.IsNullOrEmpty(Documentation))
            {
                output.Write(",\"documentation\":");
                PHP.LanguageServer.JsonRpc.JsonHelper.WriteJsonValue(output, Documentation);
            }

            // FilterText is written only when it is non-empty and differs from Label; for example,
            // Label "foo" with FilterText "foo" writes nothing.
            if (!string.IsNullOrEmpty(FilterText) && FilterText != Label)
            {
                output.Write(",\"filterText\":");
                PHP.LanguageServer.JsonRpc.JsonHelper.WriteJsonValue(output, FilterText);
            }

            // The same rule applies to InsertText: an empty value, or one equal to Label, is not
            // written.
            if (!string.IsNullOrEmpty(InsertText) && InsertText != Label)
            {
                output.Write(",\"insertText\":");
                PHP.LanguageServer.JsonRpc.JsonHelper.WriteJsonValue(output, InsertText);
            }

            if (TextEdit != null)
            {
                output.Write(",\"textEdit\":");
                PHP.LanguageServer.JsonRpc.JsonHelper.WriteJsonValue(output, TextEdit);
            }

            // The format is written whenever a TextEdit is set or InsertText is non-null, even if
            // InsertText was skipped above; for example, InsertText "" writes insertTextFormat but
            // no insertText. The enum goes out as a raw integer without WriteJsonValue.
            if (TextEdit != null || InsertText != null)
            {
                output.Write(",\"insertTextFormat\":");
                output.Write((int)insertTextFormat);
            }

            if (data != null)
            {
                output.Write(",\"data\":");
                PHP.LanguageServer.JsonRpc.JsonHelper.WriteJsonValue(output, data.Value);
            }

            output.Write('}');
        }
    }
}
