// Stand-in: the artifacts of the web tools' HTML library (ranges of a document that hold server code,
// e.g. "<?php ... ?>"); only the members that the parts call.
using System.Linq;
using Microsoft.WebTools.Languages.Shared.Text;

namespace Microsoft.WebTools.Languages.Html.Artifacts
{
    /// <summary>How the HTML parser sees an artifact.</summary>
    public enum ArtifactTreatAs
    {
        Text,
        Code,
        Comment,
    }

    public interface IArtifact : ITextRange
    {
        ITextRange InnerRange { get; }
        ITextRange LeftSeparator { get; }
        ITextRange RightSeparator { get; }
        string ClassificationType { get; }
        ArtifactTreatAs TreatAs { get; }
        AdditionalContentInclusion ContentInclusion { get; }
        bool Contains(int position);
    }

    /// <summary>
    /// A range of server code: the left separator, the inner code and the right separator.
    /// </summary>
    public class Artifact : TextRange, IArtifact
    {
        private readonly int _leftLength;
        private readonly int _rightLength;

        public Artifact(ArtifactTreatAs treatAs, ITextRange range, int leftSeparatorLength, int rightSeparatorLength,
            string classificationType, AdditionalContentInclusion contentInclusion, bool isClosed)
            : base(range.Start, range.Length)
        {
            TreatAs = treatAs;
            _leftLength = leftSeparatorLength;
            _rightLength = rightSeparatorLength;
            ClassificationType = classificationType;
            ContentInclusion = contentInclusion;
        }

        public ArtifactTreatAs TreatAs { get; }
        public string ClassificationType { get; set; }
        public AdditionalContentInclusion ContentInclusion { get; }

        public ITextRange LeftSeparator => new TextRange(Start, System.Math.Min(_leftLength, Length));
        public ITextRange RightSeparator => new TextRange(End - System.Math.Min(_rightLength, Length - LeftSeparator.Length), System.Math.Min(_rightLength, Length - LeftSeparator.Length));
        public ITextRange InnerRange => TextRange.FromBounds(LeftSeparator.End, RightSeparator.Start);

        /// <summary>Whether <paramref name="position"/> lies in the artifact; its end counts where edits after it belong to it.</summary>
        public bool Contains(int position) =>
            position >= Start && (position < End || (position == End && (ContentInclusion & (AdditionalContentInclusion.After | AdditionalContentInclusion.Outside)) != 0));
    }

    public interface IArtifactProcessor
    {
        bool IsReady { get; }
        void GetArtifacts(ITextProvider text, ArtifactCollection artifactCollection);
    }

    public interface IArtifactProcessorProvider
    {
        IArtifactProcessor GetProcessor();
    }

    /// <summary>
    /// The artifacts of a document, in order, with the processors that find them.
    /// </summary>
    public class ArtifactCollection : TextRangeCollection<IArtifact>
    {
        public ArtifactCollection(IArtifactProcessor artifactProcessor)
        {
            ArtifactProcessors = artifactProcessor != null ? new[] { artifactProcessor } : new IArtifactProcessor[0];
        }

        public ArtifactCollection(System.Collections.Generic.IEnumerable<IArtifactProcessor> artifactProcessors)
        {
            ArtifactProcessors = artifactProcessors.Where(p => p != null).ToArray();
        }

        public IArtifactProcessor[] ArtifactProcessors { get; private set; }

        /// <summary>Replaces the artifacts with those the processors find in <paramref name="text"/>.</summary>
        public void Build(ITextProvider text)
        {
            Clear();
            foreach (var processor in ArtifactProcessors.Where(p => p.IsReady))
            {
                processor.GetArtifacts(text, this);
            }
            Sort();
        }

        /// <summary>
        /// Index of the artifact holding <paramref name="position"/>, or -1; with <paramref name="inclusion"/>
        /// its end counts too where the artifact takes edits after it.
        /// </summary>
        public int GetItemContainingUsingInclusion(int position, bool inclusion)
        {
            int index = GetFirstItemAfterOrAtPosition(position);
            if (index < 0)
            {
                index = Count - 1;
            }
            for (int i = System.Math.Max(0, index - 1); i <= index && i < Count; i++)
            {
                var item = this[i];
                if (inclusion ? item.Contains(position) : position >= item.Start && position < item.End)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Whether replacing <paramref name="oldLength"/> characters at <paramref name="start"/> by
        /// <paramref name="newLength"/> may change which artifacts there are (so they must be found again):
        /// true where the edit touches a separator or crosses an artifact's bounds.
        /// </summary>
        public virtual bool IsDestructiveChange(int start, int oldLength, int newLength, ITextProvider oldText, ITextProvider newText)
        {
            int end = start + oldLength;
            foreach (var artifact in this)
            {
                if (end < artifact.Start || start > artifact.End)
                {
                    continue;
                }
                bool inside = start >= artifact.InnerRange.Start && end <= artifact.InnerRange.End;
                if (!inside)
                {
                    return true;
                }
            }
            return false;
        }
    }
}

namespace Microsoft.WebTools.Languages.Html.Parser.Def
{
    /// <summary>The separators that open and close server code in HTML.</summary>
    public interface ISensitiveFragmentSeparatorsInfo
    {
        string LeftSeparator { get; }
        string RightSeparator { get; }
    }

    /// <summary>The separators of comments inside server code.</summary>
    public interface ICommentSeparatorInfo
    {
        string LeftCommentSeparator { get; }
        string RightCommentSeparator { get; }
    }
}
