using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Text.Compression;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Renvilia.PHP.DocComments
{
    /// <summary>
    /// Parses its source lazily: nothing is parsed until the summary or the entries are first read,
    /// and the source text is dropped once parsing has run.
    /// </summary>
    internal class DocBlock : PropertyCollectionClass, IDocBlock
    {
        /// <summary>
        /// Source text of the comment.
        /// Set to <c>null</c> when not needed anymore.
        /// </summary>
        string _source;
        CompressedString _summary;
        IDocEntry _entries;

        /// <summary>
        /// Initializes a new instance of the <see cref="DocBlock"/> class.
        /// </summary>
        public DocBlock(Span span, string source)
        {
            _source = source;
            this.Span = span;
            this.Extent = span;
        }

        /// <summary>
        /// Makes sure the tags has been parsed.
        /// </summary>
        void EnsureParsed()
        {
            // The field is read into a local once, so a thread that clears the field meanwhile
            // cannot affect this call.
            var src = _source;
            if (src != null)
            {
                // Several threads may reach this point and parse the same text at once. Each
                // produces its own result.
                DocParser.Parse(src, this.Span.Start, this.GetNamingContext(), out var summary, out var firstTag);

                // Every thread writes the summary of its own parse before the exchange. Parses of
                // the same text give the same summary, so it is set before any thread reads it.
                _summary = CompressedString.Create(summary, summary.Length < 128);

                // atomically replace the parsed tags:
                Interlocked.CompareExchange(ref _entries, firstTag, null);

                // Once the source is cleared, later calls skip parsing. Threads that lost the
                // exchange also reach this line.
                _source = null;
            }
        }

        /// <summary>
        /// Returns an empty string when the comment has no summary.
        /// </summary>
        string IDocBlock.Summary => ((IDocBlock)this).HasSummary(out var summary) ? summary : string.Empty;

        bool IDocBlock.HasSummary()
        {
            EnsureParsed();

            return !_summary.IsEmpty;
        }

        bool IDocBlock.HasSummary(out string summary)
        {
            EnsureParsed();

            summary = _summary.ToString();

            return !_summary.IsEmpty;
        }

        public IDocEntry Entries
        {
            get
            {
                EnsureParsed();

                return _entries;
            }
        }

        public Span Span { get; }

        /// <summary>
        /// Optional extent including comment markers <c>/**...*/</c> and whitespaces.
        /// </summary>
        public Span Extent { get; set; }

        #region IEnumerable

        /// <summary>
        /// Returns also deleted items.
        /// </summary>
        public DocBlockEntriesEnumerator<IDocEntry> GetEnumerator() => new DocBlockEntriesEnumerator<IDocEntry>(Entries);

        #endregion
        #region ILangElement

        public ILangElement ContainingElement { get; set; }

        #endregion
        #region IPropertyCollection

        /// <summary>
        /// Custom properties.
        /// </summary>
        public IPropertyCollection Properties => this;

        #endregion
        #region TreeNode

        public void VisitMe(TreeVisitor visitor)
        {
            visitor.VisitPHPDocBlock(this);
        }

        #endregion
    }
}
