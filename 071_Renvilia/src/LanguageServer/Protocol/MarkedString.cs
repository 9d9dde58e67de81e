/*
 * A text value tagged with a language, compared by value so that equal language/value pairs match
 * in sets and dictionaries.
 */
using Newtonsoft.Json;
using System;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    class MarkedString : IEquatable<MarkedString>
    {
        [JsonProperty("language")]
        public string Language { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        /// <summary>
        /// Null members hash as 0 and the two hashes are XORed, which keeps GetHashCode consistent
        /// with Equals.
        /// </summary>
        public override int GetHashCode() => (Language != null ? Language.GetHashCode() : 0) ^ (Value != null  ? Value.GetHashCode() : 0);

        public override bool Equals(object obj) => (obj is MarkedString other) && Equals(other);

        public bool Equals(MarkedString other)
        {
            return other != null && other.Language == Language && other.Value == Value;
        }
    }
}
