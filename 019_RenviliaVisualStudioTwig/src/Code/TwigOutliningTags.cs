/*
 * Builds collapsible outlining regions for Twig template buffers. TwigOutliningTags holds raw
 * spans together with the snapshot they were measured against. The tagger takes those spans, plus
 * the parsed template's embedded templates, macros and blocks, from the buffer's TwigAstProvider.
 * It maps each span into the current snapshot and emits a PhpBlockTag for every non-empty region.
 * Whenever the AST changes, the whole buffer is reported as changed, and GetTags rebuilds every
 * region no matter which spans were requested; the provider keeps one tagger per buffer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Renvilia.PHP.Nodes.Collections;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.Twig.Parser;
using Renvilia.VisualStudio.Shell;
using Renvilia.VisualStudio.Twig.Code;
using Renvilia.VisualStudio.Twig.Common;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.Editor.Structure;

namespace Renvilia.VisualStudio.Twig.Code
{
    /// <summary>
    /// Twig specific block tag creation.
    /// </summary>
    public class TwigOutliningTags
    {
        /// <summary>
        /// All tags represented by basic spans.
        /// </summary>
        public List<Span> Constructs => _constructs;
        /// <summary>
        /// Spans are plain offsets; they only make sense together with Version, from which
        /// consumers translate them into later snapshots.
        /// </summary>
        private List<Span> _constructs = new List<Span>();

        /// <summary>
        /// Original version.
        /// </summary>
        public ITextSnapshot Version => _version;
        private ITextSnapshot _version;

        /// <summary>
        /// .ctor.
        /// </summary>
        /// <param name="version">Version of text that the constructs belong to.</param>
        public TwigOutliningTags(ITextSnapshot version)
        {
            _version = version;
        }

        /// <summary>
        ///  Adds a new tag representing PHP code.
        /// </summary>
        /// <param name="pos"></param>
        public void AddConstruct(Span pos)
        {
            _constructs.Add(pos);
        }
    }

    /// <summary>
    /// Twig specific block tagging.
    /// </summary>
    internal sealed class TwigOutliningTagger : ITagger<IOutliningRegionTag>
    {
        ITextBuffer _buffer;

        private const string Ellipsis = "...";

        private const int MaxLines = 5;

        public TwigOutliningTagger(ITextBuffer buffer)
        {
            _buffer = buffer;
            // Subscribes once per tagger, and the provider caches one tagger per buffer, so each
            // buffer gets a single subscription.
            TwigAstProvider.GetProvider(_buffer).AstChanged += Ast_AstChanged;
        }

        void Ast_AstChanged(object sender, EventArgs e)
        {
            // Reports the full current snapshot, from 0 to its length, since a reparse can move or
            // remove any region.
            GuardedOperations.RaiseEvent(this, TagsChanged, new SnapshotSpanEventArgs(new SnapshotSpan(_buffer.CurrentSnapshot, new Span(0, _buffer.CurrentSnapshot.Length))));
        }

        #region ITagger events

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        #endregion

        /// <summary>
        /// Common template output formatting.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        internal static int IndexOfNonWhiteSpace(string data)
        {
            // Returns the first non-whitespace index, or -1 for null, empty or all-whitespace
            // input; for "  {%" it returns 2.
            if (data == null)
                return -1;

            for (int index = 0; index < data.Length; index++)
            {
                if (!Char.IsWhiteSpace(data[index]))
                    return index;
            }

            return -1;
        }

        /// <summary>
        /// Characters removed when trimming outlined text for the hover preview and region bounds.
        /// </summary>
        static readonly char[] _whitespace = { ' ', '\t', '\n', '\r' };
        /// <summary>
        /// Template output formatting.
        /// </summary>
        /// <param name="txt"></param>
        /// <returns></returns>
        private string ShortString(string txt)
        {
            // Strips the indentation shared by the first MaxLines lines, keeps only those lines,
            // then appends a newline, plus the ellipsis if there were more lines. Example: "
            // a\n      b" gives indents 4 and 6, so the common indent is 4 and the result is "a\n
            // b\n". A blank line among the first five turns -1 into 0 through Math.Max, which
            // drops the common indent to 0 so nothing is stripped.
            string[] arr = txt.Split('\n');

            int commonspace = txt.Length;
            for (int i = 0; i < arr.Length && i < TwigOutliningTagger.MaxLines; ++i)
                commonspace = Math.Min(Math.Max(0, TwigOutliningTagger.IndexOfNonWhiteSpace(arr[i])), commonspace);

            // commonspace never exceeds any of these lines' first non-whitespace index, so each
            // Substring stays within its line.
            for (int i = 0; i < arr.Length && i < TwigOutliningTagger.MaxLines; ++i)
                arr[i] = arr[i].Substring(commonspace);
            return string.Join("\n", arr.Take(TwigOutliningTagger.MaxLines)) + "\n"
                        + ((arr.Length > TwigOutliningTagger.MaxLines) ? Ellipsis : string.Empty);
        }

        #region ITagger members
        /// <summary>
        /// Search for new outling regions to tag.
        /// </summary>
        /// <param name="spans"></param>
        /// <returns></returns>
        public IEnumerable<ITagSpan<IOutliningRegionTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            // The requested spans are ignored; all regions are rebuilt from the provider's latest
            // results and the current text.
            var provider = TwigAstProvider.GetProvider(_buffer);
            string text = _buffer.CurrentSnapshot.GetText();

            List<TagSpan<PhpBlockTag>> tags = new List<TagSpan<PhpBlockTag>>();

            // OutliningConstructs may be null, in which case only the template's regions are
            // emitted.
            var constructs = provider.OutliningConstructs?.Constructs;
            if (constructs != null)
                foreach (var position in constructs)
                {
                    OutlineConstruct(position, provider.OutliningConstructs.Version, _buffer.CurrentSnapshot, text, tags);
                }

            OutlineTemplate(provider.Template, provider.TemplateVersion, _buffer.CurrentSnapshot, text, tags);

            return tags;
        }

        private void OutlineConstruct(Span position, ITextSnapshot before, ITextSnapshot after, string text, List<TagSpan<PhpBlockTag>> tags)
        {
            // Maps the span from the snapshot it was recorded against into the current one; spans
            // that shrink to length 0 are skipped.
            position = EngineUtils.InVersion(position, before.Version, after.Version);
            if (position.Length > 0)
            {
                // Leading whitespace is dropped only from the preview text; the region itself
                // keeps the mapped span.
                string span = text.Substring(position.Start, position.Length).TrimStart(_whitespace);

                tags.Add(new TagSpan<PhpBlockTag>(new SnapshotSpan(_buffer.CurrentSnapshot, position),
                    new PhpBlockTag(after, position, position, false, true, Ellipsis, ShortString(span), BlockTypes.Preprocessor, null)));
            }
        }

        private void OutlineTemplate(TwigTemplate template, ITextSnapshot before, ITextSnapshot after, string text, List<TagSpan<PhpBlockTag>> tags)
        {
            // Regions are added in a fixed order: the template's own embed region, then its
            // macros, then its blocks, then recursion into each embedded template, so nested
            // embeds get regions of their own.
            OutlineEmbed(template, before, after, text, tags);
            foreach (MethodDecl m in template.Macros)
                OutlineMacros(m, before, after, text, tags);
            foreach (MethodDecl m in template.Blocks)
                OutlineBlocks(m, before, after, text, tags);
            foreach (TwigTemplate t in template.EmbededTemplates)
                OutlineTemplate(t, before, after, text, tags);
        }

        private void OutlineEmbed(TwigTemplate template, ITextSnapshot before, ITextSnapshot after, string text, List<TagSpan<PhpBlockTag>> tags)
        {
            if (!template.Position.IsValid)
                return;

            Span e = EngineUtils.InVersion(template.Position, before.Version, after.Version);

            // Only templates that have a parent and define at least one block get a region, so the
            // root template never gets one here.
            if (template.Parent != null && template.Blocks.Count > 0 && e.Length > 0) //embed
            {
                string description = string.Format("template {0}", template.Suffix);
                string span = text.Substring(e.Start, e.Length).TrimEnd(_whitespace);
                // The region starts just past the first "%}", keeping the opening tag visible when
                // collapsed; for "{% embed 'a' %}x", IndexOf gives 13, so the offset is 15. The
                // length is measured on the trimmed text, so trailing whitespace stays outside the
                // region.
                int offset = span.IndexOf("%}") + 2;
                Span s = new Span(e.Start + offset, span.Length - offset);

                tags.Add(new TagSpan<PhpBlockTag>(new SnapshotSpan(_buffer.CurrentSnapshot, s),
                    new PhpBlockTag(after, s, s, false, true, Ellipsis, ShortString(span), BlockTypes.Preprocessor, null)));
            }
        }
        private void OutlineBlocks(MethodDecl block, ITextSnapshot before, ITextSnapshot after, string text, List<TagSpan<PhpBlockTag>> tags)
        {
            Span e = EngineUtils.InVersion(block.Span, before.Version, after.Version);

            if (e.Length > 0) //block
            {
                string description = string.Format("block {0}", block.Name.Name.Value);
                string span = text.Substring(e.Start, e.Length).TrimEnd(_whitespace);
                // Blocks use the same rule as embeds: the region begins after the opening tag's
                // "%}" and ends before trailing whitespace.
                int offset = span.IndexOf("%}") + 2;
                Span s = new Span(e.Start + offset, span.Length - offset);

                tags.Add(new TagSpan<PhpBlockTag>(new SnapshotSpan(_buffer.CurrentSnapshot, s),
                    new PhpBlockTag(after, s, s, false, true, Ellipsis, ShortString(span), BlockTypes.Preprocessor, null)));
            }
        }
        private void OutlineMacros(MethodDecl macro, ITextSnapshot before, ITextSnapshot after, string text, List<TagSpan<PhpBlockTag>> tags)
        {
            Span e = EngineUtils.InVersion(macro.Span, before.Version, after.Version);
            // The name span is mapped as well, and the macro is outlined only if both the body and
            // the name are non-empty after mapping.
            Span n = EngineUtils.InVersion(macro.Name.Span, before.Version, after.Version);

            if (e.Length > 0 && n.Length > 0) //macro
            {
                string description = string.Format("macro {0}", macro.Name.Name.Value);
                string name = text.Substring(n.Start, n.Length).TrimEnd(_whitespace);
                string span = text.Substring(e.Start, e.Length).TrimEnd(_whitespace);
                // The region is shifted from the macro start by the trimmed name's length; for
                // example, a 3-character name makes the region begin 3 characters into the macro
                // span.
                Span s = new Span(e.Start + name.Length, span.Length - name.Length);

                tags.Add(new TagSpan<PhpBlockTag>(new SnapshotSpan(_buffer.CurrentSnapshot, s),
                    new PhpBlockTag(after, s, s, false, true, Ellipsis, ShortString(span), BlockTypes.Preprocessor, null)));
            }
        }

        #endregion
    }

    [Export(typeof(ITaggerProvider))]
    [TagType(typeof(IOutliningRegionTag))]
    [ContentType("Twig Templates")]
    internal sealed class TwigOutliningTaggerProvider : ITaggerProvider
    {
        public ITagger<T> CreateTagger<T>(ITextBuffer buffer) where T : ITag
        {
            // One tagger is created per buffer and reused; the as cast yields null when T is not a
            // tag type this tagger produces.
            return buffer.Properties.GetOrCreateSingletonProperty<TwigOutliningTagger>(
                delegate { return new TwigOutliningTagger(buffer); }
            ) as ITagger<T>;
        }
    }
}
