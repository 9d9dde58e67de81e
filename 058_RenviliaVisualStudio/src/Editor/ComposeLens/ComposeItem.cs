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
}
