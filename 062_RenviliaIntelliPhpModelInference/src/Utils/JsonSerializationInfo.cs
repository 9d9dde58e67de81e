/*
 * Gives source-generated JSON metadata for ModelMetaData, bound to the shared JsonUtils options.
 */
using System.Text.Json.Serialization;

namespace Renvilia.IntelliPhp.ModelInference.Utils
{
    [JsonSerializable(typeof(ModelMetaData))]
    internal partial class JsonSerializationInfo : JsonSerializerContext
    {
        /// <summary>
        /// Built once and shared, so serializer calls reuse it rather than creating contexts.
        /// </summary>
        public static readonly JsonSerializationInfo ReadContext = new JsonSerializationInfo(JsonUtils.s_jsonoptions);
    }
}
