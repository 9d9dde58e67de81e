using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Renvilia.PHP.Text;
using Renvilia.Text.Snippets;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.Editor.ComposeLens;

namespace PHP.VisualStudio.Language.Editor.ComposeLens
{
    #region TextViewCreationListener

    /// <summary>
    /// Only one tagger exists per view; every buffer of the view shares it through the view's
    /// property bag.
    /// </summary>
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("Phalanger")]
    [TagType(typeof(IntraTextAdornmentTag))]
    internal sealed class ComposeLensTaggerProvider : IViewTaggerProvider
    {
        /// <summary>
        /// The imported providers are resolved once, on the first CreateTagger call, and the array
        /// is then reused for every later view.
        /// </summary>
        IComposeContentProvider[] _ComposeContentProviders;

        [ImportMany]
        internal IEnumerable<Lazy<IComposeContentProvider>> ComposeContentProviders { get; set; }

        /// <summary>
        /// UIElement adornment layer.
        /// </summary>
        [Export(typeof(AdornmentLayerDefinition))]
        [Name("ComposeLensLayer")]
        [Order(After = PredefinedAdornmentLayers.TextMarker)]
        [Order(After = PredefinedAdornmentLayers.InterLine)]
        [Order(After = "AnnotationLayer")]
        internal AdornmentLayerDefinition EditorAdornmentLayer { get; set; }

        /// <summary>
        /// Signature help broker passed to the tagger.
        /// </summary>
        [Import]
        internal ISignatureHelpBroker SignatureHelpBroker { get; set; }

        /// <summary>
        /// The tagger type itself is the key, so other code can find the same singleton in the
        /// view's properties.
        /// </summary>
        public static object ComposeLensTaggerPropertyKey => typeof(ComposeLensTagger);

        #region IViewTaggerProvider

        ITagger<T> IViewTaggerProvider.CreateTagger<T>(ITextView view, ITextBuffer buffer)
        {
            if (view == null) { throw new ArgumentNullException(nameof(view)); }
            if (buffer == null) { throw new ArgumentNullException(nameof(buffer)); }

            if (_ComposeContentProviders == null)
                _ComposeContentProviders = ComposeContentProviders.Select(x => x.Value).ToArray();

            // When no content provider is exported, no tagger is created, because there would be
            // nothing to suggest.
            if (_ComposeContentProviders.Length == 0)
                return null;

            // Read-only buffers get no tagger, since accepting a suggestion would have to edit the
            // text.
            if (Utils.ToIVsTextBuffer(buffer) is { } textBuffer && Utils.IsReadOnly(textBuffer))
            {
                return null;
            }

            // Provide compose lens
            return (ITagger<T>)view.Properties.GetOrCreateSingletonProperty<ComposeLensTagger>(ComposeLensTaggerPropertyKey,
                () => new ComposeLensTagger(view, buffer, _ComposeContentProviders, SignatureHelpBroker));
        }

        #endregion
    }

    #endregion
}
