using Renvilia.PHP.DocComments.Tags;
using Renvilia.Text.Snippets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Renvilia.PHP.DocComments.Catalog
{
    /// <summary>
    /// The known doc comment tags, as declared by <see cref="DocEntryTagAttribute"/> on the tag classes.
    /// </summary>
    public sealed class DocTagsProvider
    {
        /// <summary>
        /// The tags of this assembly.
        /// </summary>
        public static DocTagsProvider Catalog { get; } = new DocTagsProvider(typeof(CommonTag).Assembly);

        readonly Dictionary<string, KeyValuePair<Type, DocEntryTagAttribute>> _tags =
            new Dictionary<string, KeyValuePair<Type, DocEntryTagAttribute>>(StringComparer.OrdinalIgnoreCase);

        DocTagsProvider(Assembly assembly)
        {
            var types = assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(CommonTag).IsAssignableFrom(t))
                .OrderBy(t => t.FullName, StringComparer.Ordinal);

            foreach (var type in types)
            {
                foreach (var attr in type.GetCustomAttributes<DocEntryTagAttribute>(false))
                {
                    // A name declared by more classes belongs to the least derived one (the more general tag).
                    if (!_tags.TryGetValue(attr.TagName, out var existing) || Depth(type) < Depth(existing.Key))
                    {
                        _tags[attr.TagName] = new KeyValuePair<Type, DocEntryTagAttribute>(type, attr);
                    }
                }
            }
        }

        /// <summary>
        /// The declarations of the known tags, one per tag name.
        /// </summary>
        public IEnumerable<DocEntryTagAttribute> Tags => _tags.Values.Select(tag => tag.Value);

        static int Depth(Type type)
        {
            int depth = 0;
            for (var t = type; t != null && t != typeof(CommonTag); t = t.BaseType) depth++;
            return depth;
        }

        /// <summary>
        /// Creates the tag of the given name (without <c>@</c>); <see cref="UnknownTag"/> for an unknown name.
        /// </summary>
        internal CommonTag CreateTag(string name)
        {
            return name != null && _tags.TryGetValue(name, out var tag)
                ? (CommonTag)Activator.CreateInstance(tag.Key, nonPublic: true)
                : new UnknownTag();
        }

        /// <summary>
        /// Gets the completion snippet of the tag <paramref name="tag"/> (with or without <c>@</c>).
        /// </summary>
        public bool TryGetTagSnippet(in ReadOnlySpan<char> tag, out SnippetDefinition snippet)
        {
            var name = tag.TrimStart(DocCommentFacts.TagPrefix).ToString();
            if (_tags.TryGetValue(name, out var entry) && !entry.Value.Snippet.IsEmpty)
            {
                snippet = entry.Value.Snippet;
                return true;
            }

            snippet = default;
            return false;
        }
    }
}
