/*
 * Builds the pair of JavaScript and CSS block formatters passed to the HTML reformatter, both
 * reading the same HTML options converted from the PHP format settings. The text buffer factory
 * service is fetched from the component model on first use and kept in a static field for later
 * calls.
 */
using System.CodeDom.Compiler;
using System.ComponentModel.Composition;
using Renvilia.VisualStudio.Html.Formatting;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace PHP.VisualStudio.Language.Editor.Formatter
{
	internal static class ExternalFormatters
	{
		private static ITextBufferFactoryService3 _textBufferFactoryService;

		private static ITextBufferFactoryService3 TextBufferFactoryService
		{
			get
			{
				if (_textBufferFactoryService == null)
				{
					_textBufferFactoryService = Services.ComponentModel.GetService<ITextBufferFactoryService3>();
				}
				return _textBufferFactoryService;
			}
		}

		public static HtmlExternalFormatters Create(ITextView view, Renvilia.PHP.Formatter.Settings.IFormatSettings options)
		{
			var vsFormatteringOptions = new VsHtmlFormattingOptions(options);
			// Constructing the JavaScript formatter already formats the script text, so the
			// formatting work happens here rather than when the formatter is later queried.
			var jsFormatter = new JavaScriptBlockFormatter(view, vsFormatteringOptions, TextBufferFactoryService);
			var cssFormatter = new StyleBlockFormatter(view, vsFormatteringOptions, TextBufferFactoryService);

			return new HtmlExternalFormatters(jsFormatter, cssFormatter);
		}
	}
}
