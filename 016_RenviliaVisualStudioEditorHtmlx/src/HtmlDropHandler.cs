/*
 * Handles drops for the HTML editor through MEF. It blocks a drop when the target is a projection
 * buffer and any of its source buffers has the Phalanger, Twig or Smarty content type.
 */
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.WebTools.Languages.Html.Editor.DragDrop;
using Microsoft.VisualStudio.Text.Editor.DragDrop;
using Microsoft.VisualStudio.Text.Projection;

namespace Renvilia.VisualStudio.Editor.Htmlx
{
    [Export(typeof(IHtmlDropHandler))]
    internal class HtmlDropHandler : IHtmlDropHandler
    {
        /// <summary>
        /// This method is implemented to disable drag/drop of objects into PHP blocks.
        /// </summary>
        public bool IsDropDisabled(DragDropInfo dragDropInfo)
        {
            var buffer = dragDropInfo.VirtualBufferPosition.Position.Snapshot.TextBuffer;
            // IsOfType also matches content types derived from these. A buffer that is not a
            // projection buffer always accepts drops.
            if (buffer is IProjectionBuffer r && r.SourceBuffers.Any(b => b.ContentType.IsOfType("Phalanger") || b.ContentType.IsOfType("Twig") || b.ContentType.IsOfType("Smarty")))
            {
                return true;
            }
            return false;
        }
    }
}
