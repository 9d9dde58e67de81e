/*
 * Supplies the stock formatting settings used when a caller passes no options. The constructor
 * fills every global setting, and per-element settings come from a small dictionary that falls
 * back to one shared default. GetElementOptions is the only lookup path, and it is virtual so a
 * subclass can change how element names resolve.
 */
using System;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Html.Formatting
{
    public class DefaultHtmlFormattingOptions : IHtmlFormattingOptions
    {
        /// <summary>
        /// Shared fallback for every element name not in the dictionary: contents are indented and
        /// line breaks use BeforeOpeningWhithinAndAfterClosing.
        /// </summary>
        private readonly IHtmlElementFormattingOptions defaultElementOptions = new HtmlElementFormattingOptions(true, LineBreaks.BeforeOpeningWhithinAndAfterClosing);
        /// <summary>
        /// The dictionary uses the default string comparer, so keys are case-sensitive. A name
        /// differing from a key only in case gets the default options.
        /// </summary>
        private readonly Dictionary<string, IHtmlElementFormattingOptions> elementOptions = new Dictionary<string, IHtmlElementFormattingOptions>();

        public DefaultHtmlFormattingOptions()
        {
            this.IndentType = Renvilia.VisualStudio.Html.Formatting.IndentType.Spaces;
            IndentSize = 4;
            TabSize = 4;
            WrapLongLines = false;
            WrapLength = 80;
            ElementCasing = Casing.Lowercase;
            AttributeCasing = Casing.Lowercase;
            ServerElementCasing = Casing.Assembly;
            ServerAttributeCasing = Casing.Assembly;
            InsertAttributeQuotes = true;
            DocTypeCasing = Casing.AsEntered;
            TrimStartLineBreaksOfTextInElement = true;
            BreakSingleLineTextElements = false;
            // Follows the host platform's line ending rather than a fixed one, so output differs
            // between operating systems.
            NewLine = Environment.NewLine;
            // Registers one element name that keeps the default line breaks but does not indent
            // its contents.
            elementOptions.Add(ResourceStrings.DecodeString(233567669), new HtmlElementFormattingOptions(false, LineBreaks.BeforeOpeningWhithinAndAfterClosing));
        }

        public IndentType IndentType { get; set; }
        public int IndentSize { get; set; }
        public int TabSize { get; set; }
        public bool WrapLongLines { get; set; }
        public int WrapLength { get; set; }
        public Casing ElementCasing { get; set; }
        public Casing AttributeCasing { get; set; }
        public Casing ServerElementCasing { get; set; }
        public Casing ServerAttributeCasing { get; set; }
        public bool InsertAttributeQuotes { get; set; }
        public Casing DocTypeCasing { get; set; }
        public bool TrimStartLineBreaksOfTextInElement { get; set; }
        public bool BreakSingleLineTextElements { get; set; }
        public string NewLine { get; set; }

        /// <summary>
        /// Returns a shared instance, not a copy, so setting properties on the result changes them
        /// for every later lookup of that name. A null name throws from ContainsKey.
        /// </summary>
        public virtual IHtmlElementFormattingOptions GetElementOptions(string name)
        {
            if (elementOptions.ContainsKey(name))
            {
                return elementOptions[name];
            }
            return defaultElementOptions;
        }
    }
}
