using System;

namespace PHP.VisualStudio.Language.IntelliSense
{
    /// <summary>
    /// The PHP completion of one buffer, as other editor parts (the AI suggestion) follow it.
    /// </summary>
    internal interface IPhpCompletionSession
    {
        /// <summary>The selected completion changed.</summary>
        event EventHandler<PhpCompletionSelectionEventArgs> SelectionChanged;

        /// <summary>The completion session was dismissed.</summary>
        event EventHandler<EventArgs> Dismissed;
    }
}
