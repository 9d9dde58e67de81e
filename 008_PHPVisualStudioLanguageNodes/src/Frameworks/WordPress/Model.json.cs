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

        private static readonly object s_InstanceLock = new object();

        /// <summary>
        /// Lazy init under a lock: only one context is ever built and bound to the shared options.
        /// </summary>
        public static ModelContext Instance
        {
            get
            {
                lock (s_InstanceLock)
                {
                    return s_Instance ?? (s_Instance = new ModelContext(global::PHP.VisualStudio.Language.Nodes.Frameworks.WordPress.JsonHooksModel.s_Options));
                }
            }
        }
    }
}
