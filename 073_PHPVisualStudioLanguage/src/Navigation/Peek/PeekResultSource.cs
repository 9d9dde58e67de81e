/*
 * Turns the nodes resolved for a peek request into document peek results. Each node that has a
 * source span gets display text built from its file name and a one-based line and column. The
 * editor's peek result factory then creates a zero-length result at the node's primary position,
 * which is added to the collection. Nodes without a span add nothing, and nothing at all is added
 * when the factory service is unavailable.
 */
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio.Language.Intellisense;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Text;
using System.IO;
using Microsoft.VisualStudio.Imaging.Interop;
using IOLE = Microsoft.VisualStudio.OLE.Interop;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace PHP.VisualStudio.Language.Navigation.Peek
{
    internal sealed class PeekResultSource : IPeekResultSource
    {
        readonly INode[] _nodes;

        //Construction and Destruction
        #region Construction and Destruction

        public PeekResultSource(INode[] nodes)
        {
            this._nodes = nodes;
        }

        #endregion

        public void FindResults(string relationshipName, IPeekResultCollection resultCollection, CancellationToken cancellationToken, IFindPeekResultsCallback callback)
        {
            var peekResultFactory = EditorParts.ComponentModel.GetService<IPeekResultFactory>();
            if (peekResultFactory == null)
                return;

            // OfType skips nodes that do not expose a span.
            foreach (var node in _nodes.OfType<INodeWithSpan>())
            {
                var nodespan = node.NodeSpan;

                if (nodespan != null)
                {
                    // [start)
                    var primaryPos = NavigationHelpers.PrimaryPos(nodespan);

                    // A library name marks a node that comes from a library rather than a source
                    // file. Its description then reads like "Core [from metadata]", and it is
                    // passed to Create as the read-only flag.
                    bool isFromMetadata = nodespan.LibraryName != null;
                    var fileName = Path.GetFileName(nodespan.FileName);
                    var rightText = $"{fileName} - ({primaryPos.Line + 1}, {primaryPos.Column + 1})"; // human indices
                    var descText = isFromMetadata ? $"{nodespan.LibraryName} [from metadata]" : fileName;
                    // The last two arguments mark the characters from 0 to the file name's length
                    // within the label.
                    var displayInfo = new PeekResultDisplayInfo2(rightText, nodespan.FileName, descText, nodespan.FileName, 0, fileName.Length);

                    // Start, end and identifying positions all equal the primary position, giving
                    // an empty span, and the editor GUID asks for the PHP editor.
                    var x = peekResultFactory.Create(displayInfo,
                        GlyphFactory.ImageMoniker(node),
                        nodespan.FileName, primaryPos.Line, primaryPos.Column,
                        primaryPos.Line, primaryPos.Column, primaryPos.Line, primaryPos.Column, primaryPos.Line, primaryPos.Column,
                        nodespan.LibraryName != null, 
                        Immutable.Constants.EditorFactoryGuid,
                        (p, o1, o2) => { /*n.B. We don't need this right now but need to not be null as it getts faulty */});

                    // A null result from the factory is skipped, not added.
                    if (x != null)
                        resultCollection.Add(x);
                }
            }
        }
    }
}
