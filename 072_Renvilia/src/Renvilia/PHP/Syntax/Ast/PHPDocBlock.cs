/*
 * Turns a doc comment's raw text into a doc block whose summary is computed once, in the
 * constructor, by stripping the comment markers and each line's leading asterisk. The block
 * exposes no tags: Entries is null and the enumerator is built over null. Properties returns the
 * instance itself, and VisitMe passes the block to the visitor's doc-block method.
 */
using System.Text;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// A doc comment kept as text: its summary is the comment without the markers and leading
    /// asterisks; it has no parsed tags.
    /// </summary>
    public sealed class PHPDocBlock : PropertyCollectionClass, IDocBlock
    {
        readonly string _summary;

        public PHPDocBlock(string source, Span span)
        {
            // A null source gives an empty summary, so both HasSummary overloads return false.
            _summary = GetText(source ?? string.Empty);
            Span = span;
            // Extent starts equal to Span but can be reassigned later.
            Extent = span;
        }

        /// <summary>Strips <c>/**</c>, <c>*/</c> and the leading <c>*</c> of lines.</summary>
        static string GetText(string source)
        {
            var text = source.Trim();
            if (text.StartsWith("/**"))
            {
                text = text.Substring(3);
            }
            else if (text.StartsWith("/*"))
            {
                text = text.Substring(2);
            }

            if (text.EndsWith("*/"))
            {
                text = text.Substring(0, text.Length - 2);
            }

            var sb = new StringBuilder();
            foreach (var rawLine in text.Split('\n'))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("*"))
                {
                    // Only one leading asterisk is removed per line.
                    line = line.Substring(1).Trim();
                }

                if (line.Length != 0)
                {
                    if (sb.Length != 0)
                    {
                        sb.Append('\n');
                    }

                    sb.Append(line);
                }
            }

            return sb.ToString();
        }

        public Span Span { get; }

        public Span Extent { get; set; }

        public string Summary => _summary;

        public bool HasSummary() => _summary.Length != 0;

        public bool HasSummary(out string summary)
        {
            summary = _summary;
            return _summary.Length != 0;
        }

        public IDocEntry Entries => null;

        public DocBlockEntriesEnumerator<IDocEntry> GetEnumerator() => new DocBlockEntriesEnumerator<IDocEntry>(null);

        public ILangElement ContainingElement { get; set; }

        public IPropertyCollection Properties => this;

        public void VisitMe(TreeVisitor visitor) => visitor.VisitPHPDocBlock(this);

        public override string ToString() => _summary;
    }
}
