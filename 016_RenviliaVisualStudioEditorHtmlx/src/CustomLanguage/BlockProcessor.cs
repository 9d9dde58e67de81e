using Renvilia.PHP.Editor.Extension;
using Renvilia.PHP.Editor.Language;
using Renvilia.PHP.Text;
using Renvilia.VisualStudio.Editor.Htmlx.Artifacts;
using Renvilia.VisualStudio.Editor.Htmlx.CustomLanguage;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Editor;
using Microsoft.WebTools.Languages.Html.Editor.Projection;
using Microsoft.WebTools.Languages.Html.Editor.Tree;
using Microsoft.WebTools.Languages.Shared.Text;
using Microsoft.WebTools.Languages.Shared.Editor.Services;
using Microsoft.VisualStudio.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Span = Renvilia.PHP.Text.Span;

namespace Renvilia.VisualStudio.Editor.Htmlx.CustomLanguage
{
    /// <summary>
    /// Processes custom language blocks.
    /// </summary>
    internal sealed class BlockProcessor
    {
        /// <summary>
        /// Text document.
        /// </summary>
        readonly ITextDocument _document;

        /// <summary>
        /// Custom language block processors.
        /// </summary>
        readonly IEditorBlocks[] _blockprocessors;

        /// <summary>
        /// Creates new block handler
        /// </summary>
        /// <param name="document">Text document. Cannot be <c>null</c>.</param>
        /// <param name="blockprocessors">Custom language block processors.</param>
        public BlockProcessor(ITextDocument document, IEditorBlocks[] blockprocessors)
        {
            // Only the document is required; a null processor array is accepted and yields no
            // blocks.
            if (document == null)
                throw new ArgumentNullException();

            _document = document;
            _blockprocessors = blockprocessors;
        }

        public IEnumerable<ArtifactBlock> GetBlocks(ITextSnapshot textSnapshot, IEnumerable<ITextRange> artifactCollection)
        {
            // Returned positions are in snapshot coordinates, not in those of the concatenated
            // text that was searched.
            return GetOtherArtifacts(textSnapshot, artifactCollection)
                .Select(artifact => new ArtifactBlock(artifact));
        }

        private IList<LanguageArtifact> GetOtherArtifacts(ITextSnapshot text, IEnumerable<ITextRange> artifactCollection)
        {
            if (text.Length == 0 || _blockprocessors == null || _blockprocessors.Length == 0)
            {
                // Nothing to search when the snapshot is empty or no processor exists; the
                // returned array is shared.
                return PHP.Syntax.EmptyArray<LanguageArtifact>.Instance;
            }

            var artifacts = new List<LanguageArtifact>();

            // text substring without existing artifacts
            List<Span> nonArtifactSpans = GetNonArtifactSpans(text.Length, artifactCollection);
            if (nonArtifactSpans.Count == 0)
            {
                return artifacts;
            }

            // content:
            var content = Substring(text, nonArtifactSpans);
            if (content.Length == 0)
            {
                return artifacts;
            }

            // get unprojected blocks :
            var blocks = _blockprocessors.SelectMany(b => b.GetBlocks(content)).ToList();    // returns EditorBlock

            // no blocks found :
            if (blocks == null || blocks.Count == 0)
            {
                return artifacts;
            }

            // project them, then create custom artifacts :
            int subcontentStart = 0;
            // Total length of excluded artifact text before the current span; adding it maps a
            // content offset back to the snapshot. With length 100 and one artifact [10,30), the
            // spans are [0,10) and [30,100), the gap is 0 then 20, and a block at content [5,15)
            // becomes ranges [5,10) and [30,35).
            int subcontentGap = 0;

            // sort blocks by their positions, just to make sure :
            blocks.Sort((a, b) => a.Start - b.Start);

            // Spans and blocks are walked together in start order, and a block crossing a span end
            // is split into one artifact per span it touches.
            for (int currentBlock = 0, currentSpan = 0; currentSpan < nonArtifactSpans.Count && currentBlock < blocks.Count; currentSpan++)
            {
                var span = nonArtifactSpans[currentSpan];

                // calculate gap between TextReader.Text[textStart - gap, textEnd - gap) and Text[textStart, textEnd)
                subcontentGap += span.Start - (currentSpan != 0 ? nonArtifactSpans[currentSpan - 1].End : 0);

                // subcontent = substring [start, end) :
                var subcontentStart2 = span.Start - subcontentGap;
                var subcontentEnd2 = subcontentStart2 + span.Length;

                // Blocks starting at or beyond this span's end are left for the next span.
                for (; currentBlock < blocks.Count && blocks[currentBlock].Start < subcontentEnd2; currentBlock++)
                {
                    var block = blocks[currentBlock];

                    // ignore blocks lying in areas, that are already processed by other block processors
                    if (block.Start >= subcontentStart)
                    {
                        #region create new artifact for current block

                        // editor block end :
                        int blockEnd = block.Start + block.Length;

                        // artifact start and end :
                        int artifactStart = Math.Max(block.Start, subcontentStart2);
                        // Clipping to the span keeps each piece clear of excluded text. Only the
                        // first piece of a split block keeps the prefix and only the last keeps
                        // the suffix; earlier pieces end with a line break.
                        int artifactEnd = Math.Min(blockEnd, subcontentEnd2);

                        // create artifact :
                        artifacts.Add(
                            new LanguageArtifact(
                                new TextRange(artifactStart + subcontentGap, artifactEnd - artifactStart), 0, 0)
                            {
                                Prepend = (artifactStart == block.Start) ? block.Prefix : null,
                                Append = (artifactEnd == blockEnd) ? block.Suffix : "\r\n",
                                ClassificationType = block.Language,
                            });

                        // proceed to next block
                        // shift subcontentStart
                        if (blockEnd > subcontentEnd2)
                        {
                            // The block index is not advanced, so the same block continues in the
                            // next span; subcontentStart moves only after its last piece.
                            break; // move to next text span
                        }
                        else
                        {
                            // Later blocks starting before this end overlap a block already taken
                            // and are skipped, so the earliest-starting block wins.
                            subcontentStart = blockEnd;
                        }

                        #endregion
                    }
                }
            }

            return artifacts;
        }

        /// <summary>
        /// Gets text spans that are not overlapping with any of artifacts in collection.
        /// </summary>
        /// <param name="textLength">Length of text in current snapshot.</param>
        /// <param name="artifacts">Artifacts which overlappings has to be removed.</param>
        /// <returns>List of spans with text.</returns>
        static List<Span> GetNonArtifactSpans(int textLength, IEnumerable<ITextRange> artifacts)
        {
            var spans = new List<Span>();
            var copyartifacts = new List<ITextRange>(artifacts);

            // Sorting a copy leaves the caller's collection untouched. With length 100 and
            // artifacts [10,30) and [50,60), the spans are [0,10), [30,50) and [60,100); an
            // artifact at offset 0 or touching another adds no empty span.
            copyartifacts.Sort((a, b) => a.Start - b.Start);
            int currentTextIndex = 0;

            foreach (var artifact in copyartifacts)
            {
                if (artifact.Start > currentTextIndex)
                {
                    spans.Add(Span.FromBounds(currentTextIndex, artifact.Start));
                }
                currentTextIndex = artifact.End;
            }

            if (currentTextIndex < textLength)
            {
                spans.Add(Span.FromBounds(currentTextIndex, textLength));
            }

            return spans;
        }

        static string Substring(ITextSnapshot text, List<Span> spans)
        {
            if (spans.Count == 0)
            {
                return string.Empty;
            }

            // spans.Count > 0
            var sb = new StringBuilder();

            for (int i = 0; i < spans.Count; i++)
            {
                var span = spans[i];
                // Pieces are joined with no separator, so content offsets map to snapshot offsets
                // only through the span gaps.
                sb.Append(text.GetText(span.Start, span.Length));
            }

            return sb.ToString();
        }
    }
}
