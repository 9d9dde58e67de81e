/*
 * Reformats HTML text by parsing it with HtmlAgilityPack and writing the tree back out. Both
 * public entry points parse first and return the input string unchanged if any parse error is
 * reported. Otherwise they hand one node to FormatNode, which builds a new writer and dispatcher
 * for each call. Format passes the document root; FormatSelection passes the node enclosing a
 * character range.
 */
using System.Linq;
using HtmlAgilityPack;
using HtmlAgilityPack.Artifacts;

namespace Renvilia.VisualStudio.Html.Formatting
{
    public class HtmlFormatter
    {
        private IHtmlFormattingOptions options;

        /// <summary>
        /// A null argument selects DefaultHtmlFormattingOptions. The stored options are read again
        /// on each format call, so later changes to a passed object take effect.
        /// </summary>
        public HtmlFormatter(IHtmlFormattingOptions options = null)
        {
            if (options == null)
            {
                this.options = new DefaultHtmlFormattingOptions();
                return;
            }
            this.options = options;
        }

        /// <summary>
        /// The result covers only the node enclosing start..end, not the whole document, so callers
        /// must splice it back themselves. Artifacts are passed both to the parser and to
        /// formatting.
        /// </summary>
        public string FormatSelection(string html, int start, int end, ArtifactCollection artifacts = null)
        {
            HtmlDocument document = new HtmlDocument();
            document.LoadHtml(html, artifacts);
            if (document.ParseErrors.Count() > 0)
            {
                return html;
            }
            return FormatRange(document, start, end, artifacts);
        }

        private string FormatRange(HtmlDocument document, int start, int end, ArtifactCollection artifacts)
        {
            HtmlNode startNode, endNode;
            HtmlPositionType startPosition, endPosition;
            // Only the enclosing node is used; the start and end nodes and positions are
            // discarded. If no node is found, the selection result is null.
            HtmlNode enclosingNode = document.GetElementsEnclosingRange(start, end, out startNode, out startPosition, out endNode, out endPosition);
            return FormatNode(enclosingNode, artifacts);
        }

        public string Format(string html, ArtifactCollection artifacts = null)
        {
            HtmlDocument document = new HtmlDocument();
            document.LoadHtml(html, artifacts);
            if (document.ParseErrors.Count() > 0)
            {
                return html;
            }
            return FormatDocument(document, artifacts);
        }

        /// <summary>
        /// Null document or parse errors yield null here, whereas Format returns the original text
        /// on parse errors.
        /// </summary>
        private string FormatDocument(HtmlDocument document, ArtifactCollection artifacts)
        {
            if (document == null)
            {
                return null;
            }
            if (document.ParseErrors.Count() > 0)
            {
                return null;
            }
            return FormatNode(document.DocumentNode, artifacts);
        }

        private string FormatNode(HtmlNode node, ArtifactCollection artifacts)
        {
            if (node == null)
            {
                return null;
            }
            // The indent unit is built from the options' type, size and tab size.
            IndentProvider indentProvider = new IndentProvider(options.IndentType, options.IndentSize, options.TabSize);
            // A fresh writer is used for each call, so no output carries over between calls.
            IndentedWriter writer = new IndentedWriter(indentProvider, options.NewLine);
            NodeDispatcher dispatcher = new NodeDispatcher(writer, options);
            dispatcher.Dispatch(node);
            return writer.GetText();
        }
    }
}
