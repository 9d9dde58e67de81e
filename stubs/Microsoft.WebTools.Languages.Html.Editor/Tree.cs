// Stand-in: the HTML editor tree of the web tools' HTML editor library, reduced to what the parts call:
// a buffer, its current snapshot and the artifacts found in it.
using System;
using Microsoft.VisualStudio.Text;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Shared.Editor.Text;
using Microsoft.WebTools.Languages.Shared.Text;

namespace Microsoft.WebTools.Languages.Html.Editor.Tree
{
    /// <summary>The root of an editor tree.</summary>
    public sealed class RootNode
    {
        internal RootNode(HtmlEditorTree tree)
        {
            Tree = tree;
        }

        public HtmlEditorTree Tree { get; }
    }

    /// <summary>
    /// The tree of one HTML text buffer; <see cref="Build"/> finds the artifacts of the current text again.
    /// </summary>
    public class HtmlEditorTree
    {
        public HtmlEditorTree(ITextBuffer textBuffer, ArtifactCollection artifactCollection)
        {
            TextBuffer = textBuffer;
            ArtifactCollection = artifactCollection;
            TextSnapshot = textBuffer.CurrentSnapshot;
            RootNode = new RootNode(this);
        }

        public ITextBuffer TextBuffer { get; }
        public ITextSnapshot TextSnapshot { get; private set; }
        public ArtifactCollection ArtifactCollection { get; }
        public RootNode RootNode { get; }

        /// <summary>Raised when the tree has been built over a new snapshot.</summary>
        public event EventHandler<EventArgs> UpdateCompleted;

        /// <summary>Raised when the artifacts have been found again.</summary>
        public event EventHandler<EventArgs> ArtifactsChanged;

        /// <summary>Raised when the document closes.</summary>
        public event EventHandler<EventArgs> Closing;

        public void Close()
        {
            Closing?.Invoke(this, EventArgs.Empty);
        }

        public void Build()
        {
            TextSnapshot = TextBuffer.CurrentSnapshot;
            ArtifactCollection.Build(new SnapshotTextProvider(TextSnapshot));
            ArtifactsChanged?.Invoke(this, EventArgs.Empty);
            UpdateCompleted?.Invoke(this, EventArgs.Empty);
        }

        private sealed class SnapshotTextProvider : ITextProvider, ITextSnapshotProvider
        {
            public SnapshotTextProvider(ITextSnapshot snapshot)
            {
                Snapshot = snapshot;
            }

            public ITextSnapshot Snapshot { get; }
            public int Length => Snapshot.Length;
            public char this[int position] => Snapshot[position];
            public string GetText(int position, int length) => Snapshot.GetText(position, length);
            public string GetText(ITextRange range) => Snapshot.GetText(range.Start, range.Length);
        }
    }
}
