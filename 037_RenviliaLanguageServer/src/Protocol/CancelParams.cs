/*
 * Reads a cancellation request's id as a 64-bit integer. The id arrives as an untyped object, so
 * TryGetIdAsLong accepts three forms: a JSON number that fits Int64, a boxed long or a boxed int.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{
    public class CancelParams
    {
        [JsonPropertyName("id")]
        public object Id { get; set; }

        public bool TryGetIdAsLong(out long id)
        {
            JsonElement element;
            var value = this.Id;
            if (value is JsonElement jsonElement)
            {
                element = jsonElement;
                if (element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out id))
                {
                    return true;
                }
            }

            value = this.Id;
            if (value is long longId)
            {
                id = longId;
                return true;
            }

            value = this.Id;
            if (value is int intId)
            {
                id = intId;
                return true;
            }

            // Any other id fails and sets id to zero, for example a JSON string id or the JSON
            // number 1.5.
            id = 0L;

            return false;
        }
    }
}
