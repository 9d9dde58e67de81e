// Stand-in: the web tools' editor factory; only the members that the parts call or override. It opens a
// document in a text buffer with the factory's language service and shows it in a code window.
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace Microsoft.WebTools.Languages.Html.VS.Package.Common
{
    public class WebEditorFactory : IVsEditorFactory
    {
        private readonly Microsoft.VisualStudio.Shell.Package _package;
        private readonly Guid _editorFactoryId;
        private readonly Guid _languageServiceId;
        private readonly bool _createDocumentWithXmlEditorBuffer;
        private IOleServiceProvider _site;

        public WebEditorFactory(Microsoft.VisualStudio.Shell.Package package, Guid editorFactoryId, Guid languageServiceId, bool createDocumentWithXmlEditorBuffer)
        {
            _package = package;
            _editorFactoryId = editorFactoryId;
            _languageServiceId = languageServiceId;
            _createDocumentWithXmlEditorBuffer = createDocumentWithXmlEditorBuffer;
        }

        public int SetSite(IOleServiceProvider psp)
        {
            _site = psp;
            return VSConstants.S_OK;
        }

        public int Close()
        {
            _site = null;
            return VSConstants.S_OK;
        }

        public int MapLogicalView(ref Guid rguidLogicalView, out string pbstrPhysicalView)
        {
            pbstrPhysicalView = null;
            return rguidLogicalView == VSConstants.LOGVIEWID_Primary || rguidLogicalView == VSConstants.LOGVIEWID_TextView || rguidLogicalView == VSConstants.LOGVIEWID_Code
                ? VSConstants.S_OK
                : VSConstants.E_NOTIMPL;
        }

        /// <summary>The language service of a document; the factory's own by default.</summary>
        protected virtual Guid GetLanguageServiceID(Guid initialLanguageServiceID, string documentMoniker, IVsHierarchy hierarchy)
        {
            return initialLanguageServiceID;
        }

        /// <summary>
        /// Opens the document in a text buffer (or takes the one open already) and puts it in a code window.
        /// </summary>
        public virtual int CreateEditorInstance(uint createEditorFlags, string documentMoniker, string physicalView, IVsHierarchy hierarchy, uint itemid,
            IntPtr docDataExisting, out IntPtr docView, out IntPtr docData, out string editorCaption, out Guid commandUIGuid, out int createDocumentWindowFlags)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            docView = IntPtr.Zero;
            docData = IntPtr.Zero;
            editorCaption = null;
            commandUIGuid = _editorFactoryId;
            createDocumentWindowFlags = 0;

            if ((createEditorFlags & (uint)(__VSCREATEEDITORFLAGS.CEF_OPENFILE | __VSCREATEEDITORFLAGS.CEF_SILENT)) == 0)
            {
                return VSConstants.E_INVALIDARG;
            }

            var componentModel = (IComponentModel)((System.IServiceProvider)_package).GetService(typeof(SComponentModel));
            var adapters = componentModel.GetService<IVsEditorAdaptersFactoryService>();

            IVsTextLines textLines;
            if (docDataExisting != IntPtr.Zero)
            {
                textLines = Marshal.GetObjectForIUnknown(docDataExisting) as IVsTextLines;
                if (textLines == null)
                {
                    return VSConstants.VS_E_INCOMPATIBLEDOCDATA;
                }
            }
            else
            {
                textLines = adapters.CreateVsTextBufferAdapter(_site) as IVsTextLines;
                var languageService = GetLanguageServiceID(_languageServiceId, documentMoniker, hierarchy);
                textLines.SetLanguageServiceID(ref languageService);
                ((IVsPersistDocData)textLines).LoadDocData(documentMoniker);
            }

            var codeWindow = adapters.CreateVsCodeWindowAdapter(_site);
            codeWindow.SetBuffer(textLines);

            docView = Marshal.GetIUnknownForObject(codeWindow);
            docData = Marshal.GetIUnknownForObject(textLines);
            editorCaption = string.Empty;
            commandUIGuid = VSConstants.GUID_TextEditorFactory;
            return VSConstants.S_OK;
        }
    }
}
