// Stand-in: Roslyn's editor text bridge; only the members that the parts call. The real bridge finds the
// workspace that Visual Studio's Roslyn integration registered for the buffer. Outside it no workspace registers
// editor buffers, so no document is open for a snapshot.
using Microsoft.VisualStudio.Text;

namespace Microsoft.CodeAnalysis.Text
{
    public static class Extensions
    {
        /// <summary>
        /// The document open in the current context of the workspace that holds the snapshot's buffer, with the
        /// snapshot's text; <c>null</c> when no workspace holds the buffer.
        /// </summary>
        public static Document GetOpenDocumentInCurrentContextWithChanges(this ITextSnapshot text)
        {
            return null;
        }
    }
}
