using System.Text.Json;

namespace Renvilia.IntelliPhp.ModelInference.Utils
{
    internal static class JsonUtils
    {
        /// <summary>
        /// The component's JSON settings: property names match regardless of case.
        /// </summary>
        public static readonly JsonSerializerOptions s_jsonoptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        };
    }
}
