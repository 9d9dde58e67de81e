/*
 * Provides navigable symbol sources for Phalanger views, creating at most one
 * NavigableSymbolSource per text view.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using System.Windows.Controls;
using Microsoft.VisualStudio.Language.Intellisense;

namespace PHP.VisualStudio.Language.Editor.MEF
{
    [Export(typeof(INavigableSymbolSourceProvider))]
    [Name("PhpNavigableSymbolService")]
    [ContentType("Phalanger")]
    [Order(After = "Default")]    
    internal sealed class PhpNavigableSymbolService : INavigableSymbolSourceProvider
    {
        INavigableSymbolSource INavigableSymbolSourceProvider.TryCreateNavigableSymbolSource(ITextView textView, ITextBuffer buffer)
        {
            // The instance is keyed on the view, not the buffer, so a later call for the same view
            // with another buffer returns the source built with the first buffer.
            return textView.Properties.GetOrCreateSingletonProperty(() => new NavigableSymbolSource(textView, buffer));
        }
    }
}
