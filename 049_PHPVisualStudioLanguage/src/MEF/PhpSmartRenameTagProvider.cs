/*
 * Registers with MEF a smart-tag view tagger provider for "Phalanger" content, which hands tagger
 * creation to the same-named class in the Editor namespace.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.Editor;

namespace PHP.VisualStudio.Language.MEF
{
    [ContentType("Phalanger")]
    [Export(typeof(IViewTaggerProvider))]
    [TagType(typeof(Microsoft.VisualStudio.Language.Intellisense.SmartTag))]
    [Order(Before = "default")]
    internal sealed class PhpSmartRenameTagProvider : IViewTaggerProvider
    {
        #region IViewTaggerProvider Members

        ITagger<T> IViewTaggerProvider.CreateTagger<T>(ITextView view, ITextBuffer buffer)
        {
            // Casting through object lets the result compile as ITagger<T> for any T; a T the
            // returned tagger doesn't implement throws InvalidCastException.
            return (ITagger<T>)(object)Editor.PhpSmartRenameTagProvider.CreateTagger(view, buffer);
        }

        #endregion
    }
}
