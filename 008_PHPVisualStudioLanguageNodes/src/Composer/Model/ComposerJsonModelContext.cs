using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PHP.VisualStudio.Language.Nodes.Composer.Model
{
    [JsonSerializable(typeof(ComposerJsonModel))]

    [JsonSerializable(typeof(IReadOnlyList<PackageModel>))]
    internal partial class ComposerJsonModelContext : JsonSerializerContext
    {
        private static ComposerJsonModelContext? s_Instance;

        private static readonly object s_InstanceLock = new object();

        /// <summary>
        /// Created on first use with ComposerJsonModel.s_Options, under a lock: only one context is
        /// ever built and bound to the shared options.
        /// </summary>
        public static ComposerJsonModelContext Instance
        {
            get
            {
                lock (s_InstanceLock)
                {
                    return s_Instance ??= new ComposerJsonModelContext(global::PHP.VisualStudio.Language.Nodes.Composer.Model.ComposerJsonModel.s_Options);
                }
            }
        }
    }
}
