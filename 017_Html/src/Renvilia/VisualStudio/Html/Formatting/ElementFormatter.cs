/*
 * Writes one HTML element, and its children through NodeFormatter, into the shared
 * HtmlTextBuilder. FormatElement sets the order: soft breaks before, start tag name, attributes
 * and '>'. An element without children or with only whitespace text then gets its end tag at once.
 * Otherwise the indented child content follows, with optional breaks, and then the end tag. Soft
 * breaks come after. Break counts come from per-element options, capped by the line breaks found
 * around the element in the original text within the formatting range. Script and style content
 * goes to external formatters, with the source text as fallback.
 */
using HtmlAgilityPack;
using HtmlAgilityPack.Artifacts;
using System;
namespace Renvilia.VisualStudio.Html.Formatting
{
    internal class ElementFormatter
    {
        private readonly NodeFormatter _nodeFormatter;
        private readonly HtmlTextBuilder _textBuilder;
        private readonly IHtmlFormattingOptions _options;
        private readonly AttributeFormatter _attributeFormatter;
        private readonly HtmlExternalFormatters _externalFormatters;

        /// <summary>
        /// Original document text, read only to count source line breaks around an element.
        /// </summary>
        private readonly ITextProvider _originalText;

        public ElementFormatter(
            NodeFormatter nodeFormatter, 
            ITextProvider originalText, 
            HtmlTextBuilder textBuilder, 
            IHtmlFormattingOptions options, 
            HtmlExternalFormatters externalFormatters)
        {
            _textBuilder = textBuilder;
            _options = options;
            _nodeFormatter = nodeFormatter;
            // The attribute formatter shares this text builder, so its output lands inline after
            // the start tag.
            _attributeFormatter = new AttributeFormatter(textBuilder, options);
            _externalFormatters = externalFormatters;

            _originalText = originalText;
        }

        public void FormatElement(HtmlNode element, ITextRange range)
        {
            string elementName = element.OriginalName;

            // Options are looked up by the name as written in the source, before any casing is
            // applied.
            IHtmlElementFormattingOptions elementOptions = _options.GetElementOptions(elementName);
            bool indentContent = elementOptions.IndentContents;

            // range.Start limits how far back source line breaks are counted; see
            // LineBreaksBeforeTagLimited.
            int softLineBreaksBeforeElement = LineBreaksBeforeTagLimited(element.Start, range.Start, elementOptions.LineBreaks);
            _textBuilder.SoftLineBreaks(softLineBreaksBeforeElement);

            AppendOpenTag(element);

            _attributeFormatter.FormatElementAttributes(element, indentContent);

            bool artifactOnlyElement = false;
            // An element whose only child is whitespace text is handled like one without children,
            // so e.g. <p>   </p> is written as <p></p> and the whitespace is dropped.
            if (HtmlAgilityPack.Utils.ContainsJustText(element))
            {
                artifactOnlyElement = string.IsNullOrWhiteSpace((element.FirstChild as HtmlTextNode).Text);
            }
            if (!element.HasChildNodes || artifactOnlyElement)
            {
                // A doctype gets no end tag and is followed by a soft break; elements that
                // Utils.IsEmpty reports are self-closed with ' />'; all others get '>' and their
                // end tag directly.
                if (HtmlAgilityPack.Utils.IsDocType(element))
                {
                    _textBuilder.Append(">");
                    _textBuilder.SoftLineBreak();
                }
                else if (HtmlAgilityPack.Utils.IsEmpty(element))
                {
                    _textBuilder.Append(" />");
                }
                else
                {
                    _textBuilder.Append(">");
                    AppendEndTag(element, indentContent);
                }
            }
            else
            {
                _textBuilder.Append('>');
                bool breakLinesAllowed;
                // The out flag also decides whether a break may precede the end tag, so short or
                // text-only elements can stay on one line.
                BreakAfterStartTag(element, elementOptions, out breakLinesAllowed);

                FormatElementContent(element, indentContent, range);

                if (breakLinesAllowed)
                {
                    BreakBeforeEndTag(element, elementOptions);
                }

                AppendEndTag(element, indentContent);
            }

            // range.End limits how far forward source line breaks are counted after the element.
            int softLineBreaksAfterElement = LineBreaksAfterTagLimited(element.End, range.End, elementOptions.LineBreaks);
            _textBuilder.SoftLineBreaks(softLineBreaksAfterElement);
        }

        /// <summary>
        /// Returns how many soft breaks go before the start tag: the option value capped by the
        /// line breaks that precede the element in the original text. Both branches cap by the
        /// count taken with range start as the limit, since the two counts are equal in the else
        /// branch. E.g. options ask for 2 and the source has one break → 1; with none → 0, so an
        /// element that follows text on the same line stays there.
        /// </summary>
        private int LineBreaksBeforeTagLimited(int start, int limit, LineBreaks lineBreaks)
        {
            int lineBreaksInLimitedRange = TextProviderHelpers.CountLineBreaksBeforePosition(_originalText, start, limit);
            int elementLineBreaks = TextProviderHelpers.CountLineBreaksBeforePosition(_originalText, start, 0);

            int breaksBeforeAccordingToOptions = LineBreaksUtils.LineBreaksBeforeTag(lineBreaks);

            if (lineBreaksInLimitedRange != elementLineBreaks)
            {
                breaksBeforeAccordingToOptions = Math.Min(lineBreaksInLimitedRange, breaksBeforeAccordingToOptions);
            }
            else
            {
                breaksBeforeAccordingToOptions = Math.Min(elementLineBreaks, breaksBeforeAccordingToOptions);
            }

            return breaksBeforeAccordingToOptions;
        }

        /// <summary>
        /// Same rule as LineBreaksBeforeTagLimited, counting source breaks after the element's end
        /// up to the range end.
        /// </summary>
        private int LineBreaksAfterTagLimited(int end, int limit, LineBreaks lineBreaks)
        {
            int lineBreaksInLimitedRange = TextProviderHelpers.CountLineBreaksAfterPosition(_originalText, end, limit);
            int elementLineBreaks = TextProviderHelpers.CountLineBreaksAfterPosition(_originalText, end, 0);

            int lineBreaksAfterAccordingToOptions = LineBreaksUtils.LineBreaksAfterTag(lineBreaks);

            if (lineBreaksInLimitedRange != elementLineBreaks)
            {
                lineBreaksAfterAccordingToOptions = Math.Min(lineBreaksInLimitedRange, lineBreaksAfterAccordingToOptions);
            }
            else
            {
                lineBreaksAfterAccordingToOptions = Math.Min(elementLineBreaks, lineBreaksAfterAccordingToOptions);
            }

            return lineBreaksAfterAccordingToOptions;
        }

        private void BreakBeforeEndTag(HtmlNode element, IHtmlElementFormattingOptions elementOptions)
        {
            if (LineBreaksUtils.BreakContentBeforeEndTag(elementOptions.LineBreaks))
            {
                // SoftLineBreaks treats 1 as a target, so nothing is added if the content already
                // ended with a line break.
                _textBuilder.SoftLineBreaks(1);
            }
        }

        /// <summary>
        /// Sets breakLinesAllowed for the caller and may add a break right after the start tag. The
        /// early returns skip that break as well. So every script or style element, and any
        /// single-line or text-only element when BreakSingleLineTextElements is off, keeps its
        /// content directly after '&gt;'. The flag stays true when the options only decline the
        /// break after the start tag.
        /// </summary>
        private void BreakAfterStartTag(HtmlNode element, IHtmlElementFormattingOptions elementOptions, out bool breakLinesAllowed)
        {
            breakLinesAllowed = true;

            if (_options.BreakSingleLineTextElements == false)
            {
                // if node is not multiline, or contains only text - do not allow breaking before end tag
                if (HtmlAgilityPack.Utils.IsMultiline(element) == false || HtmlAgilityPack.Utils.ContainsJustText(element))
                {
                    breakLinesAllowed = false;
                    return;
                }
            }

            if (element.IsStyle() || element.IsScript())
            {
                // do not break like in ".. <style> /* comment */ </style>"
                breakLinesAllowed = false;
                return;
            }

            if (LineBreaksUtils.BreakContentInElement(elementOptions.LineBreaks))
            {
                _textBuilder.SoftLineBreak();
            }
        }

        internal void FormatElementContent(HtmlNode element, bool indentContent, ITextRange range)
        {
            // Indent levels must be entered and closed in pairs; an element that does not indent
            // its contents formats children at the parent's level.
            if (indentContent)
            {
                _textBuilder.EnterNewIndentLevel();
                FormatElementChildren(element, true, range);
                _textBuilder.CloseIndentLevel();
            }
            else
            {
                FormatElementChildren(element, false, range);
            }
        }
        
        private void FormatElementChildren(HtmlNode element, bool indentContent, ITextRange range)
        {
            // Returns without visiting child nodes, so script and style children never reach
            // NodeFormatter.
            if (element.IsStyle() || element.IsScript())
            {
                // style and script elements require special formatting of their content
                FormatExternalContent(element, range);
                return;
            }

            if (element.HasChildNodes)
            {
                foreach (HtmlNode child in element.ChildNodes)
                {
                    _nodeFormatter.Format(child, range);
                }
            }
        }

        /// <summary>
        /// Produces the text between a script or style element's tags. The matching external
        /// formatter receives the current indent in spaces. When there is no formatter, or it
        /// returns null or empty text, the element's source text within the range is copied
        /// unchanged. AppendCompleteText then turns line breaks into the builder's newline without
        /// re-indenting.
        /// </summary>
        private void FormatExternalContent(HtmlNode element, ITextRange range)
        {
            string scriptStyleText = null;

            if (_externalFormatters != null)
            {
                if (_externalFormatters.JavaScriptFormatter != null && element.IsScript())
                {
                    scriptStyleText = _externalFormatters.JavaScriptFormatter.FormatElement(
                        element, 
                        range,
                        _textBuilder.IndentBuilder.IndentInSpaces);
                }
                else if (_externalFormatters.StyleFormatter != null && element.IsStyle())
                {
                    scriptStyleText = _externalFormatters.StyleFormatter.FormatElement(
                        element,
                        range,
                        _textBuilder.IndentBuilder.IndentInSpaces);
                }
            }
            if (String.IsNullOrEmpty(scriptStyleText))
            {
                scriptStyleText = TextFormatter.SubstringRange(element, range);
            }

            _textBuilder.AppendCompleteText(scriptStyleText);
        }

        private void AppendEndTag(HtmlNode element, bool indentcontents)
        {
            // Without end tag text nothing is written, not even indentation.
            if (element.EndTag == null || element.EndTag.Length == 0)
                return;

            _textBuilder.IndentForElement();
            var endTagString = TagFormatter.FormatEndTag(element, _options);
            // The closing '>' is appended at the end of this method, after any attributes found on
            // a separate end node.
            _textBuilder.Append(endTagString);

            HtmlNode endNode = element.EndNode;
            if (endNode != null && endNode != element)
            {
                if (endNode.HasAttributes)
                {
                    _attributeFormatter.FormatElementAttributes(endNode, indentcontents);
                }
            }

            _textBuilder.Append(">");
        }

        private void AppendOpenTag(HtmlNode element)
        {
            // The tag text is computed before indenting; the '>' is appended later by
            // FormatElement, after the attributes.
            string openTagString = TagFormatter.FormatStartTag(element, _options);
            _textBuilder.IndentForElement();
            _textBuilder.Append(openTagString);
        }
    }
}
