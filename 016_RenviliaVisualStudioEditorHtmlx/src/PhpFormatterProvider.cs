using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.WebTools.Languages.Shared.Editor.Formatting;

namespace Renvilia.VisualStudio.Editor.Htmlx
{
    /// <summary>
    ///     This class handles the formatting of PHP content.
    /// </summary>
    [Export(typeof(IEditorFormatterProvider))]
    [ContentType("Phalanger")]
    public class PhpFormatterProvider : IEditorFormatterProvider
    {
        /// <summary>
        /// Returning null leaves PHP without a document formatter, keeping the HTML editor's
        /// formatting away from script blocks.
        /// </summary>
        public IEditorFormatter CreateFormatter()
        {
            // HtmlX uses shjs for formatting and it doesn't really work for us.
            return null;
        }

        /// <summary>
        /// Range formatting is also switched off, so formatting a selection does nothing to PHP
        /// either.
        /// </summary>
        public IEditorRangeFormatter CreateRangeFormatter()
        {
            // HtmlX uses shjs for formatting and it doesn't really work for us.
            return null;
        }
    }
}
