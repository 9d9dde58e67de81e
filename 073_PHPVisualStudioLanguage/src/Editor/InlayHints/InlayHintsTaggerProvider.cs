/*
 * Exports a view tagger provider for "Phalanger" content that builds one InlayHintsTagger for each
 * view and buffer pair it is asked for. The imported hint providers are turned into an array on
 * the first call and that array is shared by every later tagger.
 */
using PHP.VisualStudio.Language.Nodes;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace PHP.VisualStudio.Language.Editor.InlayHints
{
    [ContentType("Phalanger")]
    [Export(typeof(IViewTaggerProvider))]
    [TagTypeAttribute(typeof(IntraTextAdornmentTag))]
    internal sealed class InlayHintsTaggerProvider : IViewTaggerProvider
    {
        /// <summary>
        /// Receives available inlay hints providers.
        /// </summary>
        [ImportMany]
        internal IEnumerable<Lazy<IInlayHintsProvider>> InlayHintsProviders { get; set; }

        IInlayHintsProvider[] _InlayHintsProviders;

        /// <summary>
        /// InlayHintsTagger.Dispose removes the view property stored under this key, which is the
        /// InlayHintsTagger type itself.
        /// </summary>
        public static object InlayHintsTaggerPropertyKey => typeof(InlayHintsTagger);

        ITagger<T> IViewTaggerProvider.CreateTagger<T>(ITextView view, ITextBuffer buffer)
        {
            if (view == null)
            {
                throw new ArgumentNullException(nameof(view));
            }

            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            // Reading each Lazy's Value creates that provider the first time. Later calls reuse
            // the cached array, so providers are not created again for each view.
            if (_InlayHintsProviders == null)
            {
                _InlayHintsProviders = InlayHintsProviders.Select(x => x.Value).ToArray();
            }

            // No caching happens here, so every call returns a new tagger with its own event
            // subscriptions.
            return (ITagger<T>)new InlayHintsTagger(view, buffer, _InlayHintsProviders);
        }
    }
}
