using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Diagnostics;

namespace Renvilia.VisualStudio.Shell.OutputWindow
{
    /// <summary>
    /// Represents a single output pane.
    /// </summary>
    [DebuggerDisplay("Output Pane ({" + nameof(Name) + ",nq})")]
    internal class OutputPane : IOutputPane
    {
        /// <summary>
        /// Underlaying pane implementation used for accessing the actual output window.
        /// Lazy initialized.
        /// </summary>
        IVsOutputWindowPane? _pane;

        /// <summary>
        /// The provider owns creation, queuing and dispatching; this pane only holds its settings
        /// and the lazily obtained native pane.
        /// </summary>
        private OutputPaneProvider Provider { get; }

        /// <summary>
        /// Optional GUID of the pane to look up in the <see cref="OutputPaneProvider"/>.
        /// If the pane is not found new pane will be created.
        /// </summary>
        public Guid PaneGuid { get; }

        /// <summary>
        /// The pane's display name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Content type associated with the pane.
        /// </summary>
        public string ContentType { get; }

        /// <summary>
        /// Gets instance of <see cref="IVsOutputWindowPane"/> pane responsible for adding content to the output window.
        /// </summary>
        /// <remarks>
        /// Lazy - the pane is created on demand.
        /// </remarks>
        /// <returns>Never <c>null</c>.</returns>
        public IVsOutputWindowPane GetPane()
        {
            // _pane is passed by ref so the provider can fill it on first use; later calls reuse
            // the stored pane instead of looking it up again.
            return Provider.GetOrCreateOutputPane(ref _pane, this.PaneGuid, this.Name, this.ContentType);
        }

        /// <summary>
        /// Initializes a new instance of <see cref="OutputPane"/>.
        /// </summary>
        /// <param name="provider">An instance of <see cref="OutputPaneProvider"/> that created the pane.</param>
        /// <param name="name">Output pane name.</param>
        /// <param name="contentType">Content type associated with the pane.</param>
        OutputPane(OutputPaneProvider provider, string name, string? contentType)
        {
            // The provider is required because every operation on the pane is routed through it.
            Provider = provider ?? throw new ArgumentNullException(nameof(provider));
            // A null name is stored as an empty string so Name is never null.
            Name = name ?? string.Empty;
            // ContentType may stay null when none was supplied.
            ContentType = contentType;
        }

        /// <summary>
        /// Initializes a new instance of <see cref="OutputPane"/>.
        /// </summary>
        /// <param name="provider">An instance of <see cref="OutputPaneProvider"/> that created the pane.</param>
        /// <param name="paneGuid">Pane GUID. Used to look up existing pane if already created.</param>
        /// <param name="name">Output pane name.</param>
        /// <param name="contentType">Content type associated with the pane.</param>
        public OutputPane(OutputPaneProvider provider, Guid paneGuid, string name, string? contentType)
            : this(provider, name, contentType)
        {
            // PaneGuid stays Guid.Empty when the constructor taking an existing pane is used.
            this.PaneGuid = paneGuid;
        }

        /// <summary>
        /// Initializes a new instance of <see cref="OutputPane"/>.
        /// </summary>
        /// <param name="provider">An instance of <see cref="OutputPaneProvider"/> that created the pane.</param>
        /// <param name="pane">Underlaying pane implementation used for accessing the actual output window.</param>
        /// <param name="name">Output pane name.</param>
        /// <param name="contentType">Content type associated with the pane.</param>
        public OutputPane(OutputPaneProvider provider, IVsOutputWindowPane pane, string name, string? contentType)
            : this(provider, name, contentType)
        {
            // With a ready pane supplied, GetPane returns it without creating a new one.
            _pane = pane ?? throw new ArgumentNullException(nameof(pane));
        }

        #region IOutputPane members

        /// <summary>
        /// Appends a line of formated test to the pane's buffer.
        /// </summary>
        /// <param name="output">The output text.</param>
        public void WriteLine(string output) =>
             Provider.QueueWriteLine(this, output);

        /// <summary>
        /// Forces the pane to be displayed.
        /// </summary>
        public void Show()
        {
            // Activation is handed to the provider's dispatcher rather than run on the calling
            // thread.
            Provider.Dispatch(() => GetPane()?.Activate());
        }

        /// <summary>
        /// Clears the contents of the pane.
        /// </summary>
        public void Clear()
        {
            // Handed to the provider's dispatcher, so it may create the native pane as a side
            // effect of clearing.
            Provider.Dispatch(() => GetPane()?.Clear());
        }

        #endregion
    }
}
