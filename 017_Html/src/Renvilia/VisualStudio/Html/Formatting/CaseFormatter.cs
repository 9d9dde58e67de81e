/*
 * Applies the configured casing to tag and attribute names, switching to DocTypeCasing when the
 * node is a doctype. Both methods start from OriginalName. Uppercase and Lowercase use the
 * invariant culture.
 */
using HtmlAgilityPack;

namespace Renvilia.VisualStudio.Html.Formatting
{
	static class CaseFormatter
	{
		public static string FormatAttributeName(HtmlAttribute attribute, IHtmlFormattingOptions options)
		{
			Casing casing = options.AttributeCasing;

            if (HtmlAgilityPack.Utils.IsDocType(attribute.OwnerNode))
			{
				casing = options.DocTypeCasing;
			}

			return ApplyCase(attribute.OriginalName, casing);
		}

	    public static string FormatTagName(HtmlNode element, IHtmlFormattingOptions options)
	    {
	        Casing casing = options.ElementCasing;

            if (HtmlAgilityPack.Utils.IsDocType(element))
            {
                casing = options.DocTypeCasing;
            }

	        return ApplyCase(element.OriginalName, casing);
	    }

		private static string ApplyCase(string text, Casing casing)
		{
			switch (casing)
			{
				case Casing.Uppercase:
					text = text.ToUpperInvariant();
					break;
				case Casing.Lowercase:
					text = text.ToLowerInvariant();
					break;
				// Any other Casing value keeps the name exactly as written, e.g. 'Div' stays
				// 'Div'.
				default:
					break;
			}

			return text;
		}
	}
}
