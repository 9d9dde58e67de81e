/*
 * Collects the HTML editor artifacts whose classification name equals this handler's content type
 * into language blocks. It passes those blocks, with the configured left and right separators, to
 * a CustomBufferGenerator. A dirty flag is set when artifacts change and cleared after a rebuild;
 * it decides whether UpdateBuffer rebuilds the blocks and regenerates the buffer.
 */
using System;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Common;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Generators;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Handlers;
using Microsoft.WebTools.Languages.Html.Editor.ContentType;
using Microsoft.WebTools.Languages.Html.Editor.Tree;

namespace Renvilia.VisualStudio.Editor.Htmlx
{
    public class CustomBlockHandler : LanguageBlockHandler
    {
        private readonly string _leftSeparator;
        private readonly string _rightSeparator;
        /// <summary>
        /// Starts true so that the first UpdateBuffer call builds the blocks.
        /// </summary>
        private bool _dirty = true;

        public CustomBlockHandler(HtmlEditorTree editorTree, string contentType, string leftSeparator, string rightSeparator)
            : base(editorTree, ContentTypeManager.GetContentType(contentType))
        {
            _leftSeparator = leftSeparator;
            _rightSeparator = rightSeparator;
        }

        protected override void BuildLanguageBlockCollection()
        {
            var artifactCollection = EditorTree.ArtifactCollection;
            var languageBlockCollection = LanguageBlocks;

            // Blocks are rebuilt from scratch on every call rather than patched.
            languageBlockCollection.Clear();

            //  Iterate through all of the artifacts...
            foreach (var artifact in artifactCollection)
            {
                //  If the artifact is of the given content type...
                if (artifact.ClassificationType.Equals(ContentType.TypeName, StringComparison.Ordinal))
                {
                    //  Create a language block and add it to the collection
                    //  of blocks.
                    var lb = new LanguageBlock(artifact);
                    languageBlockCollection.AddBlock(lb);
                }
            }

            // Artifacts are added in collection order; sorting keeps the blocks ordered by
            // position.
            languageBlockCollection.SortByPosition();
            _dirty = false;
        }

        protected override void OnArtifactsChanged(object sender, EventArgs e)
        {
            // Only marks the blocks stale; the rebuild waits for the next UpdateBuffer.
            _dirty = true;
            base.OnArtifactsChanged(sender, e);
        }

        protected override BufferGenerator CreateBufferGenerator()
        {
            return new CustomBufferGenerator(EditorTree, LanguageBlocks, ContentType, _leftSeparator, _rightSeparator);
        }

        public override void UpdateBuffer(bool force)
        {
            // When nothing has changed, the base update is skipped even if force is true.
            if (_dirty)
            {
                BuildLanguageBlockCollection();

                base.UpdateBuffer(force);
            }
        }
    }
}
