/*
 * Exported through MEF for the "Smartyx" content type. It returns a new SmartyFormatter for each
 * whole-document or range formatting request.
 */
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Shared.Editor.Formatting;
using System.ComponentModel.Composition;

namespace Renvilia.VisualStudio.Smarty.Formatter
{
    [Export(typeof(IEditorFormatterProvider))]
    [ContentType("Smartyx")]
    public class SmartyFormatterProvider : IEditorFormatterProvider
    {
        public IEditorFormatter CreateFormatter()
        {
            return new SmartyFormatter();
        }

        public IEditorRangeFormatter CreateRangeFormatter()
        {
            return new SmartyFormatter();
        }
    }
}
