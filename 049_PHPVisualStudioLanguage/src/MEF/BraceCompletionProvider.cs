using Microsoft.VisualStudio.Text.BraceCompletion;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace PHP.VisualStudio.Language.MEF
{
    /// <summary>
    /// PHP brace completion.
    /// </summary>
    [Export(typeof(IBraceCompletionDefaultProvider))]
    [BracePair('(', ')')]
    [BracePair('{', '}')]
    [BracePair('[', ']')]
    [BracePair('\'', '\'')]
    [BracePair('"', '"')]
    [ContentType("Phalanger")]
    sealed class BraceCompletionProvider : IBraceCompletionDefaultProvider
    {
    }
}
