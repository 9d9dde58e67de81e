/*
 * Turns an element's attributes into text and places them after the start tag in the shared
 * HtmlTextBuilder. The list overload formats each attribute into a string, in the order of
 * element.Attributes. The placing overload walks that list by index. An attribute that began on a
 * later source line starts a new line; otherwise it is separated by a space, or wrapped when the
 * line is already too long. Names get their casing from CaseFormatter, while artifact attributes
 * are copied as trimmed source text.
 */
using System.Collections.Generic;
using System.Text;
using HtmlAgilityPack;

namespace Renvilia.VisualStudio.Html.Formatting
{
	class AttributeFormatter
	{

        private readonly IHtmlFormattingOptions _options;
        private readonly HtmlTextBuilder _textBuilder;

		public AttributeFormatter(HtmlTextBuilder textBuilder, IHtmlFormattingOptions options)
		{
			_options = options;
		    _textBuilder = textBuilder;
		}

        public void FormatElementAttributes(HtmlNode element, bool indentAllowed)
        {
            // The list matches element.Attributes index for index, which the Attributes[i] lookups
            // below rely on.
            List<string> attributeString = FormatElementAttributes(element);
            int attributesStartLine = element.Line;

            bool forceNewLine = false;

            for (int i = 0; i < attributeString.Count; i++)
            {
                forceNewLine = false;

                if (attributesStartLine < element.Attributes[i].Line)
                {
                    _textBuilder.SoftLineBreak();
                    attributesStartLine = element.Attributes[i].Line;
                    forceNewLine = true;
                }

                AppendAttribute(attributeString[i], forceNewLine, indentAllowed);
            }
        }

        private void AppendAttribute(string attribute, bool newLine, bool indentAllowed)
	    {
	        if (newLine)
	        {
                _textBuilder.IndentForAttribute(indentAllowed);
	        }
            else
            {
                bool wrapAttributesAllowed = false;
                // Wraps before the attribute only when wrapping is on and the line has already
                // reached WrapLength. E.g. length 80 with WrapLength 80 wraps; the attribute
                // itself may still run past the limit.
                if (_options.WrapLongLines)
                {
                    if (_textBuilder.CurrentLineLength >= _options.WrapLength)
                    {
                        wrapAttributesAllowed = true;
                    }
                }

                if (wrapAttributesAllowed)
                {
                    _textBuilder.SoftLineBreak();
                    _textBuilder.IndentForAttribute(indentAllowed);
                }
                else
                {
                    _textBuilder.AppendSpace();
                }
            }

            _textBuilder.Append(attribute);
	    }

	    public List<string> FormatElementAttributes(HtmlNode element)
        {
            var finalList = new List<string>(element.Attributes.Count);
            foreach (var attribute in element.Attributes)
            {
                string attributeString = FormatAttribute(attribute);
                finalList.Add(attributeString);
            }

            return finalList;
        }

        private string FormatAttribute(HtmlAttribute attribute)
        {
            StringBuilder builder = new StringBuilder();

            if (attribute.Artifact != null)
            {
                string originalText = attribute.OriginalText.Trim();
                builder.Append(originalText);
            }
            else
            {
                string name = CaseFormatter.FormatAttributeName(attribute, _options);
                builder.Append(name);

                string quote = Quotes.GetQuote(attribute);

                // An unquoted attribute with no value, such as disabled, is written by name alone;
                // a quoted empty value keeps its = and the quote string from Quotes.GetQuote.
                if (attribute.HasQuotes || !string.IsNullOrEmpty(attribute.Value))
                {
                    builder.Append('=');
                    builder.Append(quote);
                    builder.Append(attribute.Value);
                    builder.Append(quote);
                }
            }

            return builder.ToString();
        }
    }
}
