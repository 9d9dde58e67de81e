/*
 * Produces outlining and structure tags for a PHP buffer from its AST. When the AST changes to a
 * new text version, regions are enumerated on the thread pool and stored in a cache held in the
 * buffer properties. TagsChanged is then raised for the whole snapshot. Both GetTags interfaces
 * read that cache and translate regions to the requested snapshot. Outlining returns only
 * collapsible regions, while structure returns all of them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Editor.Structure;
using PHP.VisualStudio.Language.Nodes;

namespace PHP.VisualStudio.Language.Editor.Outlining
{
    internal sealed class BlocksFromAstTagger : ITagger<IOutliningRegionTag>, ITagger<IStructureTag>
    {
        /// <summary>
        /// Held as a singleton in the buffer properties, so every tagger created for the same
        /// buffer shares one cache.
        /// </summary>
        readonly RegionsCache _data;
        readonly ITextBuffer _buffer;
        readonly IAdvancedOptions _options;
        bool _disposed;

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        public BlocksFromAstTagger(ITextBuffer buffer)
        {
            ExceptionUtils.ThrowIfNull(buffer);
            _buffer = buffer;
            _data = buffer.Properties.GetOrCreateSingletonProperty(() => new RegionsCache());
            _options = OptionsService.GetOptions().AdvancedOptions;
            AstProvider.GetProvider(buffer).AstChanged += astprovider_AstChanged;
        }

        private void astprovider_AstChanged(object sender, EventArgs e)
        {
            var provider = (AstProvider)sender;
            // Skips recomputation when the cache already holds regions for this AST's text
            // version. The versions are compared by reference.
            if (provider.Ast.GetTextVersion() != _data.RegionsVersion)
                Task.Run(async () => await UpdateTagsAsync(provider.Ast));
        }

        private void RaiseTagsChanged()
        {
            var callback = TagsChanged;
            if (callback != null)
            {
                var snapshot = _buffer.CurrentSnapshot;
                // Covers the whole snapshot, so the editor queries every region again. For
                // example, a snapshot of length 1200 gives the span 0 to 1200.
                var span = new SnapshotSpan(snapshot, new Span(0, snapshot.Length));
                callback(this, new SnapshotSpanEventArgs(span));
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    AstProvider.GetProvider(_buffer).AstChanged -= astprovider_AstChanged;
                    // The factories store this tagger under its own type key, so removing it lets
                    // the next CreateTagger build a fresh instance. The shared RegionsCache
                    // property stays on the buffer.
                    _buffer.Properties.RemoveProperty(typeof(BlocksFromAstTagger));
                }

                _disposed = true;
            }
        }

        async Task UpdateTagsAsync(GlobalCode ast, System.Threading.CancellationToken cancellation = default)
        {
            var textver = ast.GetTextVersion();
            var regions = ast != null && textver != null
                ? OutliningHelper.EnumerateRegions(ast, _options)
                : null;

            if (cancellation.IsCancellationRequested)
                return;

            // SetTags accepts only a newer version, so a slower task that finishes late with an
            // older AST cannot overwrite newer regions.
            _data.SetTags(regions, textver);

            // This runs on the thread pool thread that performed the update, not on the UI thread.
            GuardedOperations.Call(this, RaiseTagsChanged);
        }

        public IEnumerable<ITagSpan<PhpBlockTag>> GetTags(NormalizedSnapshotSpanCollection spans, Func<PhpBlockTag, bool> predicate)
        {
            if (spans.Count != 0)
            {
                var snapshot = spans[0].Snapshot;
                var regions = _data.Regions;
                var version = _data.RegionsVersion;
                // Cached regions are used only when they were computed for the buffer of the
                // requested snapshot. Otherwise the result is empty.
                if (regions != null && version != null && version.TextBuffer == snapshot.TextBuffer)
                {
                    var advcfg = OptionsService.GetOptions().AdvancedOptions;

                    var result = new List<TagSpan<PhpBlockTag>>(regions.Count);
                    foreach (var region in regions)
                    {
                        if (predicate == null || predicate(region))
                        {
                            // Every matching region is returned, not only those that intersect the
                            // requested spans. EdgeInclusive tracking lets text typed at a
                            // region's edges extend that region.
                            var span = new TagSpan<PhpBlockTag>(region.OutlineSpan.TranslateTo(snapshot, SpanTrackingMode.EdgeInclusive), region);
                            result.Add(span);
                        }
                    }

                    return result;
                }
            }

            return ArrayUtils<TagSpan<PhpBlockTag>>.Empty;
        }

        #region _data

        /// <summary>
        /// The lock keeps Regions and RegionsVersion updated as one pair.
        /// </summary>
        sealed class RegionsCache
        {
            public List<PhpBlockTag> Regions { get; private set; }

            public ITextVersion RegionsVersion { get; private set; }

            public void SetTags(List<PhpBlockTag> tags, ITextVersion version)
            {
                ExceptionUtils.ThrowIfNull(version);
                lock (this)
                {
                    // Example: with version 5 stored, a call carrying version 4 is ignored and a
                    // call carrying version 6 replaces both values.
                    if (RegionsVersion == null || RegionsVersion.VersionNumber < version.VersionNumber)
                    {
                        Regions = tags;
                        RegionsVersion = version;
                    }
                }
            }
        }

        #endregion

        IEnumerable<ITagSpan<IOutliningRegionTag>> ITagger<IOutliningRegionTag>.GetTags(NormalizedSnapshotSpanCollection spans)
        {
            // Outlining gets only the regions marked collapsible.
            return this.GetTags(spans, r => r.IsCollapsible);
        }

        IEnumerable<ITagSpan<IStructureTag>> ITagger<IStructureTag>.GetTags(NormalizedSnapshotSpanCollection spans)
        {
            // A null predicate passes every region to the structure consumer.
            return this.GetTags(spans, null);
        }
    }
}
