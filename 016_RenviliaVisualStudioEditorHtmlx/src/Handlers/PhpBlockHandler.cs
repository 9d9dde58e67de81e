/*
 * Builds the PHP projection of an HTML editor tree. The handler turns every PhpArtifact in the
 * tree's artifact collection, plus any ExtraBlocks, into language blocks sorted by position. A
 * dirty flag marks when that list is stale: a new tree, changed artifacts, a removed artifact
 * block or a newly assigned ExtraBlocks list sets it, and UpdateBuffer rebuilds the list when it
 * is set before the base class regenerates. PhpBufferGenerator then writes each artifact block's
 * Prepend text, source text and Append text into one string, with one source-to-projection mapping
 * per block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.VisualStudio.Editor.Htmlx.Artifacts;
using Renvilia.VisualStudio.Editor.Htmlx.ContainedLanguage;
using Microsoft.VisualStudio.Text;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Common;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Generators;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Handlers;
using Microsoft.WebTools.Languages.Html.Editor.ContentType;
using Microsoft.WebTools.Languages.Html.Editor.Projection;
using Microsoft.WebTools.Languages.Html.Editor.Tree;
using Microsoft.WebTools.Languages.Shared.Text;

namespace Renvilia.VisualStudio.Editor.Htmlx.Handlers
{
    internal sealed class PhpBlockHandler : LanguageBlockHandler
    {
        readonly ITextDocument _document;

        public PhpBlockHandler(HtmlEditorTree editorTree)
            : base(editorTree, ContentTypeManager.GetContentType("Phalanger"))
        {
            // If the buffer has no ITextDocument property, _document stays null and
            // EnsureProcessorDocument never assigns it.
            editorTree.TextBuffer.Properties.TryGetProperty(typeof(ITextDocument), out this._document);

            this.LanguageBlocks.BlockRemoved += LanguageBlocks_BlockRemoved;
            // The trigger gets the HTML buffer and the PHP open and close tag forms, including
            // "<?php" followed by a space, tab, carriage return or newline; its Changed event is
            // handled by rebuilding the tree.
            this._triggerchange = new global::PHP.VisualStudio.Language.Editor.TriggerChangedEvent(
                editorTree.TextBuffer,
                new[] { "<?", "<?=", "<?php ", "<?php\t", "<?php\r", "<?php\n", "?>" });
            _triggerchange.Changed += _triggerchange_Changed;
        }

        void _triggerchange_Changed(object sender, TextContentChangedEventArgs e)
        {
            // EditorTree may already be null here, in which case no rebuild happens.
            EditorTree?.Build();
        }

        private readonly global::PHP.VisualStudio.Language.Editor.TriggerChangedEvent _triggerchange;
        /// <summary>
        /// Starts true so that the first UpdateBuffer builds the block list.
        /// </summary>
        private bool _dirty = true;

        private List<LanguageBlock> _extraBlocks;

        /// <summary>
        /// PHP blocks that another handler found (a custom block reported as PHP); projected with
        /// the PHP artifacts.
        /// </summary>
        public List<LanguageBlock> ExtraBlocks
        {
            get => _extraBlocks;
            set
            {
                _extraBlocks = value;
                // Assigning always marks the list stale, even the same list or null; adding to the
                // existing list in place does not, so callers must reassign it to have the change
                // picked up.
                _dirty = true;
            }
        }

        void LanguageBlocks_BlockRemoved(object sender, LanguageBlockCollectionEventArgs e)
        {
            // Removing a block of any type other than ArtifactBlock leaves the flag unchanged.
            if (e.LanguageBlock is ArtifactBlock)
            {
                _dirty = true;
            }
        }

        /// <summary>
        /// Ensures <see cref="ITextDocument"/> reference is set in case <see cref="PhpLanguageArtifactProcessor"/>
        /// was already executed within <see cref="HtmlEditorTree"/>.
        /// </summary>
        void EnsureProcessorDocument()
        {
            if (EditorTree == null)
            {
                return;
            }

            // If the tree's first PhpLanguageArtifactProcessor holds a different document than
            // this buffer's, it is given this one and the tree is rebuilt. On a later call the
            // documents already match, so the rebuild does not repeat.
            var processor = EditorTree.ArtifactCollection.ArtifactProcessors.OfType<PhpLanguageArtifactProcessor>().FirstOrDefault();
            if (processor != null && _document != null && processor.TextDocument != _document)
            {
                processor.TextDocument = _document;
                EditorTree.Build();
            }
        }

        /// <summary>
        /// Goes through the artifact collection (every time) and assigns
        /// all <see cref="PhpArtifact"/> artifacts to language blocks.
        /// Therefore <see cref="ProjectionMapping"/> ranges are composed correctly.
        /// </summary>
        protected override void BuildLanguageBlockCollection()
        {
            var artifacts = EditorTree.ArtifactCollection;
            var blocks = LanguageBlocks;

            // The collection is rebuilt from scratch on every call instead of being patched.
            blocks.Clear();

            foreach (var artifact in artifacts)
            {
                if (artifact is PhpArtifact phpartifact)
                {
                    blocks.AddBlock(new ArtifactBlock(phpartifact));
                }
            }

            if (_extraBlocks != null)
            {
                foreach (var block in _extraBlocks)
                {
                    blocks.AddBlock(block);
                }
            }

            // Extra blocks are added after all artifact blocks and may lie anywhere in the
            // document, so sorting restores source order for the generator.
            blocks.SortByPosition();
            _dirty = false;
        }

        protected override void OnNewTree(object sender, EventArgs e)
        {
            _dirty = true;
        }

        protected override void OnArtifactsChanged(object sender, EventArgs e)
        {
            EnsureProcessorDocument();
            _dirty = true;
        }

        public override void UpdateBuffer(bool force)
        {
            if (_dirty)
            {
                BuildLanguageBlockCollection();
            }

            // The base class regenerates from the block list just rebuilt when it was stale.
            base.UpdateBuffer(force);
        }

        protected override BufferGenerator CreateBufferGenerator()
        {
            return new PhpBufferGenerator(
                this.EditorTree,
                this.LanguageBlocks,
                this.ContentType);
        }
    }

    /// <summary>
    /// Generator of language buffer content, contains language blocks and inserts special text between them.
    /// </summary>
    class PhpBufferGenerator : BufferGenerator
    {
        public PhpBufferGenerator(HtmlEditorTree editorTree, LanguageBlockCollection languageBlocks, Microsoft.VisualStudio.Utilities.IContentType contentType)
            : base(editorTree, languageBlocks, contentType)
        {
        }

        protected override void RegenerateBuffer()
        {
            // Without a projection buffer nothing is generated or attached.
            if (!EnsureProjectionBuffer())
            {
                return;
            }

            // Only ArtifactBlock entries take part in the generated text and mappings; other block
            // types in the collection are not written.
            var artifactBlocks = LanguageBlocks.OfType<ArtifactBlock>().ToArray();
            PopulateLanguageBuffer(artifactBlocks);
            if (ContentType.IsOfType("Phalanger") && EditorTree != null)
            {
                // Only for the Phalanger content type is the projection buffer attached to the
                // HTML buffer through HostAdapter.
                HostAdapter.ForBuffer(EditorTree.TextBuffer, ProjectionBuffer.IProjectionBuffer);
            }
        }

        /// <summary>
        /// Populates the language buffer with text from the HTML buffer.
        /// </summary>
        void PopulateLanguageBuffer(ArtifactBlock[] blocks)
        {
            var projection = ProjectionBuffer;
            // mappings[i] always describes blocks[i], so the two arrays share indexes.
            var mappings = new ProjectionMapping[blocks.Length];
            var codebuilder = Renvilia.PHP.DocComments.ObjectPool.StringBuilderPool.Allocate();
            // One snapshot is read for the whole loop, so every range is taken from the same text
            // version.
            var text = EditorTree.TextSnapshot; // text to project from

            for (int i = 0; i < blocks.Length; i++)
            {
                var blk = blocks[i];
                codebuilder.Append(blk.Artifact.Prepend);

                // The offset is taken after Prepend so the mapping points at the copied source
                // text, not the prefix: 20 characters already built plus a 6-character Prepend
                // gives offset 26.
                var projectionOffset = codebuilder.Length;

                // append code
                var projectedrange = blk.Artifact.IncludeSeparatorsInProjection
                    ? (ITextRange)blk.Artifact
                    : blk.Artifact.InnerRange;

                // A negative length or a range past the snapshot's end copies no text and yields a
                // zero-length mapping, while Prepend and Append are still written so the block
                // keeps its place.
                var fits = projectedrange.Length >= 0 && projectedrange.End <= text.Length;
                if (fits)
                {
                    // append
                    codebuilder.Append(text.GetText(projectedrange.Start, projectedrange.Length));
                }

                codebuilder.Append(blk.Artifact.Append);

                // Map location mapping [source range] => [projection range]
                mappings[i] = new ProjectionMapping(projectedrange.Start, projectionOffset, fits ? projectedrange.Length : 0, blk.ContentInclusion);
            }

            // index to artifact corresponding to the <?php #n part of buffer
            ((Microsoft.WebTools.Languages.Html.Editor.Projection.ProjectionBuffer)projection).IProjectionBuffer.Properties[typeof(ArtifactBlock[])] = blocks;

            // GetStringAndFree returns the builder to its pool, so it must not be used afterwards;
            // the block array stored just before lets consumers find the artifact behind each
            // mapping by its index.
            projection.SetTextAndMappings(Renvilia.PHP.DocComments.ObjectPool.StringBuilderPool.GetStringAndFree(codebuilder), mappings);
        }
    }
}
