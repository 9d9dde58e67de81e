/*
 * Keeps PHP code out of CSS, JavaScript and TypeScript buffers projected from an HTML buffer. When
 * such a buffer's mappings change, each mapping whose source range fully contains a PHP artifact
 * is split into the parts before and after it. The artifact's code in the projected text is
 * sanitized in place, and the result is applied back. The sanitized text must keep its length,
 * since the split mappings reuse the original projection offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.VisualStudio.Editor.Htmlx.Artifacts;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Html.Editor.Projection;
using Microsoft.WebTools.Languages.Html.Editor.Tree;
using Microsoft.WebTools.Languages.Shared.Text;

namespace Renvilia.VisualStudio.Editor.Htmlx.Handlers
{
    internal sealed class PhpBlockPatcher
    {
        readonly HtmlEditorTree _tree;
        readonly ProjectionBufferManager _manager;

        public static PhpBlockPatcher Create(HtmlEditorTree tree)
        {
            // Repeated Create calls on the same buffer return one patcher, so the event
            // subscription is made once.
            return tree.TextBuffer.Properties.GetOrCreateSingletonProperty(() => new PhpBlockPatcher(tree));
        }

        PhpBlockPatcher(HtmlEditorTree tree)
        {
            _tree = tree;

            _manager = ProjectionBufferManager.FromTextBuffer(tree.TextBuffer);
            // Without a projection buffer manager the patcher never subscribes and does nothing.
            if (_manager != null)
            {
                _manager.LanguageBufferCreated += Manager_LanguageBufferCreated;
            }
        }

        void Manager_LanguageBufferCreated(object sender, ProjectionBufferCreatedEventArgs e)
        {
            if (e.ContentType.IsOfType("css") || e.ContentType.IsOfType("JavaScript") || e.ContentType.IsOfType("TypeScript"))
            {
                e.ProjectionBuffer.MappingsChanged += ProjectionBuffer_MappingsChanged;
            }
        }

        /// <summary>
        /// Set while a patch is applied, so MappingsChanged raised during that time, such as by the
        /// SetTextAndMappings call inside it, is ignored.
        /// </summary>
        bool _recovering;

        void ProjectionBuffer_MappingsChanged(object sender, MappingsChangedEventArgs e)
        {
            if (e.Mappings.Count != 0 && !_recovering)
            {
                try
                {
                    _recovering = true;
                    TryRecoverOverlaps((LanguageProjectionBuffer)sender, e);
                }
                finally
                {
                    // Reset in finally so an exception from the length check cannot leave patching
                    // disabled.
                    _recovering = false;
                }
            }
        }

        /// <summary>
        /// Splits projection mappings around PHP artifacts and sanitizes the PHP code in the projected text.
        /// </summary>
        void TryRecoverOverlaps(LanguageProjectionBuffer projection, MappingsChangedEventArgs e)
        {
            var patched = false;
            var mappings = new List<ProjectionMapping>(e.Mappings);
            var text = e.Text;

            foreach (var artifact in _tree.ArtifactCollection.OfType<PhpArtifact>())
            {
                // Each artifact works on the list and text as already changed by earlier
                // artifacts; text passed by ref accumulates every sanitization.
                patched |= SplitByArtifact(mappings, artifact, ref text);
            }

            if (patched)
            {
                // Split mappings keep offsets computed against the original text, so a length
                // change would misplace them and is rejected.
                if (text.Length != e.Text.Length)
                {
                    throw new InvalidOperationException();
                }

                projection.SetTextAndMappings(text, mappings.ToArray());
            }
        }

        static bool SplitByArtifact(List<ProjectionMapping> mappings, PhpArtifact artifact, ref string text)
        {
            var patched = false;

            ITextRange artifactRange = artifact;
            // The index advances only when nothing is split; after a split, slot i holds a new
            // piece that is checked again, and since a piece ends at the artifact's start or
            // begins at its end, it cannot match again.
            for (int i = 0; i < mappings.Count;)
            {
                var ihe = mappings[i];
                // Zero-length artifacts are never split, and a mapping must contain the whole
                // artifact to match.
                if (artifactRange.Length > 0 &&
                    ihe.SourceRange.Start <= artifactRange.Start && ihe.SourceRange.End >= artifactRange.End)
                {
                    mappings.RemoveAt(i);
                    patched = true;

                    // For source 100..160 at projection 40 and an artifact at 120..130: leading is
                    // 20, trailing is 30, the pieces are source 100 (length 20) at 40 and source
                    // 130 (length 30) at 70, and sanitizing starts at projection 60.
                    var leading = artifactRange.Start - ihe.SourceRange.Start;
                    var trailing = ihe.SourceRange.End - artifactRange.End;

                    // unless the projection mapping is the artifact itself, keep the parts around it:
                    if (!ReferenceEquals(ihe.SourceRange, artifact))
                    {
                        // When the mapping's source range is the artifact object itself, it is
                        // dropped with no pieces; the leading piece uses Leading inclusion and the
                        // trailing piece keeps the original's trailing inclusion.
                        var j = i;
                        if (leading > 0)
                        {
                            mappings.Insert(j++, new ProjectionMapping(ihe.SourceRange.Start, ihe.ProjectionStart, leading, AdditionalContentInclusion.Leading));
                        }
                        if (trailing > 0)
                        {
                            var projectionOffset = (artifactRange.End - ihe.SourceRange.Start);
                            mappings.Insert(j++, new ProjectionMapping(artifactRange.End, ihe.ProjectionStart + projectionOffset, trailing, ihe.TrailingInclusion));
                        }
                    }

                    text = artifact.SanitizeCode(text, ihe.ProjectionStart + leading);
                }
                else
                {
                    i++;
                }
            }

            return patched;
        }
    }
}
