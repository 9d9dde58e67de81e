using System;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;

namespace PHP.VisualStudio.Language.Editor
{
    /// <summary>
    /// A light bulb source of one view that tells when its suggestions appear or disappear.
    /// </summary>
    interface ISuggestionSource : ISuggestedActionsSource
    {
        /// <summary>
        /// Fires whenever the suggestions change (e.g. appear or disappear).
        /// </summary>
        event EventHandler<SnapshotSpanEventArgs> TagsChanged;
    }
}
