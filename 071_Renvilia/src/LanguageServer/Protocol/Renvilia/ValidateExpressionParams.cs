/*
 * Carries one expression string as a JSON parameter object.
 */
namespace Renvilia.LanguageServer.Protocol.Renvilia
{
    using Newtonsoft.Json;

    internal class ValidateExpressionParams
    {
        /// <summary>
        /// The lowercase name is used as the JSON key, with no JsonProperty attribute.
        /// </summary>
        public string expression { get; set; }
    }
}
