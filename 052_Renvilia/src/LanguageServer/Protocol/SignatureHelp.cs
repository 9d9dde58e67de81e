/*
 * Signature help result and its parts, with value equality for signatures and parameters.
 * ActiveSignature and ActiveParameter are nullable indexes into the signature list and into the
 * active signature's parameters.
 */
using System;
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{
    class SignatureHelp
    {
        // http://langserver.org/#definition
        // https://microsoft.github.io/language-server-protocol/specification#textDocumentPositionParams

        [JsonPropertyName("signatures")]
        public SignatureInformation[] Signatures { get; set; }

        [JsonPropertyName("activeSignature")]
        public int? ActiveSignature { get; set; }

        [JsonPropertyName("activeParameter")]
        public int? ActiveParameter { get; set; }
    }

    class SignatureInformation : IEquatable<SignatureInformation>
    {
        [JsonPropertyName("label")]
        public string Label { get; set; }

        [JsonPropertyName("documentation")]
        public string Documentation { get; set; }

        [JsonPropertyName("parameters")]
        public ParameterInformation[] Parameters { get; set; }

        public bool Equals(SignatureInformation other)
        {
            // Every read of other is null-conditional, so a null other is compared as if its
            // fields were null. Otherwise label, documentation text and parameter arrays (through
            // ArrayUtils.Equals) must all match.
            return
                Label == other?.Label &&
                Documentation == other?.Documentation &&
                global::Renvilia.PHP.Syntax.ArrayUtils.Equals(Parameters, other?.Parameters);
        }

        /// <summary>
        /// Parameters are left out of the hash, so signatures differing only in parameters share a
        /// hash and Equals tells them apart.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Label, Documentation);
    }

    class ParameterInformation : IEquatable<ParameterInformation>
    {
        [JsonPropertyName("label")]
        public string Label { get; set; }

        [JsonPropertyName("documentation")]
        public MarkupContent Documentation { get; set; }

        public bool Equals(ParameterInformation other)
        {
            // Documentation is compared only by its Value text, so two MarkupContent instances
            // with the same text count as equal; a null other is never equal.
            return
                other != null &&
                Label == other.Label &&
                Documentation?.Value == other.Documentation?.Value;
        }

        public override int GetHashCode() => HashCode.Combine(Label, Documentation);
    }
}
