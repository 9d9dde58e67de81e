using Microsoft.VisualStudio;
using static Microsoft.VisualStudio.ErrorHandler;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.TextManager.Interop;
using Renvilia.VisualStudio.Shell;
using System;
namespace PHP.VisualStudio.Language.Editor
{
    // Encapsulates a global document's undo action, to be used within using() blocks.

    internal sealed class GlobalUndoAction : IDisposable
    {
        private bool _disposed;
        IVsLinkedUndoTransactionManager _linkedUndo;

        /// -------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="description">Undo description</param>
        /// <param name="global">true for indicating the undo as happening for all documents, not only for the current document (the one that is been modified).</param>
        /// -------------------------------------------------------------------------------------
        public GlobalUndoAction(string description, bool global = true)
        {
            // This is null when the linked undo service is unavailable. Commit and Dispose then do
            // nothing, and edits are not grouped.
            _linkedUndo = BeginGlobalUndo(description, global);
        }

        /// -------------------------------------------------------------------------------------
        /// <summary>
        /// The method to call to indicate that the actions did went well and no undo is required. 
        /// </summary>
        /// -------------------------------------------------------------------------------------
        public void Commit()
        {
            // Commit and Dispose both clear the field, so only one of close or abort ever reaches
            // the manager.
            if (_linkedUndo != null)
            {
                CloseGlobalUndo(_linkedUndo);
                _linkedUndo = null;
            }
        }

        /// -------------------------------------------------------------------------------------
        /// <summary>
        /// Open global undo
        /// </summary>
        /// <param name="description">Undo description</param>
        /// <returns>Returns the linked transaction object</returns>
        /// -------------------------------------------------------------------------------------
        static private IVsLinkedUndoTransactionManager BeginGlobalUndo(string description, bool global)
        {
            var linkedUndo = Services.GetService
                <IVsLinkedUndoTransactionManager, SVsLinkedUndoTransactionManager>();

            if (linkedUndo == null)
                return null;

            // A failing HRESULT throws from the constructor, so no object exists to abort the
            // transaction.
            ThrowOnFailure(linkedUndo.OpenLinkedUndo(
                global ? 2u : 0u, // 0 == LUTF_NORMAL ; 2 == LUTF_LINKED
                description));
            return linkedUndo;
        }

        /// -------------------------------------------------------------------------------------
        /// <summary>
        /// Abort and rollback global undo
        /// </summary>
        /// <param name="linkedUndo">Linked undo object (from opened global undo)</param>
        /// -------------------------------------------------------------------------------------
        static private void AbortGlobalUndo(IVsLinkedUndoTransactionManager linkedUndo)
        {
            ThrowOnFailure(linkedUndo.AbortLinkedUndo());
        }

        /// -------------------------------------------------------------------------------------
        /// <summary>
        /// Close global undo
        /// </summary>
        /// <param name="linkedUndo">Linked undo object (from opened global undo)</param>
        /// -------------------------------------------------------------------------------------
        static private void CloseGlobalUndo(IVsLinkedUndoTransactionManager linkedUndo)
        {
            ThrowOnFailure(linkedUndo.CloseLinkedUndo());
        }

        /// -------------------------------------------------------------------------------------
        /// <summary>
        /// Dispose IDisposable
        /// </summary>
        /// -------------------------------------------------------------------------------------
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;

                // If disposed without being committed, we have to abort and roll back
                // the transaction
                if (_linkedUndo != null)
                {
                    AbortGlobalUndo(_linkedUndo);
                    _linkedUndo = null;
                }
            }
        }
    }
}
