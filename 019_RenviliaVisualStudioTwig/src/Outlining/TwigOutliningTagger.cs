/*
 * Builds collapsible outlining regions for a Twig buffer. Each time the buffer's TwigAstProvider
 * raises AstChanged, the tagger clears its tag list. It rebuilds the list from the provider's raw
 * construct spans and from the parsed template tree, walking embedded templates, macros and blocks
 * recursively. It then raises TagsChanged over the whole snapshot. GetTags hands back that cached
 * list whatever spans are requested. Each region is a PhpBlockTag whose hover text is a dedented
 * preview of at most five lines.
 */
namespace Renvilia.VisualStudio.Twig.Outlining
{
    using Renvilia.PHP.Syntax.Ast;
    using Renvilia.VisualStudio.Shell;
    using Renvilia.VisualStudio.Twig.Code;
    using Microsoft.VisualStudio.Text;
    using Microsoft.VisualStudio.Text.Tagging;
    using Renvilia.Twig.Parser;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using global::PHP.VisualStudio.Language.Editor.Structure;

    /// <summary>
    /// Represents the outlines builder.
    /// </summary>
    internal sealed class TwigOutliningTagger : ITagger<IOutliningRegionTag>
    {
        /// <summary>
        /// Both the text and the snapshot used for every region come from this buffer.
        /// </summary>
        ITextBuffer _buffer;

        /// <summary>
        /// Only these four characters are trimmed from span text. This is narrower than
        /// Char.IsWhiteSpace, which IndexOfNonWhiteSpace uses.
        /// </summary>
        private static readonly char[] _whitespace = new char[] { ' ', '\t', '\n', '\r' };

        /// <summary>
        /// Ellipsis is the collapsed text of every region, and it also ends a preview that was cut
        /// after MaxLines lines.
        /// </summary>
        private const string Ellipsis = "...";
        private const int MaxLines = 5;

        TwigAstProvider _ast;
        /// <summary>
        /// GetTags returns this list object itself, so callers see it cleared and refilled on each
        /// AST change.
        /// </summary>
        List<TagSpan<PhpBlockTag>> _tags = new List<TagSpan<PhpBlockTag>>();

        /// <summary>
        /// The tag list stays empty until the provider first raises AstChanged.
        /// </summary>
        public TwigOutliningTagger(ITextBuffer buffer)
        {
            this._buffer = buffer;
            this._ast = TwigAstProvider.GetProvider(_buffer);
            this._ast.AstChanged += AstChanged;
        }

        void AstChanged(object sender, EventArgs e)
        {
            // The whole current snapshot text is taken once, and every span is checked against its
            // length before Substring.
            string text = _buffer.CurrentSnapshot.GetText();
            this._tags.Clear();
            // When OutliningConstructs is null, the raw constructs are skipped but the template
            // tree is still outlined.
            List<Span> spans = this._ast.OutliningConstructs ?.Constructs;
            if (spans != null)
            {
                foreach (Span span in spans)
                {
                    OutlineConstruct(span, text, this._tags);
                }
            }
            // Template is used without a null check, so the provider must have a template whenever
            // it raises AstChanged.
            OutlineTemplate(this._ast.Template, text, this._tags);
            // The event covers the whole buffer, from 0 to the snapshot length, because the whole
            // list was rebuilt.
            this.FireTagsChanged();
        }

        void FireTagsChanged()
        {
            GuardedOperations.RaiseEvent(this, this.TagsChanged, new SnapshotSpanEventArgs(new SnapshotSpan(_buffer.CurrentSnapshot, 0, _buffer.CurrentSnapshot.Length)));
        }

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        /// <summary>
        /// Returns the outlining regions.
        /// </summary>
        public IEnumerable<ITagSpan<IOutliningRegionTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            // The spans argument is ignored. The tags belong to the snapshot that was current at
            // the last rebuild.
            return this._tags;
        }

        /// <summary>
        /// Returns the index of the first non-whitespace character, or -1 for null or an
        /// all-whitespace string. For example, "  ab" gives 2.
        /// </summary>
        private static int IndexOfNonWhiteSpace(string data)
        {
            if (data == null)
            {
                return -1;
            }

            for (int i = 0; i < data.Length; i++)
            {
                if (!Char.IsWhiteSpace(data[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Builds the hover preview. It removes the smallest indent found among the first MaxLines
        /// lines, keeps those lines and always appends "\n", adding Ellipsis when there were more
        /// lines. For example, with lines indented 4, 6 and 4, toRemove becomes 4 and the lines
        /// keep indents of 0, 2 and 0. An empty or whitespace-only line among them yields -1, which
        /// is clamped to 0, so no indent is removed at all.
        /// </summary>
        private string ShortString(string txt)
        {
            string[] arr = txt.Split('\n');
            int toRemove = txt.Length;
            for (int i = 0; i < arr.Length && i < MaxLines; i++)
            {
                toRemove = Math.Min(Math.Max(0, IndexOfNonWhiteSpace(arr[i])), toRemove);
            }

            for (int i = 0; i < arr.Length && i < MaxLines; i++)
            {
                arr[i] = arr[i].Substring(toRemove);
            }

            return string.Join("\n", arr.Take(MaxLines)) + "\n" + ((arr.Length > MaxLines) ? Ellipsis : string.Empty);
        }

        /// <summary>
        /// Empty spans and spans past the end of the text add no region. Leading whitespace is
        /// trimmed only for the preview, while the region keeps the raw span.
        /// </summary>
        private void OutlineConstruct(Span position, string text, List<TagSpan<PhpBlockTag>> tags)
        {
            if (position.Length > 0 && position.End <= text.Length)
            {
                string txt = text.Substring(position.Start, position.Length).TrimStart(_whitespace);

                tags.Add(new TagSpan<PhpBlockTag>(
                    new SnapshotSpan(this._buffer.CurrentSnapshot, position),
                    new PhpBlockTag(
                            this._buffer.CurrentSnapshot, position, position,
                            false, // outlining region is always collapsible by IntelliSense
                            true, // deliberately, we need to mark collapsed by default
                            Ellipsis, ShortString(txt),
                            BlockTypes.inline
                        )));
            }
        }

        /// <summary>
        /// Regions are appended in the order embed, macros, blocks and then child templates
        /// recursively. The list is not sorted by position.
        /// </summary>
        private void OutlineTemplate(TwigTemplate template, string text, List<TagSpan<PhpBlockTag>> tags)
        {
            OutlineEmbed(template, text, tags);

            foreach (MethodDecl macro in template.Macros)
            {
                OutlineMacros(macro, text, tags);
            }

            foreach (MethodDecl block in template.Blocks)
            {
                OutlineBlocks(block, text, tags);
            }

            foreach (TwigTemplate child in template.EmbededTemplates)
            {
                OutlineTemplate(child, text, tags);
            }
        }

        /// <summary>
        /// Only an embedded template, meaning one with a parent, that has at least one block and a
        /// valid span within the text gets a region.
        /// </summary>
        private void OutlineEmbed(TwigTemplate template, string text, List<TagSpan<PhpBlockTag>> tags)
        {
            if (template.Position.IsValid == false)
            {
                return;
            }

            PHP.Text.Span position = template.Position;

            if (template.Parent == null || template.Blocks.Count == 0 || position.Length <= 0 || position.Start + position.Length > text.Length)
            {
                return;
            }

            // Trailing whitespace is trimmed so that the region ends at the last visible character
            // of the template.
            string txt = text.Substring(position.Start, position.Length).TrimEnd(_whitespace);

            // The region starts just after the first "%}", which keeps the opening tag visible.
            // For "{% embed 'a' %}..." at 200, IndexOf gives 13, so the offset is 15 and the
            // region starts at 215.
            int indexOfCloseBracket = txt.IndexOf("%}")+2;

            Span shiftedPosition = new Span(position.Start + indexOfCloseBracket, txt.Length - indexOfCloseBracket);

            tags.Add(new TagSpan<PhpBlockTag>(
                new SnapshotSpan(this._buffer.CurrentSnapshot, shiftedPosition),
                new PhpBlockTag(
                        this._buffer.CurrentSnapshot, shiftedPosition, shiftedPosition,
                        false, // outlining region is always collapsible by IntelliSense
                        true, // deliberately, we need to mark collapsed by default
                        Ellipsis, ShortString(txt),
                        BlockTypes.inline
                    )));
        }

        /// <summary>
        /// Works the same way as OutlineEmbed, but for each block span, with only the length and
        /// bounds checks.
        /// </summary>
        private void OutlineBlocks(MethodDecl block, string text, List<TagSpan<PhpBlockTag>> tags)
        {
            PHP.Text.Span position = block.Span;

            if (position.Length <= 0 || position.Start + position.Length > text.Length)
            {
                return;
            }

            string txt = text.Substring(position.Start, position.Length).TrimEnd(_whitespace);

            // For "{% block a %}" the close bracket is at 11, so the region starts 13 characters
            // into the block.
            int indexOfCloseBracket = txt.IndexOf("%}")+2;

            Span shiftedPosition = new Span(position.Start + indexOfCloseBracket, txt.Length - indexOfCloseBracket);

            tags.Add(new TagSpan<PhpBlockTag>(
                new SnapshotSpan(this._buffer.CurrentSnapshot, shiftedPosition),
                new PhpBlockTag(
                        this._buffer.CurrentSnapshot, shiftedPosition, shiftedPosition,
                        false, // outlining region is always collapsible by IntelliSense
                        true, // deliberately, we need to mark collapsed by default
                        Ellipsis, ShortString(txt),
                        BlockTypes.inline
                    )));
        }

        private void OutlineMacros(MethodDecl macro, string text, List<TagSpan<PhpBlockTag>> tags)
        {
            PHP.Text.Span position = macro.Span;
            PHP.Text.Span identifier = macro.Name.Span;

            // Both the macro span and the name span must be non-empty and lie within the text,
            // because both are cut with Substring.
            if (position.Length <= 0 || identifier.Length <= 0
                || position.Start + position.Length > text.Length || identifier.Start + identifier.Length > text.Length)
            {
                return;
            }

            // Trailing whitespace is trimmed so that only the text of the tag counts toward the
            // shift.
            string identifierText = text.Substring(identifier.Start, identifier.Length).TrimEnd(_whitespace);

            string txt = text.Substring(position.Start, position.Length).TrimEnd(_whitespace);

            // The parser gives the name the span of the whole opening tag, which starts with the
            // macro span, so the region starts right after its "%}": "{% macro foo() %}" at 100
            // starts the region at 117.
            Span shiftedPosition = new Span(position.Start + identifierText.Length, txt.Length - identifierText.Length);

            tags.Add(new TagSpan<PhpBlockTag>(
                new SnapshotSpan(this._buffer.CurrentSnapshot, shiftedPosition),
                new PhpBlockTag(
                        this._buffer.CurrentSnapshot, shiftedPosition, shiftedPosition,
                        false, // outlining region is always collapsible by IntelliSense
                        true, // deliberately, we need to mark collapsed by default
                        Ellipsis, ShortString(txt),
                        BlockTypes.inline
                    )));
        }
    }
}
