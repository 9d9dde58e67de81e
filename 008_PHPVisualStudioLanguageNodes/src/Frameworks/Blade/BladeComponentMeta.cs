/*
 * Describes one Blade view or component: its kind, a namespace prefix, a raw name, an optional
 * class and source location, and deferred producers for attributes, actions, sections, parent
 * layout and summary. Only the properties marked with JsonPropertyName, plus Attributes, take part
 * in JSON; the lazy producers are marked ignored. With copies the value while changing its kind,
 * prefix or name, and keeps the lazies, Attributes and Route. Resolve drops the lazies and by
 * default forces the attributes into an array, so the result holds only plain data.
 */
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Blade
{
    public struct BladeComponentMeta
    {
        public enum BladeComponentType
        {
            None = 0,
            View = 1,
            ViewComponent = 2,
            LivewireView = 3
        }

        private BladeComponentType type;
        private string ns;
        private string rawname;
        private QualifiedName? className;
        private readonly string filePath;
        private readonly ShortPosition filePosition;
        private CompletionItem[] attributes;
        private readonly Lazy<IEnumerable<ITableVar>> lazyAttributes;
        private readonly Lazy<IEnumerable<ITableFunction>> actions;
        private readonly Lazy<IEnumerable<BladeSectionMeta>> sections;
        private readonly Lazy<string> extends;
        private readonly Lazy<string> summary;

        public BladeComponentMeta(
            BladeComponentType type,
            string searchPrefix,
            string filePath,
            QualifiedName? className = null,
            string fileName = null,
            ShortPosition position = default,
            Lazy<IEnumerable<ITableVar>> lazyAttributes = null,
            Lazy<IEnumerable<ITableFunction>> actions = null,
            Lazy<IEnumerable<BladeSectionMeta>> sections = null,
            Lazy<string> extends = null,
            Lazy<string> summary = null)
        {
            // The constructor parameter named filePath becomes RawName, and fileName becomes
            // FilePath. Attributes starts null, so GetAttributes falls back to the lazy attributes
            // until something sets Attributes.
            this.attributes = null;
            this.type = type;
            this.ns = searchPrefix;
            this.rawname = filePath;
            this.className = className;
            this.filePath = fileName;
            this.filePosition = position;
            this.lazyAttributes = lazyAttributes;
            this.actions = actions;
            this.sections = sections;
            this.extends = extends;
            this.summary = summary;
        }

        [JsonPropertyName("type")]
        public BladeComponentType Type { readonly get => this.type; set => this.type = value; }

        public static BladeComponentMeta[] EmptyArray => EmptyArray<BladeComponentMeta>.Instance;

        [JsonPropertyName("namespace")]
        public string Namespace { readonly get => ns; set => this.ns = value; }

        /// <summary>
        /// A Namespace of "mail" gives "mail::". A null or empty Namespace gives "", so unprefixed
        /// names get no separator.
        /// </summary>
        [JsonIgnore]
        private string Prefix => !string.IsNullOrEmpty(this.Namespace) ? this.Namespace + "::" : string.Empty;

        [JsonPropertyName("rawname")]
        public string RawName { readonly get => this.rawname; set => this.rawname = value; }

        /// <summary>
        /// Namespace "mail" with RawName "layouts/app" gives "mail::layouts.app". RawName must be
        /// non-null here, because Replace is called on it.
        /// </summary>
        [JsonIgnore]
        public string OriginalCaseId => this.Prefix + this.RawName.Replace('/', '.');

        [JsonIgnore]
        public string KebabCaseId => StringExtension.LaravelViewKebabCase(this.Prefix, this.RawName);

        /// <summary>
        /// The match ignores case. RawName "Components/button" with prefix "components/" yields a
        /// copy with RawName "button", the new type and true. Otherwise meta is this value
        /// unchanged and the result is false.
        /// </summary>
        public bool TrimPrefix(string prefix, BladeComponentType type, out BladeComponentMeta meta)
        {
            if (this.RawName != null && this.RawName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                meta = With(type, rawname: this.RawName.AsSpan().Slice(prefix.Length).ToString());
                return true;
            }

            meta = this;
            return false;
        }

        /// <summary>
        /// A null argument keeps the current value, so With cannot clear Namespace or RawName.
        /// Attributes and Route are copied in the initializer because the constructor does not take
        /// them.
        /// </summary>
        public BladeComponentMeta With(BladeComponentType? type = default, string searchPrefix = null, string rawname = null) => new BladeComponentMeta(
            type ?? this.Type,
            searchPrefix ?? this.Namespace,
            rawname ?? this.RawName,
            this.ClassName,
            this.FilePath,
            this.FilePosition,
            this.LazyAttributes,
            this.LazyActions,
            this.LazySections,
            this.LazyExtends,
            this.LazySummary)
            {
                Attributes = this.Attributes,
                Route = this.Route
            };

        /// <summary>
        /// Because no lazies are passed, the result's LazyActions, LazySections, LazyExtends and
        /// LazySummary are null. Attributes comes from GetAttributes only when LazyAttributes
        /// exists. If only Attributes is set, the result's Attributes is null.
        /// </summary>
        public BladeComponentMeta Resolve(bool keepAttributes = true) => new BladeComponentMeta(
            Type,
            Namespace,
            RawName,
            ClassName,
            FilePath,
            FilePosition)
        {
            Attributes = keepAttributes && this.LazyAttributes != null
                ? GetAttributes().ToArray()
                : null,
            Route = this.Route
        };

        [JsonPropertyName("className")]
        public QualifiedName? ClassName { readonly get => this.className; set => this.className = value; }

        [JsonIgnore]
        public readonly string FilePath => this.filePath;

        [JsonIgnore]
        public readonly ShortPosition FilePosition => this.filePosition;

        public CompletionItem[] Attributes { readonly get => this.attributes; set => this.attributes = value; }

        [JsonPropertyName("route")]
        public Laravel.LaravelRoute Route { readonly get; set; }

        public struct CompletionItem
        {
            [JsonPropertyName("name")]
            public string Name { get; set; }

            [JsonPropertyName("summary")]
            public string Summary { get; set; }

            [JsonPropertyName("type")]
            public QualifiedName? Type { get; set; }

            /// <summary>
            /// Name is null unless the node is IHasName. Summary is set only when TryGetSummary
            /// succeeds. Type is never set here.
            /// </summary>
            public static CompletionItem FromNode(object node) => new CompletionItem
            {
                Name = (node as IHasName)?.Name,
                Summary = node is IHasSummary summary && summary.TryGetSummary(out var sum) ? sum : null,
            };
        }

        /// <summary>
        /// Precedence is explicit Attributes first, then the lazy variables projected through
        /// FromNode, then an empty sequence. The lazy value is evaluated on first use and projected
        /// again on every call.
        /// </summary>
        public IEnumerable<CompletionItem> GetAttributes()
            => this.Attributes
            ?? this.LazyAttributes?.Value?.Select(CompletionItem.FromNode)
            ?? EmptyArray<CompletionItem>.Instance;

        [JsonIgnore]
        private readonly Lazy<IEnumerable<ITableVar>> LazyAttributes => this.lazyAttributes;

        [JsonIgnore]
        public readonly Lazy<IEnumerable<ITableFunction>> LazyActions => this.actions;

        [JsonIgnore]
        public readonly Lazy<IEnumerable<BladeSectionMeta>> LazySections => this.sections;

        [JsonIgnore]
        public readonly Lazy<string> LazyExtends => this.extends;

        [JsonIgnore]
        public readonly Lazy<string> LazySummary => this.summary;

        public override string ToString() => this.OriginalCaseId;
    }
}
