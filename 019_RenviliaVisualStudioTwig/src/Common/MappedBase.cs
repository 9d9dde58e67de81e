using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Projection;
using Renvilia.VisualStudio.Editor.Htmlx;
using Renvilia.VisualStudio.Twig.Code;

namespace Renvilia.VisualStudio.Twig.Common
{
    /// <summary>
    /// Base of the Twig services that work on the Twig buffer projected out of a template while
    /// reading the template document's tokens and syntax tree.
    /// </summary>
    public abstract class MappedBase
    {
        /// <summary>The Twig buffer the service was created for.</summary>
        protected readonly ITextBuffer _buffer;

        /// <summary>The template document the Twig buffer is projected from.</summary>
        protected readonly ITextBuffer _topBuffer;

        protected MappedBase(ITextBuffer buffer)
        {
            _buffer = buffer;
            _topBuffer = buffer.GetDiskBuffer() ?? buffer;
        }

        /// <summary>The syntax tree of the template document.</summary>
        protected TwigAstProvider _ast => TwigAstProvider.GetProvider(_topBuffer);

        /// <summary>The token of the template document at <paramref name="position"/>, if any.</summary>
        protected TwigToken? Token(int position)
            => TwigTokenCache.GetInstance(_topBuffer).GetPreferedToken(new SnapshotPoint(_topBuffer.CurrentSnapshot, position));

        /// <summary>
        /// <paramref name="span"/> of the template document in the Twig buffer; null where it does not
        /// map to one range there.
        /// </summary>
        protected SnapshotSpan? MapSpanToContainedBuffer(Span span)
            => _buffer is IProjectionBuffer projection && _buffer != _topBuffer
                ? span.MapSpanToProjection(projection, _topBuffer)
                : new SnapshotSpan(_buffer.CurrentSnapshot, span);
    }
}
