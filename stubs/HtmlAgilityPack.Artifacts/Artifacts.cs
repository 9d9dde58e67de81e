// Stand-in: the artifact types of the HtmlAgilityPack build the HTML formatter uses; only the members
// that the parts call. An artifact is a range of a document that is not HTML (server code such as
// "<?php ... ?>"), found by an IArtifactProvider.
using System.Collections;
using System.Collections.Generic;

namespace HtmlAgilityPack.Artifacts
{
    public interface ITextRange
    {
        int Start { get; }
        int End { get; }
        int Length { get; }
    }

    public interface ITextProvider
    {
        int Length { get; }
        char this[int position] { get; }
        string GetText(ITextRange range);
    }

    public class TextRange : ITextRange
    {
        public TextRange(int start, int end)
        {
            Start = start;
            End = end;
        }

        public int Start { get; }
        public int End { get; }
        public int Length => End - Start;
    }

    public interface IArtifact : ITextRange
    {
        /// <summary>Length of the opening separator (e.g. "&lt;?php").</summary>
        int StartSeparatorLength { get; }

        /// <summary>Length of the closing separator (e.g. "?&gt;"), 0 where the artifact runs to the end.</summary>
        int EndSeparatorLength { get; }
    }

    public class Artifact : TextRange, IArtifact
    {
        public Artifact(int start, int end, int startSeparatorLength, int endSeparatorLength)
            : base(start, end)
        {
            StartSeparatorLength = startSeparatorLength;
            EndSeparatorLength = endSeparatorLength;
        }

        public int StartSeparatorLength { get; }
        public int EndSeparatorLength { get; }
    }

    public interface IArtifactProvider
    {
        void GetArtifacts(string text, ArtifactCollection artifactCollection);
    }

    /// <summary>
    /// The artifacts of one text, in document order once sorted.
    /// </summary>
    public class ArtifactCollection : IEnumerable<IArtifact>
    {
        private readonly List<IArtifact> _artifacts = new List<IArtifact>();
        private readonly IArtifactProvider _provider;

        public ArtifactCollection(IArtifactProvider provider)
        {
            _provider = provider;
        }

        /// <summary>Replaces the content with the artifacts the provider finds in <paramref name="text"/>.</summary>
        public void Fill(string text)
        {
            _artifacts.Clear();
            _provider?.GetArtifacts(text, this);
        }

        public void Add(IEnumerable<IArtifact> artifacts) => _artifacts.AddRange(artifacts);

        public void Sort() => _artifacts.Sort((a, b) => a.Start.CompareTo(b.Start));

        public IEnumerator<IArtifact> GetEnumerator() => _artifacts.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
