using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// Represents an PHPDoc entry with common simple text.
    /// </summary>
    public class CommonTag : IDocEntry
    {
        /// <summary>Entry's span.</summary>
        public Span Span { get; set; }

        /// <summary>
        /// Optional. Links to the next entry.
        /// </summary>
        public IDocEntry Next { get; set; }

        /// <summary>
        /// Gets name of the summary (without '@' prefix).
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// A tag name span (without '@' prefix).
        /// </summary>
        public Span NameSpan => string.IsNullOrEmpty(Name) == false ? new Span(Span.Start, Name.Length + 1) : Span.Invalid;

        /// <summary>
        /// Get's unmodified tag string after the name.
        /// </summary>
        public string Text { get; internal set; }

        public override string ToString() => string.IsNullOrEmpty(this.Text) ? $"@{Name}" : $"@{Name} {this.Text}";

        /// <summary>
        /// Custom parsing of the tag stores into <see cref="Text"/>.
        /// </summary>
        internal virtual void Parse(DocParser parser) { }

        /// <summary>
        /// Validates text of the tag.
        /// </summary>
        public virtual bool Validate(IErrorSink<Span> sink) => true;
    }
}
