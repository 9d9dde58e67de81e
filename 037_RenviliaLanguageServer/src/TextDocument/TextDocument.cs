/*
 * Tracks one editor document: its URI and its current text snapshot. Each applied edit replaces
 * the snapshot with a new one. ApplyChanges turns protocol content changes into snapshot edits and
 * applies them in order. DetermineFirstChange finds the earliest offset where two snapshots
 * differ. It walks the version chain when both snapshots share an owner and compares characters
 * otherwise.
 */
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;

namespace Renvilia.LanguageServer.TextDocument
{
    /// <summary>
    /// Represents the current version of the text document.
    /// Immutable, returned by each change on the document.
    /// </summary>
    public class TextDocument : ITextSnapOwner, IDisposable
    {
        ITextSnap ITextSnapOwner.CurrentSnapshot => this.SourceSnapshot;

        /// <summary>File path or URL.</summary>
        public ClientUri Uri { get; internal set; }

        /// <summary>Current source code snapshot.</summary>
        public ITextSnap SourceSnapshot { get; private set; }

        protected TextDocument(ClientUri uri, ITextSnap snapshot)
        {
            Uri = uri;
            // A null snapshot throws, so SourceSnapshot is never null after construction.
            SourceSnapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        }

        protected TextDocument(ClientUri uri, string text, int version)
        {
            Uri = uri;
            // A null text becomes an empty document rather than failing.
            SourceSnapshot = TextSnapFactory.CreateTextSnapshot(this, text ?? string.Empty, version);
        }

        public TextDocument(LanguageServer.Protocol.TextDocumentItem item)
            : this((ClientUri)item.Uri, item.Text, item.Version)
        {
        }

        public virtual bool ApplyChanges(int version, params LanguageServer.Protocol.TextDocumentContentChangeEvent[] changes)
        {
            // A null or empty change list applies nothing and returns false.
            if (changes != null && changes.Length > 0)
            {
                foreach (var change in changes)
                {
                    // Each change is resolved against the snapshot left by the previous change, so
                    // the order of changes matters. Every change is stamped with the same version
                    // number.
                    if (change.range.HasValue)
                    {
                        var range = change.range.Value;
                        var edit = TextSnapChange.CreateFromRange(this.SourceSnapshot, range.Start.Line, range.Start.Character, range.End.Line, range.End.Character, change.Text ?? string.Empty);
                        ApplyEdit(edit, version);
                    }
                    else
                    {
                        // A change without a range replaces the whole text, from offset 0 to the
                        // current length.
                        var replacement = TextSnapChange.Create(0, ((ILineBreaks)this.SourceSnapshot).TextLength, change.Text ?? string.Empty);
                        ApplyEdit(replacement, version);
                    }
                }

                return true;
            }

            return false;
        }

        protected void ApplyEdit(TextSnapChange change, int version)
        {
            this.SourceSnapshot = TextSnapOperations.WithEdit(this.SourceSnapshot, change, version);
        }

        /// <summary>
        /// Gets minimum index of change between two source code versions.
        /// </summary>
        public static int DetermineFirstChange(ITextSnap source, ITextSnap target)
        {
            if (source == null || target == null)
            {
                throw new ArgumentNullException();
            }

            // The search starts from the shorter text length. For lengths 10 and 7 it starts at 7,
            // and 7 is returned when the first seven characters agree.
            var firstChange = Math.Min(((ILineBreaks)source).TextLength, ((ILineBreaks)target).TextLength);

            // Snapshots with the same non-null owner are compared through their version chain.
            // Each version that holds changes lowers the result to the Start of its first change.
            if (source.Owner == target.Owner && source.Owner != null)
            {
                if (source != target)
                {
                    var version = source.Version;
                    while (version != null)
                    {
                        if (version.Changes.Count != 0)
                        {
                            var current = firstChange;
                            var change = version.Changes[0];
                            firstChange = Math.Min(current, change.Span.Start);
                        }

                        // stop once version of the snapshot target is reached,
                        // because the later versions include changes not relevant to the target snapshot version
                        if (version == target.Version)
                        {
                            break;
                        }

                        version = version.Next;
                    }
                }
            }
            else
            {
                // else compare characters of given snapshots
                string sourceText = source.GetText(), targetText = target.GetText();
                for (int index = 0; index < firstChange; index++)
                {
                    // Returns the first mismatching index. For "abcd" against "abXd", it returns
                    // 2.
                    if (sourceText[index] != targetText[index])
                    {
                        firstChange = index;
                        break;
                    }
                }
            }

            return firstChange;
        }

        public virtual void Dispose()
        {
        }
    }
}
