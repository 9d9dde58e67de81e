/*
 * Minimal language service for .tpl files named "Smarty Templates", identified by the same Guid
 * that SmartyEditorFactory passes. Most IVsLanguageInfo and IVsLanguageDebugInfo members return
 * E_FAIL with null outputs, so no code window manager, colorizer, proximity expressions or debug
 * name resolution is provided. Extension, name, language id, name-of-location and breakpoint
 * validation report S_OK.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Runtime.InteropServices;

namespace Renvilia.VisualStudio.Editor.Smarty
{
    /// <summary>
    /// Implements IVsLanguageInfo and IVsLanguageDebugInfo so that the editor recognizes a new language.
    /// </summary>
    [Guid("A8BBC560-01FF-4FA5-A06F-56CDFA0C4798")]
    internal sealed class SmartyLanguageInfo : IVsLanguageInfo, IVsLanguageDebugInfo
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IComponentModel _componentModel;

        public SmartyLanguageInfo(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            // The as-cast leaves null when the SComponentModel service is absent or of another
            // type.
            _componentModel = serviceProvider.GetService(typeof(SComponentModel)) as IComponentModel;
        }

        public int GetCodeWindowManager(IVsCodeWindow pCodeWin, out IVsCodeWindowManager ppCodeWinMgr)
        {
            ppCodeWinMgr = null;
            return VSConstants.E_FAIL;
        }

        public int GetFileExtensions(out string pbstrExtensions)
        {
            pbstrExtensions = ".tpl";
            return VSConstants.S_OK;
        }

        public int GetLanguageName(out string bstrName)
        {
            bstrName = "Smarty Templates";
            return VSConstants.S_OK;
        }

        public int GetColorizer(IVsTextLines pBuffer, out IVsColorizer ppColorizer)
        {
            ppColorizer = null;
            return VSConstants.E_FAIL;
        }

        public IServiceProvider ServiceProvider
        {
            get { return _serviceProvider; }
        }

        public int GetLanguageID(IVsTextBuffer pBuffer, int iLine, int iCol, out Guid pguidLanguageID)
        {
            // Every position in any buffer maps to this single language Guid, which matches the
            // class's own Guid attribute.
            pguidLanguageID = new Guid("A8BBC560-01FF-4FA5-A06F-56CDFA0C4798");
            return VSConstants.S_OK;
        }

        public int GetLocationOfName(string pszName, out string pbstrMkDoc, TextSpan[] pspanLocation)
        {
            pbstrMkDoc = null;
            return VSConstants.E_FAIL;
        }

        public int GetNameOfLocation(IVsTextBuffer pBuffer, int iLine, int iCol, out string pbstrName, out int piLineOffset)
        {
            pbstrName = string.Empty;
            // Reports no name, with the offset equal to the given column.
            piLineOffset = iCol;
            return VSConstants.S_OK;
        }

        public int GetProximityExpressions(IVsTextBuffer pBuffer, int iLine, int iCol, int cLines, out IVsEnumBSTR ppEnum)
        {
            ppEnum = null;
            return VSConstants.E_FAIL;
        }

        public int IsMappedLocation(IVsTextBuffer pBuffer, int iLine, int iCol)
        {
            return VSConstants.E_FAIL;
        }

        public int ResolveName(string pszName, uint dwFlags, out IVsEnumDebugName ppNames)
        {
            ppNames = null;
            return VSConstants.E_FAIL;
        }

        /// <summary>
        /// Accepts every line: the first span gets that line as start and end while its columns
        /// stay as passed, so pCodeSpan needs at least one element.
        /// </summary>
        public int ValidateBreakpointLocation(IVsTextBuffer pBuffer, int iLine, int iCol, TextSpan[] pCodeSpan)
        {
            pCodeSpan[0].iStartLine = iLine;
            pCodeSpan[0].iEndLine = iLine;
            return VSConstants.S_OK;
        }
    }
}
