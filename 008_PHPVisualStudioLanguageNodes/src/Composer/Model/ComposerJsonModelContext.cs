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

        /// <summary>
        /// Created on first use with ComposerJsonModel.s_Options; the unsynchronized ??= may build
        /// more than one context under concurrent first access.
        /// </summary>
        public static ComposerJsonModelContext Instance
            => s_Instance ??= new ComposerJsonModelContext(global::PHP.VisualStudio.Language.Nodes.Composer.Model.ComposerJsonModel.s_Options);
    }
}
