/*
 * Shows quick info for Blade directives under the mouse. The trigger point is mapped into the
 * buffer's current snapshot. The shared token cache finds the token there, and a keyword token is
 * matched by exact name against the project's directives. A match produces content from
 * TwigQuickInfoFactory over the keyword's span.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Editor.Laravel.Code;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Syntax;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language;
using PHP.VisualStudio.Language.IntelliSense.QuickInfo;

namespace Renvilia.PHP.Editor.Laravel.QuickInfo
{
    internal class BladeQuickInfoSource : IAsyncQuickInfoSource
    {
        /// <summary>
        /// Passed to the content factory; the provider never sets it, so it stays false there.
        /// </summary>
        readonly bool _asstring;
        readonly IProjectManagerService _service;
        readonly ITextBuffer _buffer;

        public BladeQuickInfoSource(IProjectManagerService service, ITextBuffer buffer, bool asstring = false)
        {
            // Both dependencies are required; a null throws at construction.
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
            _asstring = asstring;
        }

        void IDisposable.Dispose()
        {
        }

        async Task<QuickInfoItem> IAsyncQuickInfoSource.GetQuickInfoItemAsync(IAsyncQuickInfoSession session, CancellationToken cancellationToken)
        {
            var point = session.GetTriggerPoint(_buffer);
            // Positions are taken against the buffer's current snapshot, so the token cache parses
            // that version.
            var token = BladeTokenCache.GetInstance(_buffer).GetTokenAt(_buffer.CurrentSnapshot, point.GetPosition(_buffer.CurrentSnapshot));
            if (token.HasValue && token.Value.Classification == Blade.BladeBlockType.Keyword)
            {
                string text = _buffer.CurrentSnapshot.GetText(token.Value.InnerSpan);
                // The keyword text must equal the directive name exactly, case included; with no
                // match, no quick info is shown.
                var directive = BladeDirectiveProvider.GetDirectives(_service.TryGetProjectFromObject(session.TextView)).FirstOrDefault(k => ((IHasName)k).Name == text);
                if (directive != null)
                {
                    // Edge-negative tracking keeps text typed right after the keyword outside the
                    // quick info span.
                    var appRange = _buffer.CurrentSnapshot.CreateTrackingSpan(token.Value.InnerSpan.Start, token.Value.InnerSpan.Length, SpanTrackingMode.EdgeNegative);
                    var content = TwigQuickInfoFactory.GetContent(directive, null, 0, null, null, _asstring);
                    return new QuickInfoItem(appRange, content);
                }
            }

            return null;
        }
    }

    [Export(typeof(IAsyncQuickInfoSourceProvider))]
    [Microsoft.VisualStudio.Utilities.Name("BladeQuickInfoSourceProvider")]
    [Microsoft.VisualStudio.Utilities.Order(Before = "Default Quick Info Presenter")]
    [ContentType("Blade")]
    internal class BladeQuickInfoSourceProvider : IAsyncQuickInfoSourceProvider
    {
        [Import]
        IProjectManagerService _service { get; set; }

        IAsyncQuickInfoSource IAsyncQuickInfoSourceProvider.TryCreateQuickInfoSource(ITextBuffer buffer)
        {
            if (buffer == null)
            {
                return null;
            }

            // Stored in the buffer's properties under its type, so each buffer reuses one source.
            return buffer.Properties.GetOrCreateSingletonProperty(() => new BladeQuickInfoSource(_service, buffer));
        }
    }
}
