/*
 * Attaches Blade behaviour to an HTML editor tree. The constructor subscribes to text trigger
 * changes, file rename events and the tree's next artifacts change. On that first artifacts
 * change, the handler filters the artifact processors through reflection and unsubscribes. It then
 * enables each BladeArtifactProcessor only when the file name ends in ".blade.php", and rebuilds
 * the tree if that flag changed. After that, edits that hit Blade lexer triggers rebuild the tree
 * only in Blade files, and a rename repeats the file-name check.
 */
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Editor.Laravel.Code;
using Renvilia.PHP.Syntax;
using Renvilia.VisualStudio.Editor.Htmlx;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Def;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Handlers;
using Microsoft.WebTools.Languages.Html.Editor.Tree;
using Microsoft.WebTools.Languages.Html.Parser.Def;
using Microsoft.WebTools.Languages.Shared.Text;
using PHP.VisualStudio.Language.Editor;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;
using System;
using Renvilia.PHP.Blade;
using System.Diagnostics.CodeAnalysis;
using Microsoft.WebTools.Languages.Shared;

namespace Renvilia.PHP.Editor.Laravel
{
    /// <summary>
    /// Relies on artifact processors being present on the tree's collection, which is why the Blade
    /// check waits for the artifacts-changed event.
    /// </summary>
    sealed class BladeBlockHandler : CustomBlockHandler
    {
        /// <summary>
        /// Raises Changed when an edit touches text matching the Blade lexer triggers.
        /// </summary>
        readonly global::PHP.VisualStudio.Language.Editor.TriggerChangedEvent _trigger;
        readonly ITextDocument _document;

        public BladeBlockHandler(HtmlEditorTree tree, string contentType)
            : base(tree, contentType, null, null)
        {
            this._trigger = new global::PHP.VisualStudio.Language.Editor.TriggerChangedEvent(tree.TextBuffer);
            _trigger.SetTriggers(BladeLexer.GetTriggers());
            _trigger.Changed += Trigger_Changed;
            _document = tree.TextBuffer.GetTextDocument();
            _document.FileActionOccurred += FileActionOccurred;
            // The artifact collection may not hold its processors yet, so setup is deferred until
            // the first artifacts change.
            EditorTree.ArtifactsChanged += ArtifactsChanged;
        }

        private bool IsBladeDocument()
        {
            return IsBladeDocument(_document);
        }

        private static bool IsBladeDocument(ITextDocument document)
        {
            // The suffix match ignores case, so "Home.BLADE.PHP" counts; a null document or a null
            // path gives false.
            return document != null && document.FilePath != null && document.FilePath.EndsWith(".blade.php", StringComparison.OrdinalIgnoreCase);
        }

        void ArtifactsChanged(object sender, System.EventArgs e)
        {
            UnifyArtifactProcessors(EditorTree.ArtifactCollection);
            // Unsubscribes after the first call, so filtering and the initial enable run once per
            // handler.
            EditorTree.ArtifactsChanged -= ArtifactsChanged;
            EnsureBladeFile(_document.FilePath);
        }

        void UnifyArtifactProcessors(ArtifactCollection collection)
        {
            // Use only our processors and remove the usual HTML parsing
            var p = collection.GetType().GetProperty(nameof(ArtifactCollection.ArtifactProcessors));
            if (p != null && collection.ArtifactProcessors != null && collection.ArtifactProcessors.Count() > 0)
            {
                if (p.PropertyType == typeof(IArtifactProcessor[]))
                {
                    // Runs only when the property is an array of processors; otherwise the
                    // collection is left unchanged.
                    p.SetValue(collection, collection.ArtifactProcessors.Where(ContentTypeExtensions.IsNotHtmlTemplateProcessor).ToArray());
                }
            }
        }

        /// <summary>
        /// Edits in files that are not Blade files never trigger a rebuild here.
        /// </summary>
        void Trigger_Changed(object sender, Microsoft.VisualStudio.Text.TextContentChangedEventArgs e)
        {
            if (IsBladeDocument())
            {
                this.EditorTree.Build();
            }
        }

        /// <summary>
        /// Only renames are handled, since a rename can add or remove the ".blade.php" suffix.
        /// </summary>
        void FileActionOccurred(object sender, Microsoft.VisualStudio.Text.TextDocumentFileActionEventArgs e)
        {
            if (e.FileActionType == Microsoft.VisualStudio.Text.FileActionTypes.DocumentRenamed)
            {
                EnsureBladeFile(_document.FilePath);
            }
        }

        /// <summary>
        /// The filePath argument is not read; IsBladeDocument checks the document's current path.
        /// </summary>
        void EnsureBladeFile(string filePath)
        {
            bool changed = false;
            var artifacts = this.EditorTree.ArtifactCollection.ArtifactProcessors;
            if(artifacts != null)
            {     

                foreach (var artifactProcessor in artifacts)
                {
                    if (artifactProcessor is BladeArtifactProcessor bladeProcessor)
                    {
                        bool isBlade = IsBladeDocument();
                        // Records whether any processor's flag actually flips, so an unchanged
                        // state causes no rebuild.
                        changed |= bladeProcessor.Enabled != isBlade;
                        bladeProcessor.Enabled = isBlade;
                    }
                }

            }
          
            if (changed)
            {
                this.EditorTree.Build();
            }
        }
    }

    [Export(typeof(ILanguageBlockHandlerProvider))]
    [ContentType("PHPProjection")]
    class BladeBlockHandlerProvider : ILanguageBlockHandlerProvider
    {
        public IEnumerable<LanguageBlockHandler> GetLanguageBlockHandlers(HtmlEditorTree tree)
        {
            // Handlers are created only for buffers whose content type is HTML, Phalanger or
            // PHPProjection; any other buffer gets none.
            if (tree.TextBuffer.ContentType.TypeName != "HTML" &&
                tree.TextBuffer.ContentType.TypeName != "Phalanger" &&
                tree.TextBuffer.ContentType.TypeName != "PHPProjection")
            {
                return Enumerable.Empty<LanguageBlockHandler>();
            }

            return new[] { new BladeBlockHandler(tree, "Blade") };
        }
    }
}
