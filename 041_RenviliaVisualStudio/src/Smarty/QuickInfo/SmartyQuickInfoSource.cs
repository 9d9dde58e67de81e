/*
 * Provides Quick Info tooltips for Smarty buffers. The provider keeps one source per buffer as a
 * buffer property singleton, so repeated requests reuse it. On each request, the source maps the
 * trigger point to a node and its span through the shared position base. It then builds the
 * content with TwigQuickInfoFactory and the source's string flag. A missing trigger point or node
 * yields null, and so no tooltip.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Syntax;
using Renvilia.VisualStudio.Smarty.Utils;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.IntelliSense.QuickInfo;
using System;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.VisualStudio.Smarty.QuickInfo
{
    internal sealed class SmartyQuickInfoSource : SmartyPositionBase, IAsyncQuickInfoSource
    {
        #region Fields

        /// <summary>
        /// Passed to the content factory. The provider never sets it, so it keeps its default of
        /// false.
        /// </summary>
        private readonly bool _asstring;
        private readonly ITextBuffer _buffer;

        #endregion

        #region Constructor

        public SmartyQuickInfoSource(IProjectManagerService service, ITextBuffer buffer, bool asstring = false) : base(service)
        {
            // A null buffer fails at construction rather than on a later request.
            _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
            _asstring = asstring;
        }

        #endregion

        #region IAsyncQuickInfoSource

        async Task<QuickInfoItem> IAsyncQuickInfoSource.GetQuickInfoItemAsync(IAsyncQuickInfoSession session, CancellationToken cancellationToken)
        {
            // Get position.
            SnapshotPoint? point = session.GetTriggerPoint(_buffer.CurrentSnapshot);
            // No trigger point in the current snapshot means there is nothing to describe.
            if (point == null)
                return null;

            // Get the node.
            INode node;
            ITrackingSpan span;
            // When there is no node at the position, returning null suppresses the tooltip.
            if (!TryGetNode(point.Value.Position, session.TextView, _buffer, out node, out span, false))
                return null;

            // Prepare.
            object content = TwigQuickInfoFactory.GetContent(node, null, 0, null, null, _asstring);

            // Return info.
            return new QuickInfoItem(span, content);
        }

        void IDisposable.Dispose()
        {
        }

        #endregion
    }

    [Export(typeof(IAsyncQuickInfoSourceProvider))]
    [ContentType("Smarty")]
    [Order(Before = "Default Quick Info Presenter")]
    [Name("SmartyQuickInfoSourceProvider")]
    internal sealed class SmartyQuickInfoSourceProvider : IAsyncQuickInfoSourceProvider
    {
        [Import]
        private IProjectManagerService _service { get; set; }

        IAsyncQuickInfoSource IAsyncQuickInfoSourceProvider.TryCreateQuickInfoSource(ITextBuffer buffer)
        {
            // Creates the source only once per buffer and returns the same instance afterwards.
            return buffer.Properties.GetOrCreateSingletonProperty(() => new SmartyQuickInfoSource(_service, buffer));
        }
    }
}
