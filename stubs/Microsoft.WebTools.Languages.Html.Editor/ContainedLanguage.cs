// Stand-in: language blocks (the ranges of an HTML document written in another language), the handlers
// that collect them and the buffer generators that project them into a language buffer; only the
// members that the parts call.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Common;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Generators;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Handlers;
using Microsoft.WebTools.Languages.Html.Editor.Projection;
using Microsoft.WebTools.Languages.Html.Editor.Tree;
using Microsoft.WebTools.Languages.Shared.Text;

namespace Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Common
{
    /// <summary>A range of the document written in a contained language.</summary>
    public class LanguageBlock : TextRange
    {
        public LanguageBlock(IArtifact artifact)
            : this(artifact.Start, artifact.Length, artifact.ContentInclusion, 0, null)
        {
        }

        public LanguageBlock(int start, int length, AdditionalContentInclusion contentInclusion, int indent, object tag)
            : base(start, length)
        {
            ContentInclusion = contentInclusion;
            Indent = indent;
            Tag = tag;
        }

        public AdditionalContentInclusion ContentInclusion { get; }
        public int Indent { get; }
        public object Tag { get; }
    }

    public class LanguageBlockCollectionEventArgs : EventArgs
    {
        public LanguageBlockCollectionEventArgs(LanguageBlock languageBlock)
        {
            LanguageBlock = languageBlock;
        }

        public LanguageBlock LanguageBlock { get; }
    }

    /// <summary>The language blocks of one language, in order of position once sorted.</summary>
    public class LanguageBlockCollection : IEnumerable<LanguageBlock>
    {
        private readonly List<LanguageBlock> _blocks = new List<LanguageBlock>();

        public event EventHandler<LanguageBlockCollectionEventArgs> BlockRemoved;

        public void AddBlock(LanguageBlock block)
        {
            _blocks.Add(block);
        }

        public void Clear()
        {
            var removed = _blocks.ToArray();
            _blocks.Clear();
            foreach (var block in removed)
            {
                BlockRemoved?.Invoke(this, new LanguageBlockCollectionEventArgs(block));
            }
        }

        public void SortByPosition() => _blocks.Sort((a, b) => a.Start.CompareTo(b.Start));

        public IEnumerator<LanguageBlock> GetEnumerator() => _blocks.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Generators
{
    /// <summary>
    /// Writes the language blocks of a document into the language's projection buffer.
    /// </summary>
    public abstract class BufferGenerator
    {
        protected BufferGenerator(HtmlEditorTree editorTree, LanguageBlockCollection languageBlocks, IContentType contentType)
        {
            EditorTree = editorTree;
            LanguageBlocks = languageBlocks;
            ContentType = contentType;
        }

        public HtmlEditorTree EditorTree { get; }
        public LanguageBlockCollection LanguageBlocks { get; }
        public IContentType ContentType { get; }
        public LanguageProjectionBuffer ProjectionBuffer { get; private set; }

        /// <summary>
        /// Gets the language's projection buffer from the document's projection buffer manager; false
        /// where the document has none (no editor hosts it).
        /// </summary>
        protected bool EnsureProjectionBuffer()
        {
            if (ProjectionBuffer == null)
            {
                ProjectionBuffer = ProjectionBufferManager.FromTextBuffer(EditorTree.TextBuffer)?.GetProjectionBuffer(ContentType);
            }
            return ProjectionBuffer != null;
        }

        protected abstract void RegenerateBuffer();

        public virtual void UpdateBuffer(bool forceRegeneration)
        {
            RegenerateBuffer();
        }
    }
}

namespace Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Handlers
{
    /// <summary>
    /// Collects the language blocks of one contained language from an editor tree and keeps its
    /// projection buffer up to date.
    /// </summary>
    public abstract class LanguageBlockHandler
    {
        private BufferGenerator _generator;

        protected LanguageBlockHandler(HtmlEditorTree editorTree, IContentType contentType)
        {
            EditorTree = editorTree;
            ContentType = contentType;
            LanguageBlocks = new LanguageBlockCollection();
            if (editorTree != null)
            {
                editorTree.UpdateCompleted += OnNewTree;
                editorTree.ArtifactsChanged += OnArtifactsChanged;
                editorTree.Closing += OnTreeClose;
            }
        }

        public HtmlEditorTree EditorTree { get; }
        public IContentType ContentType { get; }
        public LanguageBlockCollection LanguageBlocks { get; }

        /// <summary>The generator of this language's projection buffer, made on first use.</summary>
        protected BufferGenerator BufferGenerator => _generator ?? (_generator = CreateBufferGenerator());

        protected abstract void BuildLanguageBlockCollection();

        protected abstract BufferGenerator CreateBufferGenerator();

        protected virtual void OnNewTree(object sender, EventArgs e)
        {
            UpdateBuffer(false);
        }

        protected virtual void OnArtifactsChanged(object sender, EventArgs e)
        {
        }

        /// <summary>The tree is going away: stop listening to it.</summary>
        protected virtual void OnTreeClose(object sender, EventArgs e)
        {
            if (EditorTree != null)
            {
                EditorTree.UpdateCompleted -= OnNewTree;
                EditorTree.ArtifactsChanged -= OnArtifactsChanged;
                EditorTree.Closing -= OnTreeClose;
            }
        }

        public virtual void UpdateBuffer(bool force)
        {
            BufferGenerator?.UpdateBuffer(force);
        }
    }
}

namespace Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Def
{
    /// <summary>Exported: the language block handlers to attach to an editor tree.</summary>
    public interface ILanguageBlockHandlerProvider
    {
        IEnumerable<LanguageBlockHandler> GetLanguageBlockHandlers(HtmlEditorTree tree);
    }
}
