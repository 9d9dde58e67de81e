/*
 * Declares a System.Text.Json source-generation context for the library node content types, the
 * stub ID and stub content lists, and the Laravel route and Blade component metadata lists. It
 * exposes two shared instances: one built from LibraryNodeContent's read options and one from its
 * write options.
 */
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Renvilia.PHP.Manual.Model;
using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;
using CompletionItem = PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem;
namespace PHP.VisualStudio.Language.Nodes.Builtin
{
    [JsonSerializable(typeof(LibraryNodeContent))]
    [JsonSerializable(typeof(Content))]
    [JsonSerializable(typeof(IList<StubId>))]
    [JsonSerializable(typeof(IList<StubContent>))]
    [JsonSerializable(typeof(List<LaravelRoute>))]
    [JsonSerializable(typeof(List<BladeComponentMeta>))]
    internal partial class LibraryNodeContentContext : JsonSerializerContext
    {
        /// <summary>
        /// Use this instance when deserializing and WriteContext when serializing, so each
        /// direction gets the options it was built with.
        /// </summary>
        public static readonly LibraryNodeContentContext ReadContext = new LibraryNodeContentContext(PHP.VisualStudio.Language.Nodes.Builtin.LibraryNodeContent.s_JsonReadOptions);
        public static readonly LibraryNodeContentContext WriteContext = new LibraryNodeContentContext(PHP.VisualStudio.Language.Nodes.Builtin.LibraryNodeContent.s_JsonWriteOptions);
    }
}
