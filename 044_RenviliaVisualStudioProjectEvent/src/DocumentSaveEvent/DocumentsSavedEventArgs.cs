/*
 * Carries one batch of saved document paths to OnDocumentsSaved handlers; constructing it with a
 * null set throws.
 */
using System;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.ProjectEvents.DocumentSaveEvent
{
    class DocumentsSavedEventArgs : EventArgs
    {
        public HashSet<string> Documents { get; }

        public DocumentsSavedEventArgs(HashSet<string> documents)
        {
            this.Documents = documents ?? throw new ArgumentNullException(nameof(documents));
        }
    }
}
