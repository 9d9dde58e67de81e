using System;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Text;

namespace PHP.VisualStudio.Language.Editor.TextView
{
	/// <summary>
	/// Handle the COMPLETEWORD filter.
	/// </summary>
	internal class DebuggerIntelliSenseFilter : PhpTextViewFilter, IDisposable
	{
        private PhpLanguage _language;
        private IWpfTextView _view;

		/// <summary>
		/// Both command methods pass everything to the base filter; the view and language are only
		/// stored.
		/// </summary>
		public DebuggerIntelliSenseFilter(PhpLanguage language, IWpfTextView view) : base(view.BufferGraph, view.TextBuffer)
		{
            _language = language;
            _view = view;
		}

		#region IOleCommandTarget

		/// <summary>
		/// Handle this instance on the right guid/nCmdID combination, otherwise
		/// pass the processing to the next command in the chain.
		/// </summary>		
		public override int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
		{
            return base.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
		}

		/// <summary>
		/// Handle this instance on the right guid/nCmdID combination, otherwise
		/// pass the processing to the next command in the chain.
		/// </summary>		
		public override int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
            return base.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
		}

		#endregion

        /// <summary>
        /// Enabled is stored here but not read by this filter.
        /// </summary>
        internal bool Enabled { get; set; }

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion
	}
}
