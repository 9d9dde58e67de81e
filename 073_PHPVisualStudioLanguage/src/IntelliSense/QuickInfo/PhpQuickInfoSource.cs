using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.VisualStudio.Features;
using Renvilia.VisualStudio.Shell;

namespace PHP.VisualStudio.Language.IntelliSense.QuickInfo
{
    /// <summary>
    /// Quick info of the PHP editor: the declaration and the documentation of the symbol under the
    /// pointer, as the tooltip control of <see cref="QuickInfoContentHelper"/>.
    /// </summary>
    public sealed class PhpQuickInfoSource : IAsyncQuickInfoSource
    {
        readonly ITextBuffer _buffer;

        /// <summary>Whether a failing lookup throws to the editor instead of showing no quick info.</summary>
        readonly bool _throwExceptions;

        public PhpQuickInfoSource(ITextBuffer buffer, bool throwExceptions = true)
        {
            _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
            _throwExceptions = throwExceptions;
        }

        async Task<QuickInfoItem> IAsyncQuickInfoSource.GetQuickInfoItemAsync(IAsyncQuickInfoSession session, CancellationToken cancellationToken)
        {
            var point = session.GetTriggerPoint(_buffer.CurrentSnapshot);
            try
            {
                if (point.HasValue && TryGetNode(point.Value, out var nodeinfo, out var node, out var overloadsCount))
                {
                    var content = await QuickInfoContentHelper.GetQuickInfoContentAsync(
                        node.OriginalNode, nodeinfo.Context.Naming, node.Binding,
                        QuickInfoFeatures.DefaultTooltipFeatures | QuickInfoFeatures.ClickableSymbols,
                        overloadsCount, nodeinfo.File?.Project);

                    if (content != null)
                    {
                        TrackHelpers.TrackFeature(KnownPhpFeatures.ToolTip);
                        var span = point.Value.Snapshot.CreateTrackingSpan(nodeinfo.NameSpan.Start, nodeinfo.NameSpan.Length, SpanTrackingMode.EdgeInclusive);
                        return new QuickInfoItem(span, content);
                    }
                }
            }
            catch (Exception e) when (!_throwExceptions)
            {
                ExceptionUtils.HandleException(e);
            }

            return null;
        }

        /// <summary>
        /// The symbol whose name is under <paramref name="point"/>, bound where it is used, and the
        /// number of its other declarations; false where the name resolves to nothing.
        /// </summary>
        internal static bool TryGetNode(SnapshotPoint point, out ICodeSenseNodeInfo nodeinfo, out BoundNode node, out int overloadsCount)
        {
            nodeinfo = CodeSenseHelpers.FindNodeAt(point, MatchMode.NameMatch);
            var nodes = CodeSenseHelpers.ResolveNodes(nodeinfo);
            node = nodes.FirstOrDefault();
            overloadsCount = nodes.Count - 1;
            return nodes.Count != 0;
        }

        void IDisposable.Dispose()
        {
        }
    }
}
