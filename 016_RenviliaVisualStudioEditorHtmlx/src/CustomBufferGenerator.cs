/*
 * Generates the projection text for one contained language from the HTML editor's code artifacts
 * of that content type. Each artifact contributes an opening separator, its inner text and a
 * closing separator. A mapping ties the artifact's inner range in the HTML snapshot to its offset
 * in the generated text. Separators passed to the constructor are used when non-empty; otherwise
 * each artifact's own separator text is copied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Common;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Generators;
using Microsoft.WebTools.Languages.Html.Editor.Projection;
using Microsoft.WebTools.Languages.Html.Editor.Tree;
using Microsoft.WebTools.Languages.Html.Artifacts;

namespace Renvilia.VisualStudio.Editor.Htmlx
{
    /// <summary>
    /// Generate a projection buffer for use by a single contained language.  The projection buffer
    /// will reflect all code-content for the given language.
    /// </summary>
    public sealed class CustomBufferGenerator : BufferGenerator
    {
        private string _openSeparator = string.Empty;
        private string _closeSeparator = string.Empty;
        public CustomBufferGenerator(
            HtmlEditorTree editorTree,
            LanguageBlockCollection languageBlocks,
            IContentType contentType,
            string openSeparator,
             string closeSeparator) : base(editorTree, languageBlocks, contentType)
        {
            _openSeparator = openSeparator;
            _closeSeparator = closeSeparator;
        }

        private string BeginExternalSource => _openSeparator;
        private string EndExternalSource => _closeSeparator;

        public override void UpdateBuffer(bool forceRegeneration)
        {
            base.UpdateBuffer(forceRegeneration);
        }

        protected override void RegenerateBuffer()
        {
            // Attempt to locate the projection buffer.  If it couldn't be
            // found, bail out.
            if (!EnsureProjectionBuffer())
            {
                // Nothing is generated when no projection buffer is available.
                return;
            }

            // The leading space shifts every generated offset by one. For example, separator "{"
            // and inner text "x" at snapshot offset 10 produce " {x}" with mapping (10, 2, 1).
            StringBuilder sb = new StringBuilder(" ");
            List<ProjectionMapping> mappings = new List<ProjectionMapping>();
            var ac = EditorTree.RootNode.Tree.ArtifactCollection;
            var ss = EditorTree.TextSnapshot;

            var scripts = ac.Where(a => a.ClassificationType.Equals(base.ContentType.TypeName, StringComparison.Ordinal)).ToArray();

            foreach (var content in scripts)
            {
                // Skips artifacts that start or end outside the current snapshot, and any whose
                // TreatAs is not Code.
                if (content.Start >= 0 && content.Start < ss.Length && content.End <= ss.Length && content.TreatAs == ArtifactTreatAs.Code)
                {
                    _ = sb.Append(string.IsNullOrEmpty(_openSeparator) ? ss.GetText(content.LeftSeparator.Start, content.LeftSeparator.Length) : _openSeparator);
                    // Recorded after the opening separator, so the mapping covers only the inner
                    // text.
                    int lastSourceIndex = sb.Length;
                    _ = sb.Append(ss.GetText(content.InnerRange.Start, content.InnerRange.Length));
                    _ = sb.Append(string.IsNullOrEmpty(_closeSeparator) ? ss.GetText(content.RightSeparator.Start, content.RightSeparator.Length) : _closeSeparator);
                    ProjectionMapping pm = new ProjectionMapping(
                        content.InnerRange.Start,
                        lastSourceIndex,
                        content.InnerRange.Length,
                        content.ContentInclusion);

                    mappings.Add(pm);
                }
            }
            // With no qualifying artifacts, the buffer gets a single zero-length mapping at offset
            // 0 alongside the lone space.
            if (mappings.Count == 0)
            {
                mappings.Add(new ProjectionMapping(0, 0, 0));
            }
            // replace the buffer contents.
            ProjectionBuffer.SetTextAndMappings(sb.ToString(), mappings.ToArray());
        }
    }
}
