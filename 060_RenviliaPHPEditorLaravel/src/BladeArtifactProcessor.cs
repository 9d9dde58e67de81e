/*
 * Turns the Blade blocks of an HTML document into artifacts that the HTML editor treats as
 * embedded code. GetArtifacts does nothing until Enabled is set; BladeBlockHandler sets it only
 * for files ending in ".blade.php". When enabled, it parses the whole text into blocks. Code
 * blocks become PHP artifacts wrapped in open and close tags. Use blocks become PHP use statements
 * when they can be projected. Any other block with a valid inner span becomes a generic "Blade"
 * code artifact.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Renvilia.PHP.Blade;
using Renvilia.PHP.Editor.Laravel.Code;
using Renvilia.PHP.Syntax;
using Renvilia.VisualStudio.Editor.Htmlx;
using Renvilia.VisualStudio.Editor.Htmlx.Artifacts;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Parser.Def;
using Microsoft.WebTools.Languages.Shared.Text;

namespace Renvilia.PHP.Editor.Laravel
{
    /// <summary>
    /// Also reports "{{" and "}}" as separators, plus the Blade comment separators while enabled.
    /// </summary>
    class BladeArtifactProcessor : IArtifactProcessor, ISensitiveFragmentSeparatorsInfo, ICommentSeparatorInfo
    {
        public bool IsReady => true;

        public string LeftSeparator => "{{";
        public string RightSeparator => "}}";
        /// <summary>
        /// While disabled, both comment separators are null, so Blade comment syntax is not
        /// reported.
        /// </summary>
        public string LeftCommentSeparator => Enabled ? "{{--" : null;
        public string RightCommentSeparator => Enabled ? "--}}" : null;

        /// <summary>
        /// Starts false, so a new processor yields no artifacts until
        /// BladeBlockHandler.EnsureBladeFile enables it.
        /// </summary>
        public bool Enabled { get; set; } = false;

        public void GetArtifacts(Microsoft.WebTools.Languages.Shared.Text.ITextProvider text, ArtifactCollection artifactCollection)
        {
            if (Enabled)
            {
                // Every call reparses the full text from offset zero; nothing is cached between
                // calls.
                var source = text.GetText_Workaround(0, text.Length);
                var blocks = new BladeBlockParser(source, null).ResolveBlocks().ToList();
                BlocksToArtifacts(artifactCollection, blocks, source);
            }
        }

        static void BlocksToArtifacts(ArtifactCollection artifactCollection, IList<BladeBlock> blocks, string source)
        {
            for (int i = 0; i < blocks.Count; i++)
            {
                var block = blocks[i];
                // A block with no valid inner span and no prefix or suffix has nothing to project,
                // so it is skipped.
                if (!block.InnerSpan.IsValid && string.IsNullOrEmpty(block.Prefix) && string.IsNullOrEmpty(block.Suffix))
                {
                    continue;
                }

                if (block.Classification == BladeBlockType.Code)
                {
                    int start = block.OuterSpan.Start;
                    // The inner span may run past the outer span, so the range is stretched to
                    // cover both; for outer 10..14 and inner 12..20, the range is 10..20 with
                    // offsets 2 and 0.
                    int end = block.InnerSpan.IsValid ? Math.Max(block.OuterSpan.End, block.InnerSpan.End) : block.OuterSpan.End;

                    var artifact = block.InnerSpan.IsValid
                        ? new PhpArtifact(new TextRange(start, end - start), block.InnerSpan.Start - start, end - block.InnerSpan.End)
                        : new PhpArtifact(block.OuterSpan.ToTextRange(), block.OuterSpan.Length);
                    // The prefix and suffix turn the block into a full PHP statement, so an
                    // expression such as a variable becomes a statement ending in a semicolon.
                    artifact.Prepend = "<?php\n" + block.Prefix;
                    artifact.Append = block.Suffix + ";\n?>\n";
                    artifactCollection.Add(artifact);
                }
                else if (block.Classification == BladeBlockType.Use)
                {
                    // If projection fails, control falls through and the block is added as a
                    // generic Blade artifact below.
                    if (block.InnerSpan.IsValid && BladeBlockProjectionHelper.TryProjectUseBlock(source, block, out var qualifiedName, out var alias))
                    {
                        // The range covers the outer span and any inner overrun, and the offsets
                        // mark where the qualified name sits inside that range.
                        var range = TextRange.FromBounds(block.OuterSpan.Start, Math.Max(block.OuterSpan.End, block.InnerSpan.End));
                        var artifact = new PhpArtifact(range, qualifiedName.Span.Start - range.Start, range.End - qualifiedName.Span.End);
                        artifact.Prepend = $"<?php use {QualifiedName.Separator}";
                        if (alias.HasValue)
                        {
                            artifact.Append = " as " + alias.Name.Value;
                        }

                        artifact.Append += "; ?>\n";
                        artifactCollection.Add(artifact);
                        // Skips the generic artifact below, so a projected use block is added only
                        // once.
                        continue;
                    }
                }

                if (block.InnerSpan.IsValid)
                {
                    // The whole outer span is treated as code under the name "Blade", with only
                    // the left separator counted as extra content.
                    artifactCollection.Add(new Artifact(ArtifactTreatAs.Code, block.OuterSpan.ToTextRange(), block.OuterSpan.Length, 0, "Blade", AdditionalContentInclusion.LeftSeparator, true));
                }
            }
        }
    }

    /// <summary>
    /// Each request gets a fresh, disabled processor for HTML content.
    /// </summary>
    [Export(typeof(IArtifactProcessorProvider))]
    [ContentType("HTML")]
    class BladeArtifactProcessorProvider : IArtifactProcessorProvider
    {
        public IArtifactProcessor GetProcessor()
        {
            return new BladeArtifactProcessor();
        }
    }
}
