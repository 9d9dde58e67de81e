using System.Text.Json.Serialization;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.WordPress
{
    [JsonSerializable(typeof(JsonHooksModel))]
    internal partial class ModelContext : JsonSerializerContext
    {
        /// <summary>
        /// Created on first use of Instance; stays null until then.
        /// </summary>
        private static ModelContext s_Instance;

        /// <summary>
        /// Lazy init without locking: concurrent first calls may each build a context, last write
        /// wins.
        /// </summary>
        public static ModelContext Instance => s_Instance ?? (s_Instance = new ModelContext(global::PHP.VisualStudio.Language.Nodes.Frameworks.WordPress.JsonHooksModel.s_Options));
    }
}
