/*
 * Acts as the Twig language service object that the package registers under its GUID and adds as a
 * service. Visual Studio queries it for language and debugger information. It reports the .twig
 * extension, a language name equal to the top content type, and one language GUID for every buffer
 * position. The code window manager, colorizer and most debugger name lookups return E_FAIL with
 * null or empty outputs, so none of those features is supplied here.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Runtime.InteropServices;

namespace Renvilia.VisualStudio.Twig.Editor
{
    /// <summary>
    /// Twig language info.
    /// This serves as a language service provider, exported by TwigPackage.
    /// </summary>
    [Guid(TwigConstants.LanguageInfoGuid)]
    internal sealed class TwigLanguageInfo : IVsLanguageInfo, IVsLanguageDebugInfo
    {
        readonly IServiceProvider _serviceProvider;
        readonly IComponentModel _componentModel;

        /// <summary>
        /// Create a new instance of a <see cref="TwigLanguageInfo"/>.
        /// </summary>
        /// <param name="serviceProvider">A <see cref="TwigPackage"/> associated with this instance.</param>
        public TwigLanguageInfo(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            // The as cast gives null when the provider has no component model service. No other
            // member of this class reads the field.
            _componentModel = serviceProvider.GetService(typeof(SComponentModel)) as IComponentModel;
        }

        public int GetCodeWindowManager(IVsCodeWindow pCodeWin, out IVsCodeWindowManager ppCodeWinMgr)
        {
            ppCodeWinMgr = null;
            // E_FAIL with a null manager means this service supplies no custom code window
            // manager.
            return VSConstants.E_FAIL;
        }

        public int GetFileExtensions(out string pbstrExtensions)
        {
            // Only the single extension ".twig" is reported.
            pbstrExtensions = TwigConstants.FileExtension;
            return VSConstants.S_OK;
        }

        public int GetLanguageName(out string bstrName)
        {
            bstrName = TwigConstants.TopContentType; // the same as content type so it can work outside of the box
            return VSConstants.S_OK;
        }

        public int GetColorizer(IVsTextLines pBuffer, out IVsColorizer ppColorizer)
        {
            ppColorizer = null;
            return VSConstants.E_FAIL;
        }

        public IServiceProvider ServiceProvider { get { return _serviceProvider; } }

        #region IVsLanguageDebugInfo

        public int GetLanguageID(IVsTextBuffer pBuffer, int iLine, int iCol, out Guid pguidLanguageID)
        {
            // The same GUID comes back for any buffer, line or column. It is parsed from
            // LanguageInfoGuid, which is the GUID on this class.
            pguidLanguageID = TwigConstants.LanguageGuid;
            return VSConstants.S_OK;
        }

        public int GetLocationOfName(string pszName, out string pbstrMkDoc, TextSpan[] pspanLocation)
        {
            pbstrMkDoc = null;
            return VSConstants.E_FAIL;
        }

        public int GetNameOfLocation(IVsTextBuffer pBuffer, int iLine, int iCol, out string pbstrName, out int piLineOffset)
        {
            // This succeeds with an empty name, and the offset is simply the requested column.
            pbstrName = string.Empty;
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
            // E_FAIL is returned for every position, so no location is reported as mapped.
            return VSConstants.E_FAIL;
        }

        public int ResolveName(string pszName, uint dwFlags, out IVsEnumDebugName ppNames)
        {
            ppNames = null;
            return VSConstants.E_FAIL;
        }

        public int ValidateBreakpointLocation(IVsTextBuffer pBuffer, int iLine, int iCol, TextSpan[] pCodeSpan)
        {
            // Any line is accepted as a breakpoint location. Only the start and end lines are set,
            // and the columns in the span are left as they were. pCodeSpan must have at least one
            // element, because it is indexed without a check.
            pCodeSpan[0].iStartLine = iLine;
            pCodeSpan[0].iEndLine = iLine;
            return VSConstants.S_OK;
        }

        #endregion
    }
}
