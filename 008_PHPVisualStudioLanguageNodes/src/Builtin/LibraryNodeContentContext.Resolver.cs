/*
 * Gives this context its metadata through a single lookup from exact type to factory method, with
 * every factory given the context's Options. The constructor passes the caller's options to the
 * base context. GetTypeInfo compares the requested type against a fixed list and returns null for
 * anything not on it.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace PHP.VisualStudio.Language.Nodes.Builtin
{
    internal partial class LibraryNodeContentContext
    {
        public LibraryNodeContentContext(JsonSerializerOptions options) : base(options)
        {
        }

        /// <summary>
        /// No options are fixed by the context; the ones given to the constructor are used.
        /// </summary>
        protected override JsonSerializerOptions GeneratedSerializerOptions => null;

        /// <summary>
        /// Gets the metadata of the types the context has code for; <c>null</c> for others.
        /// </summary>
        public override JsonTypeInfo GetTypeInfo(Type type)
        {
            // Matching is by exact Type identity. A derived type, or a List in place of an array,
            // gets no metadata. Each type appears once, so the order of checks affects only how
            // many comparisons run.
            if (type == typeof(Renvilia.PHP.Manual.Model.Content)) return Create_Content(Options);
            if (type == typeof(Renvilia.PHP.Manual.Model.Type)) return Create_Type(Options);
            if (type == typeof(Renvilia.Php.Manual.Model.Specialized.ServiceDefinition)) return Create_ServiceDefinition(Options);
            if (type == typeof(Renvilia.PHP.Syntax.Name)) return Create_Name(Options);
            // Arrays are separate entries; asking for Name[] does not fall through to the element
            // type's entry.
            if (type == typeof(Renvilia.PHP.Syntax.Name[])) return Create_NameArray(Options);
            if (type == typeof(Renvilia.PHP.Syntax.QualifiedName)) return Create_QualifiedName(Options);
            if (type == typeof(System.Collections.Generic.Dictionary<string, string>)) return Create_DictionaryStringString(Options);
            if (type == typeof(System.Collections.Generic.Dictionary<string, Renvilia.PHP.Manual.Model.LocalizedString>)) return Create_DictionaryStringLocalizedString(Options);
            if (type == typeof(StubId)) return Create_StubId(Options);
            if (type == typeof(Frameworks.Laravel.LaravelRoute)) return Create_LaravelRoute(Options);
            if (type == typeof(Frameworks.Blade.BladeComponentMeta)) return Create_BladeComponentMeta(Options);
            // The nested Blade types need their own entries; registering BladeComponentMeta does
            // not cover them.
            if (type == typeof(Frameworks.Blade.BladeComponentMeta.BladeComponentType)) return Create_BladeComponentType(Options);
            if (type == typeof(Frameworks.Blade.BladeComponentMeta.CompletionItem)) return Create_CompletionItem(Options);
            if (type == typeof(Frameworks.Blade.BladeComponentMeta.CompletionItem[])) return Create_CompletionItemArray(Options);
            // Null tells the serializer this context has no metadata for the type.
            return null;
        }
    }
}
