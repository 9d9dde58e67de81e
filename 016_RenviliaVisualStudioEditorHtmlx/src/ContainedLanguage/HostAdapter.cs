/*
 * Lets a contained-language service run inside a projection buffer of an HTML document. The
 * adapter registers itself with ServiceManager as the IContainedLanguageHost of the projection
 * buffer, reads the HtmlEditorDocument from the view buffer, and serves as its own settings
 * object. The text view, buffer graph and view filter all come from the last active view of the
 * document's text buffer. A single command target is cached for one view at a time: it is fetched
 * from HtmlMainController when the view changes, can be swapped by SetContainedCommandTarget and
 * is cleared by RemoveContainedCommandTarget. ForBuffer returns the host already registered on a
 * buffer and builds one only when there is none.
 */
using System;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Html.Editor.Document;
using Microsoft.WebTools.Languages.Shared.Editor;
using Microsoft.WebTools.Languages.Shared.Editor.ContainedLanguage;
using Microsoft.WebTools.Languages.Shared.Editor.Controller;
using Microsoft.WebTools.Languages.Shared.Editor.Services;
using Microsoft.WebTools.Languages.Shared.Editor.Workspace;
using Microsoft.WebTools.Languages.Shared.VS.ContainedLanguage;
using Microsoft.WebTools.Languages.Html.Editor.Commands;
using PHP.VisualStudio.Language.Editor.TextView;

namespace Renvilia.VisualStudio.Editor.Htmlx.ContainedLanguage
{
    internal sealed class HostAdapter : IContainedLanguageHostVs, IContainedLanguageHost, IWebContainedLanguageHost, IContainedLanguageSettings
    {
        /// <summary>
        /// Held as object because SetContainedCommandTarget may store something that is not an
        /// ICommandTarget.
        /// </summary>
        object _containedCommandTarget;

        /// <summary>
        /// The view _containedCommandTarget belongs to; passing any other view makes the cache
        /// refetch.
        /// </summary>
        ITextView _containedCommandTargetView;

        public HtmlEditorDocument Document { get; private set; }

        /// <inheritdoc cref="IContainedLanguageHost.ProjectionBuffer"/>
        public IProjectionBuffer ProjectionBuffer { get; private set; }

        /// <inheritdoc cref="IContainedLanguageHostVs.TextViewFilter"/>
        public Microsoft.VisualStudio.TextManager.Interop.IVsTextViewFilter TextViewFilter
        {
            get
            {
                // Taken from the current last active view on every read, so it is null while the
                // document has no view.
                var view = this.TextView;
                return (view != null) ? PhpTextViewFilter.GetOrCreate(view) : null;
            }

            // Assignments are ignored; the getter always derives the filter.
            set
            {
            }
        }

        /// <inheritdoc cref="IContainedLanguageHostVs.ContainedLanguageDebugInfo"/>
        public Microsoft.VisualStudio.TextManager.Interop.IVsLanguageDebugInfo ContainedLanguageDebugInfo { get; set; }

        /// <inheritdoc cref="IContainedLanguageHostVs.ContainedLanguageContextProvider"/>
        public Microsoft.VisualStudio.TextManager.Interop.IVsLanguageContextProvider ContainedLanguageContextProvider { get; set; }

        /// <inheritdoc cref="IContainedLanguageHost.DocumentPath"/>
        public string DocumentPath => Document.Url.LocalPath;

        /// <inheritdoc cref="IContainedLanguageHost.BufferGraph"/>
        public IBufferGraph BufferGraph => this.TextView.BufferGraph;

        /// <inheritdoc cref="IContainedLanguageHost.ContainedLanguageSettings"/>
        public IContainedLanguageSettings ContainedLanguageSettings { get => this; set { } }

        /// <inheritdoc cref="IContainedLanguageSettings.WebWorkspaceItem"/>
        public IWebWorkspaceItem WebWorkspaceItem => Document.WorkspaceItem;

        /// <inheritdoc cref="IContainedLanguageSettings.FormatOnPaste"/>
        public bool FormatOnPaste => false;

        /// <inheritdoc cref="IContainedLanguageHost.Closing" />
        public event EventHandler<ContainedLanguageHostClosingEventArgs> Closing;

        /// <summary>
        /// Raises Closing with this host and its projection buffer; with no handler attached
        /// nothing happens.
        /// </summary>
        internal void FireClosing()
        {
            Closing?.Invoke(this, new ContainedLanguageHostClosingEventArgs(this, this.ProjectionBuffer));
        }

        /// <inheritdoc cref="IContainedLanguageSettings.EnableSyntaxCheck" />
        public bool EnableSyntaxCheck => true;

        /// <inheritdoc cref="IContainedLanguageSettings.EnableCompletion" />
        public bool EnableCompletion => true;

        /// <summary>
        /// Looked up on each access, so it tracks the view that was last active; null when Document
        /// is null or its buffer has no view data.
        /// </summary>
        private ITextView TextView => GetTextView(this.Document);

        internal static ITextView GetTextView(HtmlEditorDocument doc) =>
            doc != null
            ? TextViewConnectionListener.GetTextViewDataForBuffer(doc.TextBuffer)?.LastActiveView
            : null;

        /// <summary>
        /// Gets the indent settings for the contained buffer; default settings are used.
        /// </summary>
        /// <param name="lineNumber">Line number</param>
        public ContainedLineIndentSettings GetLineIndent(int lineNumber)
        {
            return default(ContainedLineIndentSettings);
        }

        private object GetContainedCommandTargetObj(ITextView view)
        {
            // Reference comparison: switching views drops any target set for the old view and
            // loads the base HTML command target of the new one.
            if (_containedCommandTargetView != view)
            {
                ICommandTarget target = HtmlMainController.GetBaseCommandTarget(view);
                _containedCommandTarget = target;
                _containedCommandTargetView = view;
            }
            return _containedCommandTarget;
        }

        public object SetContainedCommandTarget(ITextView textView, object containedCommandTarget)
        {
            // The target in effect for this view before the swap is returned, fetching the base
            // target first if the view changed.
            object currentTarget = GetContainedCommandTargetObj(textView);
            // The view field already matches textView here, so the new target is cached for that
            // view.
            _containedCommandTarget = containedCommandTarget;
            return currentTarget;
        }

        public void RemoveContainedCommandTarget(ITextView textView)
        {
            // Both fields are cleared whatever textView is, so the next lookup for any view
            // refetches the base HTML target.
            _containedCommandTarget = null;
            _containedCommandTargetView = null;
        }

        public ICommandTarget GetContainedCommandTarget(ITextView textView)
        {
            var target = GetContainedCommandTargetObj(textView);
            // Null when the stored object is not an ICommandTarget.
            return target as ICommandTarget;
        }

        private HostAdapter(IPropertyOwner viewbuffer, IProjectionBuffer buffer)
        {
            this.ProjectionBuffer = buffer;
            this.Document = ServiceManager.GetService<HtmlEditorDocument>(viewbuffer);
            // This registration is what lets ForBuffer find the same host on later calls for this
            // buffer.
            ServiceManager.AddService<IContainedLanguageHost>(this, buffer);
        }
        public static HostAdapter ForBuffer(IPropertyOwner viewbuffer, IProjectionBuffer buffer)
        {
            // A registered host of another type fails the cast and is treated as absent, so a new
            // HostAdapter is built.
            var host = ServiceManager.GetService<IContainedLanguageHost>(buffer) as HostAdapter;
            if (host == null)
                host = new HostAdapter(viewbuffer, buffer);
            return host;
        }
    }
}
