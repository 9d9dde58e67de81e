// Stand-in: documents, classifier, content types, handlers and settings of the web tools' HTML editor
// library; only the members that the parts call.
using System;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.DragDrop;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Editor.Tree;
using Microsoft.WebTools.Languages.Shared.Editor;
using Microsoft.WebTools.Languages.Shared.Editor.Workspace;

namespace Microsoft.WebTools.Languages.Html.Editor.Document
{
    /// <summary>An HTML document open in the editor: its buffer, location and editor tree.</summary>
    public class HtmlEditorDocument
    {
        public HtmlEditorDocument(ITextBuffer textBuffer, Uri url, HtmlEditorTree editorTree, IWebWorkspaceItem workspaceItem)
        {
            TextBuffer = textBuffer;
            Url = url;
            HtmlEditorTree = editorTree;
            WorkspaceItem = workspaceItem;
        }

        public ITextBuffer TextBuffer { get; }
        public Uri Url { get; }
        public HtmlEditorTree HtmlEditorTree { get; }
        public IWebWorkspaceItem WorkspaceItem { get; }
    }
}

namespace Microsoft.WebTools.Languages.Html.Editor.Classification
{
    /// <summary>The HTML classifier of a buffer, with the artifacts of its editor tree.</summary>
    public class HtmlClassifier
    {
        public HtmlClassifier(HtmlEditorTree editorTree)
        {
            EditorTree = editorTree;
        }

        public HtmlEditorTree EditorTree { get; }
        public ArtifactCollection ArtifactCollection => EditorTree.ArtifactCollection;
    }
}

namespace Microsoft.WebTools.Languages.Html.Editor.ContentType
{
    /// <summary>Content types by name, from the editor's content type registry.</summary>
    public static class ContentTypeManager
    {
        private static IContentTypeRegistryService _registry;

        public static IContentType GetContentType(string contentTypeName)
        {
            if (_registry == null)
            {
                var componentModel = Package.GetGlobalService(typeof(SComponentModel)) as IComponentModel;
                _registry = componentModel?.GetService<IContentTypeRegistryService>();
            }
            return _registry?.GetContentType(contentTypeName);
        }
    }
}

namespace Microsoft.WebTools.Languages.Html.Editor.ContentType.Def
{
    /// <summary>What a content type adds to the HTML editor: its artifacts and command targets.</summary>
    public interface IContentTypeHandler
    {
        ArtifactCollection CreateArtifactCollection();
        ICommandTarget GetCommandTargetOfLocation(ITextView textView, int position);
    }

    /// <summary>Exported with [ContentType].</summary>
    public interface IContentTypeHandlerProvider
    {
        IContentTypeHandler GetContentTypeHandler();
    }
}

namespace Microsoft.WebTools.Languages.Html.Editor.ContentType.Handlers
{
    /// <summary>The plain HTML content type: no artifacts, no command targets of its own.</summary>
    public class HtmlContentTypeHandler : Def.IContentTypeHandler
    {
        /// <summary>The editor tree of the document, once <see cref="Init"/> has run.</summary>
        public HtmlEditorTree EditorTree { get; private set; }

        /// <summary>The language buffers of the document, where an editor hosts it.</summary>
        public Projection.ProjectionBufferManager ProjectionBufferManager => Projection.ProjectionBufferManager.FromTextBuffer(EditorTree?.TextBuffer);

        /// <summary>Attaches the handler to the editor tree of its document.</summary>
        public virtual void Init(HtmlEditorTree editorTree)
        {
            EditorTree = editorTree;
        }

        public virtual ArtifactCollection CreateArtifactCollection() => new ArtifactCollection((IArtifactProcessor)null);

        public virtual ICommandTarget GetCommandTargetOfLocation(ITextView textView, int position) => null;
    }
}

namespace Microsoft.WebTools.Languages.Html.Editor.Commands
{
    /// <summary>The HTML editor's command controller of a view.</summary>
    public static class HtmlMainController
    {
        /// <summary>The command target the HTML editor put on the view, or null.</summary>
        public static ICommandTarget GetBaseCommandTarget(ITextView textView)
        {
            return textView != null && textView.Properties.TryGetProperty(typeof(ICommandTarget), out ICommandTarget target) ? target : null;
        }
    }
}

namespace Microsoft.WebTools.Languages.Html.Editor.DragDrop
{
    /// <summary>Exported: may refuse a drop into an HTML document.</summary>
    public interface IHtmlDropHandler
    {
        bool IsDropDisabled(DragDropInfo dragDropInfo);
    }
}

namespace Microsoft.WebTools.Languages.Html.Editor.Settings
{
    public static class HtmlSettings
    {
        public static bool FormatOnPaste { get; set; } = true;
    }
}
