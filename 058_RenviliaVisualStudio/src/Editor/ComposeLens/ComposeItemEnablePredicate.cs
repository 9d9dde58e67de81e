using System;

namespace PHP.VisualStudio.Language.Editor.ComposeLens
{
    /// <summary>
    /// Tells whether a compose item shows for the text typed so far (without leading whitespace).
    /// </summary>
    public delegate bool ComposeItemEnablePredicate(ReadOnlySpan<char> typedText);
}
