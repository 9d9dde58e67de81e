/*
 * Supplies HTML formatting options built from the PHP format settings. Indentation kind, indent
 * size, tab size and the newline string come from those settings, and every other option keeps a
 * fixed default.
 */
using Renvilia.PHP.Formatter.Settings;
using System;
using Renvilia.VisualStudio.Html.Formatting;
using Casing = Renvilia.VisualStudio.Html.Formatting.Casing;

namespace PHP.VisualStudio.Language.Editor.Formatter
{
    class VsHtmlFormattingOptions : IHtmlFormattingOptions
    {
        /// <summary>
        /// Every element indents its contents, with line breaks before the opening tag, within, and after the closing tag.
        /// </summary>
        private static readonly IHtmlElementFormattingOptions s_elementOptions = new HtmlElementFormattingOptions(true, LineBreaks.BeforeOpeningWhithinAndAfterClosing);

        public IndentType IndentType { get; set; }
        public int IndentSize { get; set; }
        public int TabSize { get; set; }
        /// <summary>
        /// Wrapping is off by default, and WrapLength only comes into play if a consumer turns
        /// wrapping on.
        /// </summary>
        public bool WrapLongLines { get; set; } = false;
        public int WrapLength { get; set; } = 80;
        public Casing ElementCasing { get; set; } = Casing.Lowercase;
        public Casing AttributeCasing { get; set; } = Casing.Lowercase;
        public Casing ServerElementCasing { get; set; } = Casing.Assembly;
        public Casing ServerAttributeCasing { get; set; } = Casing.Assembly;
        public bool InsertAttributeQuotes { get; set; } = true;
        public Casing DocTypeCasing { get; set; } = Casing.AsEntered;
        public bool TrimStartLineBreaksOfTextInElement { get; set; } = true;
        public bool BreakSingleLineTextElements { get; set; } = false;
        public string NewLine { get; set; } = Environment.NewLine;

        /// <summary>
        /// The element name is ignored, so every element gets the same shared options object.
        /// </summary>
        public IHtmlElementFormattingOptions GetElementOptions(string name) => s_elementOptions;

        public VsHtmlFormattingOptions(IFormatSettings options)
        {
            // InsertSpaces set to true selects space indentation, and false selects tabs.
            this.IndentType = options.GetSettingValue(KnownSettings.InsertSpaces) ? IndentType.Spaces : IndentType.Tabs;
            this.IndentSize = options.GetSettingValue(KnownSettings.IndentSize);
            this.TabSize = options.GetSettingValue(KnownSettings.TabSize);
            // This replaces the Environment.NewLine default above, so the settings' line ending
            // takes priority over the machine's.
            this.NewLine = options.NewLineString();
        }
    }
}
