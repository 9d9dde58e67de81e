/*
 * Finds blocks of other languages in the parts of an htmlx buffer outside PHP artifacts and turns
 * them into language blocks for the HTML editor's projection. Each language provider may supply a
 * block processor, and BlockProcessor runs them over the uncovered text.
 * BuildLanguageBlockCollection then routes the results: "php" blocks go to
 * PhpBlockHandler.ExtraBlocks, and other non-HTML blocks get word colors and join this handler's
 * collection. Buffer changes reported by TriggerChangedEvent rebuild the blocks and refresh the
 * projected buffer, but only after the hosting window frame has been checked once. A lock-guarded
 * cache holds word colors for each classification type.
 */
using Renvilia.PHP.Editor.Extension;
using Renvilia.PHP.Editor.Language;
using Renvilia.PHP.Text;
using Renvilia.VisualStudio.Editor.Htmlx.Artifacts;
using Renvilia.VisualStudio.Editor.Htmlx.ContainedLanguage;
using Renvilia.VisualStudio.Editor.Htmlx.CustomLanguage;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Common;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Generators;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Handlers;
using Microsoft.WebTools.Languages.Html.Editor.Tree;
using Microsoft.WebTools.Languages.Shared.Text;
using Microsoft.WebTools.Languages.Shared.Editor.Services;
using Microsoft.WebTools.Languages.Shared.Editor.Tasks;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.Editor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.VisualStudio.Editor.Htmlx.Handlers
{
    /// <summary>
    /// Handler for other language blocks detection inside htmlx.
    /// </summary>
    internal sealed class OtherBlockHandler : LanguageBlockHandler, IDisposable
    {
        /// <summary>
        /// Maps a classification type to a word-to-color lookup. GetEditorColors fills it lazily,
        /// and UpdateColors and Dispose empty it.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, EditorWordColor>> _cachedColors = new Dictionary<string, Dictionary<string, EditorWordColor>>(1);

        /// <summary>
        /// Block handler for PHP blocks.
        /// We will append additional blocks to <see cref="PhpBlockHandler.ExtraBlocks"/>.
        /// </summary>
        private readonly PhpBlockHandler _phpblocks;

        private readonly IEnumerable<IEditorLanguageProvider> _providers;
        private bool _disposed;
        private readonly IEditorBlocks[] _blockProcessors;   // detection of languages inside html blocks
        private readonly ITextDocument _document;
        private readonly BlockProcessor _blockProcessor;
        /// <summary>
        /// Starts true so the first OnNewTree builds the collection. BuildLanguageBlockCollection
        /// clears it, so later OnNewTree calls skip the rebuild and depend on trigger-driven
        /// updates.
        /// </summary>
        private bool _dirty = true;

        readonly TriggerChangedEvent _triggerchange;
        /// <summary>
        /// Set once CheckEditor finds a window frame. Until then, trigger changes are ignored.
        /// </summary>
        bool _editorChecked;

        public OtherBlockHandler(HtmlEditorTree editorTree, PhpBlockHandler phpblocks, IEnumerable<IEditorLanguageProvider> editorLanguageProviders, Renvilia.PHP.Nodes.Providers.IProjectManagerService projectService)
            : base(editorTree, Definition.ContentType)
        {
            _phpblocks = phpblocks;
            _providers = editorLanguageProviders;

            // get document
            editorTree.TextBuffer.Properties.TryGetProperty(typeof(ITextDocument), out _document);

            // language block processors
            _blockProcessors = editorLanguageProviders.Select(p =>
            {
                // Each provider gets the project resolved from the document and the document's
                // file path. Providers that return null are filtered out, so the array holds only
                // real processors.
                return p.CreateBlocksProcessor(projectService.TryGetProjectFromObject(_document), _document.FilePath);
            }).Where(p => p != null).ToArray();
            _blockProcessor = new BlockProcessor(_document, _blockProcessors);

            //
            if (_blockProcessors.Length != 0)
            {
                _triggerchange = new TriggerChangedEvent(editorTree.TextBuffer);
                _triggerchange.Changed += Trigger_Changed;
            }
        }

        private void Trigger_Changed(object sender, Microsoft.VisualStudio.Text.TextContentChangedEventArgs e)
        {
            // EnsureEditorChecked returns false once the handler is disposed, so a disposed
            // handler does no work on buffer changes.
            if (EnsureEditorChecked())
            {
                UpdateProjection();
            }
        }

        private void UpdateTriggers()
        {
            string[] triggers = null;
            if (!_disposed && _blockProcessors != null && _blockProcessors.Length > 0)
            {
                // Triggers from every processor are merged into one array. When the handler is
                // disposed or has no processors, null is passed to SetTriggers.
                triggers = _blockProcessors.SelectMany(p => p.GetTriggers()).ToArray();
            }
            _triggerchange.SetTriggers(triggers);
        }

        private void UpdateColors()
        {
            lock (_cachedColors)
            {
                _cachedColors.Clear();
            }
        }

        Dictionary<string, EditorWordColor> GetEditorColors(string classificationType)
        {
            Dictionary<string, EditorWordColor> dict = null;
            lock (_cachedColors)
            {
                // Lookups and inserts happen under the same lock, so concurrent callers for one
                // type build its dictionary only once.
                if (!_cachedColors.TryGetValue(classificationType, out dict))
                {
                    // Comment, text, string and keyword (matched case-insensitively) get a single
                    // entry with an empty word mapped to the type itself. Any other type takes the
                    // first non-null color array from the providers.
                    var colors =
                        classificationType.ToLowerInvariant() == "comment" ||       // hardcoded
                            classificationType.ToLowerInvariant() == "text" ||
                            classificationType.ToLowerInvariant() == "string" ||
                            classificationType.ToLowerInvariant() == "keyword" ?
                        new[] { new EditorWordColor(string.Empty, classificationType) } :
                        _providers.Select(p => p.GetBlockColors(classificationType)).FirstOrDefault(arr => arr != null);

                    // The dictionary is cached even when no colors were found, so providers are
                    // asked once per type until the cache is cleared. If a word appears twice, the
                    // later entry wins.
                    _cachedColors[classificationType] = dict = new Dictionary<string, EditorWordColor>(colors != null ? colors.Length : 0);
                    if (colors != null)
                    {
                        foreach (var c in colors)
                        {
                            dict[c.Word] = c;
                        }
                    }
                }
            }
            return dict;
        }

        private void UpdateProjection()
        {
            if (!_disposed && EditorTree != null)
            {
                BuildLanguageBlockCollection();
                BufferGenerator.UpdateBuffer(true);
            }
        }

        private bool EnsureEditorChecked()
        {
            // The check is retried on every call until CheckEditor succeeds once, and after that
            // the result sticks.
            if (!_editorChecked && !_disposed)
            {
                if (CheckEditor())
                {
                    _editorChecked = true;
                }
            }

            return (!_disposed && _editorChecked);
        }

        private bool CheckEditor()
        {
            if (EditorTree != null && EditorTree.TextBuffer != null)
            {
                var document = ServiceManager.GetService<Microsoft.WebTools.Languages.Html.Editor.Document.HtmlEditorDocument>(EditorTree.TextBuffer);
                if (document != null)
                {
                    // Gets the window frame of the text view that hosts this HTML document.
                    // Without a frame, the method returns false and the check is retried on the
                    // next change.
                    var frame = global::PHP.VisualStudio.TextViewUtils.GetWindowFrame(HostAdapter.GetTextView(document));
                    if (frame != null)
                    {
                        // DocumentFrameStorage for Phalanger editors
                        Guid type = Guid.Empty;
                        // Reads the frame's editor-type GUID and compares it with the fixed GUID.
                        // A mismatch disposes the handler, but the method still returns true so
                        // the check is not repeated.
                        frame.GetGuidProperty((int)Microsoft.VisualStudio.Shell.Interop.__VSFPROPID.VSFPROPID_guidEditorType, out type);
                        if (type != new Guid("3D2461EC-8045-4AA9-ABFB-812292AE795D"))     // in most cases this is different from our default HTMLEditorFactory. But if not, we should suspend our activity to avoid unnecessary checking (performance penalty) later
                        {
                            Dispose();
                        }

                        //
                        return true;
                    }
                }
            }
            return false;
        }

        #region IDisposable

        public void Dispose()
        {
            // Repeated calls do nothing. The first call stops trigger events and empties the color
            // cache and the language blocks.
            if (!_disposed)
            {
                _disposed = true;

                if (_triggerchange != null) _triggerchange.Dispose();
                if (_cachedColors != null) _cachedColors.Clear();
                this.LanguageBlocks.Clear();
            }
        }

        #endregion

        void Manager_ExtensionChanged(object sender, ExtensionChangedEventArgs e)
        {
            bool needsUpdate = false;

            // Color and trigger changes each refresh their own state. One projection update then
            // runs through IdleTimeAction after a 500 delay, owned by this handler.
            if ((e.ChangedExtensionTypes & ExtensionType.Colors) != 0)
            {
                needsUpdate = true;
                UpdateColors();
            }

            if ((e.ChangedExtensionTypes & ExtensionType.Triggers) != 0)
            {
                needsUpdate = true;
                UpdateTriggers();
            }

            // update :
            if (needsUpdate && EditorTree != null && !_disposed)
            {
                IdleTimeAction.Create(UpdateProjection, 500, this);
            }
        }

        protected override void BuildLanguageBlockCollection()
        {
            // clears collection of top-level blocks, creates artifacts with language blocks and appends them back into the collection
            LanguageBlockCollection blocks = this.LanguageBlocks;

            // The blocks are cleared even when the handler is disposed, so a disposed handler
            // reports no blocks and sets ExtraBlocks to null.
            blocks.Clear();

            List<LanguageBlock> extrablocks = null;

            if (!_disposed && EditorTree != null)
            {
                _dirty = false;

                // text ranges of PHP artifacts, excluded from detection
                IEnumerable<ITextRange> artifactRanges;
                if (_phpblocks != null)     // PHP blocks come from PhpBlockHandler handler
                {
                    // Only PHP artifacts are excluded from scanning, and only when a
                    // PhpBlockHandler is present. Without one, the whole buffer is scanned.
                    artifactRanges = EditorTree.ArtifactCollection.Where(a => a is PhpArtifact).ToArray();
                }
                else
                {
                    artifactRanges = new ITextRange[0];
                }

                var artifacts = _blockProcessor.GetBlocks(EditorTree.TextBuffer.CurrentSnapshot, artifactRanges);

                // 
                foreach (var artifact in artifacts)
                {
                    // For example, a block whose language is "PHP" goes to extrablocks and one
                    // marked "HTML" is dropped. Any other non-empty language gets colors and is
                    // added here, while a null or empty language is skipped.
                    var lang = artifact.Artifact.ClassificationType;

                    if (!string.IsNullOrEmpty(lang))
                    {
                        if (lang.Equals("php", StringComparison.OrdinalIgnoreCase))
                        {
                            if (extrablocks == null)
                            {
                                extrablocks = new List<LanguageBlock>();
                            }

                            extrablocks.Add(artifact);
                        }
                        else if (!lang.Equals("html", StringComparison.OrdinalIgnoreCase))
                        {
                            artifact.Artifact.WordColors = GetEditorColors(artifact.Artifact.ClassificationType);

                            blocks.AddBlock(artifact);
                        }
                    }
                }
            }

            if (_phpblocks != null)
            {
                // Assigned even when it is null, so PHP blocks from an earlier build are discarded
                // when none are found now.
                _phpblocks.ExtraBlocks = extrablocks;
            }
        }

        protected override void OnTreeClose(object sender, EventArgs e)
        {
            Dispose();

            base.OnTreeClose(sender, e);
        }

        protected override void OnNewTree(object sender, EventArgs e)
        {
            // The base implementation is not called, so a new tree causes no work once the first
            // build has run.
            if (_dirty)
            {
                BuildLanguageBlockCollection();
            }
        }

        protected override BufferGenerator CreateBufferGenerator()
        {
            // The generator shares this handler's LanguageBlocks collection. UpdateProjection
            // rebuilds that collection and then calls UpdateBuffer(true) to regenerate the
            // projected buffer from it.
            return new PhpBufferGenerator(EditorTree, LanguageBlocks, ContentType);
        }
    }
}
