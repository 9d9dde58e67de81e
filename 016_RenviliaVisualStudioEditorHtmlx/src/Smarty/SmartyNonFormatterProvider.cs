/*
 * Exports formatter providers for smarty buffers that return null for both the document formatter
 * and the range formatter.
 */
namespace Renvilia.VisualStudio.Editor.Htmlx.Smarty
{
    using System.ComponentModel.Composition;
    using Microsoft.WebTools.Languages.Shared.Editor.Formatting;
    using Microsoft.VisualStudio.Utilities;

    [Export(typeof(IEditorFormatterProvider))]
    [ContentType(SmartyContentTypeDefinition.SmartyContentType)]
    public class SmartyNonFormatterProvider : IEditorFormatterProvider
    {
        public IEditorFormatter CreateFormatter()
        {
            return null;
        }

        public IEditorRangeFormatter CreateRangeFormatter()
        {
            return null;
        }
    }
}
