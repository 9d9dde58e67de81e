using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor.DragDrop;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Windows;

namespace PHP.VisualStudio.Language.MEF.Editor
{
    /// <summary>
    /// Opens a PHP file when is selected in Solution Explorer and dropped to the text view.
    /// </summary>
    [Export(typeof(IDropHandlerProvider))]
    [Name("PHP.FileDropHandlerProvider")]
    [Order(Before = "DefaultFileDropHandler")]
    [DropFormat("FileDrop")]
    [ContentType("Phalanger")]
    [ContentType("PHPProjection")]
    internal class FileDropHandlerProvider : IDropHandlerProvider
    {
        IDropHandler IDropHandlerProvider.GetAssociatedDropHandler(Microsoft.VisualStudio.Text.Editor.IWpfTextView textView)
        {
            return new FileDropHandler(textView);
        }
    }

    /// <summary>
    /// Opens a PHP file when is selected in Solution Explorer and dropped to the text view.
    /// </summary>
    internal class FileDropHandler : IDropHandler
    {
        private readonly Microsoft.VisualStudio.Text.Editor.IWpfTextView _view;

        public FileDropHandler(Microsoft.VisualStudio.Text.Editor.IWpfTextView view)
        {
            _view = view;
        }

        /// <summary>
        /// Data that is not a file list is refused with None; dropping without Alt opens each
        /// existing file, dropping with Alt opens nothing.
        /// </summary>
        public DragDropPointerEffects HandleDataDropped(DragDropInfo dragDropInfo)
        {
            var files = dragDropInfo.Data.GetData(DataFormats.FileDrop) as IList<string>;
            if (files == null) return DragDropPointerEffects.None;

            // If user does not press alt inserts reference
            if ((dragDropInfo.KeyStates & DragDropKeyStates.AltKey) == 0)
            {
                foreach (var fileName in files)
                {
                    // Paths that do not exist on disk are skipped silently, as are failures while
                    // opening, so one bad file does not stop the rest.
                    if (File.Exists(fileName))
                    {
                        try
                        {
                            // Ignore errors while opening the document
                            DocumentUtils.OpenDocument((IServiceProvider)null, fileName, -1, -1);
                        }
                        catch { }
                    }
                }

                // Link is returned even when no file was opened.
                return DragDropPointerEffects.Link;
            }
            else
            {
                // Dont Do anything with alt
                return DragDropPointerEffects.Copy;
            }
        }


        public void HandleDragCanceled() { }

        public DragDropPointerEffects HandleDragStarted(DragDropInfo dragDropInfo)
        {
            return DragDropPointerEffects.Link;
        }

        /// <summary>
        /// The effect shown while dragging mirrors the drop result: Copy with Alt, Link without.
        /// </summary>
        public DragDropPointerEffects HandleDraggingOver(DragDropInfo dragDropInfo)
        {
            // If user presses alt, copy instead of link
            if ((dragDropInfo.KeyStates & DragDropKeyStates.AltKey) != 0)
            {
                return DragDropPointerEffects.Copy;
            }
            return DragDropPointerEffects.Link;
        }

        /// <summary>
        /// Only drops that carry the file-drop format reach this handler.
        /// </summary>
        public Boolean IsDropEnabled(DragDropInfo dragDropInfo)
        {
            return dragDropInfo.Data.GetFormats().Contains(DataFormats.FileDrop);
        }
    }
}
