using Renvilia.PHP.Formatter.Settings;
using Renvilia.VisualStudio.Html.Formatting;

namespace PHP.VisualStudio.Language.Editor.Formatter
{
    class VsHtmlFormattingOptions : DefaultHtmlFormattingOptions
    {
        /// <summary>
        /// Copies the editor's indentation, tab and newline settings so that markup formatting
        /// matches the script formatting.
        /// </summary>
        public VsHtmlFormattingOptions(IFormatSettings options)
        {
            this.IndentType = options.GetSettingValue(KnownSettings.InsertSpaces) ? IndentType.Spaces : IndentType.Tabs;
            this.IndentSize = options.GetSettingValue(KnownSettings.IndentSize);
            this.TabSize = options.GetSettingValue(KnownSettings.TabSize);
            this.NewLine = options.NewLineString();
        }
    }
}
