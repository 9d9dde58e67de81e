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
    #region Item

    /// <summary>
    /// Provides information about an item in the IDE Assistant.
    /// </summary>
    public struct ComposeItem
    {
        /// <summary>
        /// Higher number means higher priority.
        /// </summary>
        public int Priority { get; set; }

        /// <summary>
        /// Text belonging to Suggestion line of the ComposeLens.
        /// </summary>
        public string Suggestion { get; set; }

        /// <summary>
        /// Snippet inserted when the item is accepted.
        /// Default value means the item is defined by the Suggestion text.
        /// </summary>
        public SnippetDefinition Snippet { get; set; }

        /// <summary>
        /// Defines conditions that must be met in order for the IDE Assistant item to appear in the context.
        /// </summary>
        public ComposeItemEnablePredicate EnablePredicate { get; set; }

        /// <summary>
        /// Gets whether the item is valid (has a non-empty Suggestion and a non-negative Priority).
        /// </summary>
        public bool IsValid
        {
            // Priority zero is still valid; only a negative priority or a null or empty suggestion
            // makes the item invalid.
            get { return !(string.IsNullOrEmpty(Suggestion) || Priority < 0); }
        }

        /// <summary>
        /// The suggestion text is the snippet's plain text, so an item built from a snippet is
        /// valid only when that text is non-empty.
        /// </summary>
        public ComposeItem(SnippetDefinition snippet, int priority, ComposeItemEnablePredicate enablePredicate = null)
            : this(snippet.GetPlainText(false), priority, enablePredicate)
        {
            this.Snippet = snippet;
        }

        /// <summary>
        /// A null suggestion throws, while an empty one is accepted here and later reported by
        /// IsValid as invalid.
        /// </summary>
        public ComposeItem(string suggestion, int priority, ComposeItemEnablePredicate enablePredicate = null)
        {
            // A struct constructor must assign every field before returning, so the snippet is
            // reset to its default here.
            Snippet = default(SnippetDefinition);
            this.Suggestion = suggestion ?? throw new ArgumentNullException(nameof(suggestion));
            this.Priority = priority;
            this.EnablePredicate = enablePredicate;
        }
    }

    public static class ComposeContextFeaturesExtensions
    {
        /// <summary>
        /// Standard and AI are tested as separate bits, so a value may enable both, one or neither.
        /// </summary>
        public static bool EnableStandard(this ComposeContextFeatures features) => (features & ComposeContextFeatures.Standard) != 0;

        public static bool EnableAI(this ComposeContextFeatures features) => (features & ComposeContextFeatures.AI) != 0;
    }

    #endregion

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
        [Order(After = PredefinedAdornmentLayers.InterLineAdornment)]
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
