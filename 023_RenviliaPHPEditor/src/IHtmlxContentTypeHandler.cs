using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System;

namespace Renvilia.PHP.Editor
{
    /// <summary>
    /// An annotation to be extended by a content type.
    /// Allows to handle commands for PHP sections within HTMLX content.
    /// </summary>
    public interface IHtmlxContentTypeHandler
    {
        /// <summary>
        /// Gets <see cref="IOleCommandTarget"/> for the section located at given position.
        /// </summary>
        /// <param name="propertyOwner">Buffer properties.</param>
        /// <param name="textView">Current text view.</param>
        /// <param name="position">Position in the buffer.</param>
        /// <returns>Command target responsible for commands at given position.</returns>
        IOleCommandTarget GetCommandTargetOfLocation(IPropertyOwner propertyOwner, ITextView textView, int position);
    }
}
