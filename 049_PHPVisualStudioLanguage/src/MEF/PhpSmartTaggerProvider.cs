/*
 * Exports through MEF a view tagger provider of SmartTag tags for Phalanger content, ordered
 * before "default", that delegates tagger creation for each view and buffer to
 * PhpImplementSuggestionsProvider.CreateTagger.
 */
using System.ComponentModel.Composition;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Language.Intellisense;
using PHP.VisualStudio.Language.Editor;

namespace PHP.VisualStudio.Language.MEF
{
  [Export(typeof(IViewTaggerProvider))]
  [ContentType("Phalanger")]
  [Order(Before = "default")]
  [TagType(typeof(SmartTag))]
	internal sealed class PhpSmartTaggerProvider : IViewTaggerProvider
	{
    /// <summary>
    /// The requested T is not checked against the returned tagger; the object cast only fails at
    /// run time.
    /// </summary>
    ITagger<T> IViewTaggerProvider.CreateTagger<T>(ITextView view, ITextBuffer buffer) => (ITagger<T>)(object)global::PHP.VisualStudio.Language.Editor.PhpImplementSuggestionsProvider.CreateTagger(view, buffer);
	}
}
