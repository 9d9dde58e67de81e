/*
 * Carries event data for a text edit, namely the snapshot after the edit and the change applied.
 * The constructor throws if either snapshot is null.
 */
using System;
using Renvilia.Text.Snapshot;

namespace Renvilia.LanguageServer.TextDocument
{
    public class TextDocumentEditEventArgs : EventArgs
    {
        readonly ITextSnap oldSnapshot;

        public TextDocumentEditEventArgs(ITextSnap oldSnapshot, ITextSnap newSnapshot, TextSnapChange change)
        {
            this.oldSnapshot = oldSnapshot ?? throw new ArgumentNullException("oldSnapshot");
            NewSnapshot = newSnapshot ?? throw new ArgumentNullException("newSnapshot");
            // Change is stored as given, with no null check.
            Change = change;
        }

        public ITextSnap NewSnapshot { get; }

        public TextSnapChange Change { get; }
    }
}
