// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools.Project), which no registry
// serves: an editor factory that opens files in the shell's code window, written from the PHP project
// package's calls and overrides.
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace Microsoft.VisualStudioTools.Project
{
    /// <summary>
    /// Opens a document in a code window over a text buffer (the one already open, or a new one),
    /// letting the derived factory set the language service and the view.
    /// </summary>
    public class CommonEditorFactory : IVsEditorFactory
    {
        private readonly Package _package;
        private ServiceProvider _serviceProvider;

        public CommonEditorFactory(Package package)
        {
            _package = package ?? throw new ArgumentNullException(nameof(package));
        }

        protected Package Package => _package;

        public object GetService(Type serviceType) => _serviceProvider?.GetService(serviceType) ?? ((IServiceProvider)_package).GetService(serviceType);

        public virtual int SetSite(IOleServiceProvider psp)
        {
            _serviceProvider = new ServiceProvider(psp);
            return VSConstants.S_OK;
        }

        public virtual int Close()
        {
            _serviceProvider?.Dispose();
            _serviceProvider = null;
            return VSConstants.S_OK;
        }

        /// <summary>The primary view and the code view are the text view.</summary>
        public virtual int MapLogicalView(ref Guid rguidLogicalView, out string pbstrPhysicalView)
        {
            pbstrPhysicalView = null;
            if (rguidLogicalView == VSConstants.LOGVIEWID_Primary || rguidLogicalView == VSConstants.LOGVIEWID_Code ||
                rguidLogicalView == VSConstants.LOGVIEWID_TextView || rguidLogicalView == VSConstants.LOGVIEWID_Debugging)
            {
                return VSConstants.S_OK;
            }
            return VSConstants.E_NOTIMPL;
        }

        public virtual int CreateEditorInstance(uint createEditorFlags, string documentMoniker, string physicalView, IVsHierarchy hierarchy, uint itemid, IntPtr docDataExisting, out IntPtr docView, out IntPtr docData, out string editorCaption, out Guid commandUIGuid, out int createDocumentWindowFlags)
        {
            docView = IntPtr.Zero;
            docData = IntPtr.Zero;
            editorCaption = null;
            commandUIGuid = Guid.Empty;
            createDocumentWindowFlags = 0;

            if ((createEditorFlags & (uint)(__VSCREATEEDITORFLAGS.CEF_OPENFILE | __VSCREATEEDITORFLAGS.CEF_SILENT)) == 0)
            {
                return VSConstants.E_INVALIDARG;
            }

            IVsTextLines textLines;
            if (docDataExisting != IntPtr.Zero)
            {
                textLines = Marshal.GetObjectForIUnknown(docDataExisting) as IVsTextLines;
                if (textLines == null) return VSConstants.VS_E_INCOMPATIBLEDOCDATA;
            }
            else
            {
                textLines = (IVsTextLines)CreateInstance(typeof(VsTextBufferClass), typeof(IVsTextLines));
                if (textLines is Microsoft.VisualStudio.OLE.Interop.IObjectWithSite ows)
                {
                    ows.SetSite(GetService(typeof(IOleServiceProvider)));
                }
            }

            InitializeLanguageService(textLines);

            var cmdUI = VSConstants.GUID_TextEditorFactory;
            docView = CreateCodeView(documentMoniker, textLines, ref editorCaption, ref cmdUI);
            commandUIGuid = cmdUI;
            docData = docDataExisting != IntPtr.Zero ? docDataExisting : Marshal.GetIUnknownForObject(textLines);
            if (docDataExisting != IntPtr.Zero) Marshal.AddRef(docDataExisting);
            return VSConstants.S_OK;
        }

        /// <summary>Sets the language service of the buffer; nothing by default.</summary>
        protected virtual void InitializeLanguageService(IVsTextLines textLines)
        {
        }

        /// <summary>Creates a code window over the buffer and returns its IUnknown.</summary>
        protected virtual IntPtr CreateCodeView(string documentMoniker, IVsTextLines textLines, ref string editorCaption, ref Guid cmdUI)
        {
            var window = (IVsCodeWindow)CreateInstance(typeof(VsCodeWindowClass), typeof(IVsCodeWindow));
            ErrorHandler.ThrowOnFailure(window.SetBuffer(textLines));
            ErrorHandler.ThrowOnFailure(window.SetBaseEditorCaption(null));
            ErrorHandler.ThrowOnFailure(window.GetEditorCaption(READONLYSTATUS.ROSTATUS_Unknown, out editorCaption));
            cmdUI = VSConstants.GUID_TextEditorFactory;
            return Marshal.GetIUnknownForObject(window);
        }

        private object CreateInstance(Type classType, Type interfaceType)
        {
            var registry = (ILocalRegistry)GetService(typeof(SLocalRegistry));
            var clsid = classType.GUID;
            var iid = interfaceType.GUID;
            ErrorHandler.ThrowOnFailure(registry.CreateInstance(clsid, null, ref iid, (uint)Microsoft.VisualStudio.OLE.Interop.CLSCTX.CLSCTX_INPROC_SERVER, out var ptr));
            try
            {
                return Marshal.GetObjectForIUnknown(ptr);
            }
            finally
            {
                Marshal.Release(ptr);
            }
        }
    }
}
