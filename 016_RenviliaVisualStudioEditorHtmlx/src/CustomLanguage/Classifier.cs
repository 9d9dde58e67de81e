/*
 * Classifies the text of a buffer using the ArtifactBlock array stored in the buffer's property
 * bag. GetClassificationSpans walks the blocks in order with a running offset, adding each block's
 * Prepend text, its own length and its Append text. Each artifact's position therefore depends on
 * all earlier blocks. For each artifact that intersects the requested span and names a
 * classification type, the method either colors the whole artifact or scans its text for
 * identifier-like words listed in the artifact's WordColors map. Classification type names are
 * resolved through the registry service passed to the constructor.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Editor.Language;
using Renvilia.VisualStudio.Editor.Htmlx.Artifacts;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;

namespace Renvilia.VisualStudio.Editor.Htmlx.CustomLanguage
{
    internal sealed class Classifier : IClassifier
    {
        private readonly ITextBuffer _buffer;
        private readonly IEditorClassifier _classifierProxy;

        private readonly IClassificationTypeRegistryService _registry;

        public Classifier(IEditorClassifier classifierProxy, ITextBuffer buffer, IClassificationTypeRegistryService registry)
        {
            _buffer = buffer;
            _registry = registry;
            _classifierProxy = classifierProxy;
        }

        #region IClassifier 

        /// <summary>
        /// Subscriptions are discarded, so this classifier never raises the event.
        /// </summary>
        public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged
        {
            add { /* ignored */ }
            remove { /* ignored */ }
        }

        /// <summary>
        /// A null name gives a null type, and callers add no span in that case.
        /// </summary>
        IClassificationType GetClassificationTypeFromFriendlyName(string name) => name != null ? _registry.GetClassificationType(name) : null;

        void AddClassification(List<ClassificationSpan> list)
        {
            
        }

        public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            var list = new List<ClassificationSpan>();

            // Without a stored, non-null block array, nothing is classified and an empty list is
            // returned.
            if (_buffer.Properties.TryGetProperty(typeof(ArtifactBlock[]), out ArtifactBlock[] blocks) && blocks != null)
            {
                // The offset is where the current block begins in the snapshot, including its
                // Prepend text.
                int offset = 0;
                foreach (var x in blocks)
                {
                    var prependLength = (x.Artifact.Prepend != null) ? x.Artifact.Prepend.Length : 0;
                    // The artifact's own text starts after its Prepend text: with offset 10 and a
                    // 3-character Prepend, a block of length 4 covers [13,17).
                    var artifactSpan = new Span(offset + prependLength, x.Length);

                    var wordcolors = x.Artifact.WordColors;
                    // Blocks with no classification type are skipped even if they have word
                    // colors. The intersection test uses the whole block, so the spans it emits
                    // can reach beyond the requested span.
                    if (span.IntersectsWith(artifactSpan) && !string.IsNullOrEmpty(x.Artifact.ClassificationType))
                    {
                        var text = span.Snapshot.GetText(artifactSpan);

                        if (wordcolors != null && wordcolors.Count != 0)
                        {
                            EditorWordColor whole;
                            wordcolors.TryGetValue("", out whole);

                            // An entry under the empty key colors the entire artifact only when it
                            // is the sole entry. If other entries exist, it is never matched,
                            // because scanned words are never empty.
                            if (whole != null && wordcolors.Count == 1)
                            {
                                var ct = GetClassificationTypeFromFriendlyName(whole.Type);
                                if (ct != null)
                                {
                                    list.Add(new ClassificationSpan(new SnapshotSpan(span.Snapshot, artifactSpan), ct));
                                }
                            }
                            else
                            {
                                EditorWordColor wordcolor;
                                int textStart = -1;
                                // A word starts at a letter or underscore and continues through
                                // letters, digits and underscores. For the text "9ab c1", the scan
                                // finds "ab" at 1 and "c1" at 4.
                                for (int i = 0; i < text.Length; i++)
                                {
                                    char ch = text[i];
                                    if (textStart < 0)
                                    {
                                        if (char.IsLetter(ch) || ch == '_')
                                        {
                                            textStart = i;
                                        }
                                    }
                                    else
                                    {
                                        if (!(char.IsLetterOrDigit(ch) || ch == '_'))
                                        {
                                            var word = text.Substring(textStart, i - textStart);
                                            if (wordcolors.TryGetValue(word, out wordcolor))
                                            {
                                                var ct = GetClassificationTypeFromFriendlyName(wordcolor.Type);
                                                if (ct != null)
                                                {
                                                    // Word positions are relative to the artifact text,
                                                    // so the block offset and Prepend length are added
                                                    // back.
                                                    list.Add(new ClassificationSpan(new SnapshotSpan(span.Snapshot, offset + prependLength + textStart, word.Length), ct));
                                                }
                                            }
                                            textStart = -1;
                                        }
                                    }
                                }

                                // A word that runs to the end of the artifact text has no
                                // terminating character inside the loop, so it is looked up here.
                                if (textStart >= 0)
                                {
                                    string word = text.Substring(textStart);
                                    if (wordcolors.TryGetValue(word, out wordcolor))
                                    {
                                        var ct = GetClassificationTypeFromFriendlyName(wordcolor.Type);
                                        if (ct != null)
                                        {
                                            list.Add(new ClassificationSpan(new SnapshotSpan(span.Snapshot, offset + prependLength + textStart, word.Length), ct));
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without word colors, the whole artifact takes the block's own
                            // classification type.
                            var ct = GetClassificationTypeFromFriendlyName(x.Artifact.ClassificationType);
                            if (ct != null)
                            {
                                list.Add(new ClassificationSpan(new SnapshotSpan(span.Snapshot, artifactSpan), ct));
                            }
                        }
                    }
                    
                    // The next block starts after this artifact and its Append text: an artifact
                    // ending at 17 with a 2-character Append moves the offset to 19.
                    offset = artifactSpan.End;
                    if (x.Artifact.Append != null) offset += x.Artifact.Append.Length;
                }
            }

            return list;
        }

        #endregion
    }
}
