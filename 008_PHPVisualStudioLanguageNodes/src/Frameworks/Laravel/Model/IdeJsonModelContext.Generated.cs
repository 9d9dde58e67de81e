/*
 * Supplies a System.Text.Json source-generated serializer context for IdeJsonModel, created lazily
 * once and built from the serializer options that IdeJsonModel holds.
 */
#nullable disable annotations
namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model
{
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model.IdeJsonModel))]
    internal partial class IdeJsonModelContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        /// <summary>
        /// Null until Instance is first read; from then on every read returns this same cached
        /// context.
        /// </summary>
        private static IdeJsonModelContext s_Instance;
        /// <summary>
        /// The context associated with the options of <see cref="global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model.IdeJsonModel"/>.
        /// </summary>
        public static IdeJsonModelContext Instance => s_Instance ??= new IdeJsonModelContext(global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model.IdeJsonModel.s_Options);
    }
}
