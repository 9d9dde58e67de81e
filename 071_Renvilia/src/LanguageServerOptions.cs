/*
 * Capability option objects for completion and signature help, serialized by Newtonsoft.Json under
 * the protocol's camel-case field names.
 */
using LS = Renvilia.LanguageServer.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[JsonObject]
internal class CompletionOptions
{
    /// <summary>
    /// Defaults to false unless it is set after construction.
    /// </summary>
    [JsonProperty("resolveProvider")]
    public bool ResolveProvider = false;

    [JsonProperty("triggerCharacters")]
    public char[] TriggerCharacters { get; set; }
}

[JsonObject]
internal class SignatureHelpOptions
{
    [JsonProperty("triggerCharacters")]
    public char[] TriggerCharacters { get; set; }
}
