/*
 * Adapts a Windows Forms control into a COM IPropertyPage that a Visual Studio property page frame
 * can host; derived classes supply the control, its title (Name), LoadSettings and Apply. The
 * frame calls SetPageSite to hand over the site, SetObjects to pick the project and load settings,
 * then Activate, Show and Move to place the control inside its window. Setting IsDirty reports
 * Dirty or Clean to the site, the frame's Apply call is turned into an HRESULT, and Deactivate
 * drops the project and disposes the control.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudioTools.Project;
using PHP.Project;
using System;
using System.Windows.Forms;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    /// <summary>
    /// Represents a base IPropertyPage implementation.
    /// </summary>
    public abstract class BasePropertyPage : IPropertyPage
    {
        /// <summary>
        /// Frame callback set by SetPageSite; until it is set, dirty changes are stored but not
        /// reported.
        /// </summary>
        private IPropertyPageSite _site;
        private bool _dirty;
        private bool _loading;
        private PWAProject _project;

        public abstract Control Control { get; }

        public abstract void Apply();

        public abstract void LoadSettings();

        public abstract string Name { get; }

        /// <summary>
        /// Set only by SetObjects when the selection resolves to a project root, and cleared by
        /// Deactivate.
        /// </summary>
        internal virtual PWAProject Project
        {
            get
            {
                return _project;
            }
            set
            {
                _project = value;
            }
        }

        /// <summary>
        /// Not changed by this class; while it is true, IsDirty ignores assignments, so filling
        /// controls during load does not mark the page dirty.
        /// </summary>
        public bool Loading
        {
            get
            {
                return _loading;
            }
            set
            {
                _loading = value;
            }
        }

        public bool IsDirty
        {
            get
            {
                return _dirty;
            }
            set
            {
                // Acts only on a real change outside loading, so repeated assignments raise one
                // notification per transition.
                if (_dirty != value && !Loading)
                {
                    _dirty = value;
                    if (_site != null) _site.OnStatusChange((uint)(_dirty ? PropPageStatus.Dirty : PropPageStatus.Clean));
                }
            }
        }

        void IPropertyPage.Activate(IntPtr hWndParent, RECT[] pRect, int bModal)
        {
            NativeMethods.SetParent(this.Control.Handle, hWndParent);
        }

        int IPropertyPage.Apply()
        {
            try
            {
                Apply();
                return VSConstants.S_OK;
            }
            catch (Exception exception)
            {
                // Exceptions from the derived Apply become their HRESULT so none crosses the COM
                // boundary.
                return System.Runtime.InteropServices.Marshal.GetHRForException(exception);
            }
        }

        void IPropertyPage.Deactivate()
        {
            this.Project = null;
            this.Control.Dispose();
        }

        void IPropertyPage.GetPageInfo(PROPPAGEINFO[] pPageInfo)
        {
            global::PHP.Project.Utils.ArgumentNotNull("pPageInfo", pPageInfo);
            PROPPAGEINFO info = new PROPPAGEINFO();
            // cb must hold the marshalled size of the structure for the frame to read it.
            info.cb = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(PROPPAGEINFO));
            info.dwHelpContext = 0;
            info.pszDocString = null;
            info.pszHelpFile = null;
            info.pszTitle = Name;
            info.SIZE.cx = this.Control.Width;
            info.SIZE.cy = this.Control.Height;
            pPageInfo[0] = info;
        }

        void IPropertyPage.Help(string pszHelpDir)
        {
        }

        int IPropertyPage.IsPageDirty()
        {
            return IsDirty ? VSConstants.S_OK : VSConstants.S_FALSE;
        }

        void IPropertyPage.Move(RECT[] pRect)
        {
            global::PHP.Project.Utils.ArgumentNotNull("pRect", pRect);
            RECT r = pRect[0];
            // Only the top-left corner is applied; the control keeps its own size.
            Control.Location = new System.Drawing.Point(r.left, r.top);
        }

        void IPropertyPage.SetObjects(uint cObjects, object[] ppunk)
        {
            // Cleared first, so a call with no objects, or whose first browse object is not the
            // project root, leaves no project and skips LoadSettings.
            _project = null;
            if (cObjects == 0)
            {
                return;
            }

            if (ppunk.Length < (int)cObjects)
            {
                throw new ArgumentOutOfRangeException("cObjects");
            }

            for (int i = 0; i < (int)cObjects; i++)
            {
                // Only the first IVsBrowseObject is examined: the loop breaks after it, and it
                // yields a project only when GetProjectItem succeeds on the root item.
                IVsBrowseObject browseObject = ppunk[i] as IVsBrowseObject;
                if (browseObject != null)
                {
                    IVsHierarchy hier;
                    uint itemid;
                    if (browseObject.GetProjectItem(out hier, out itemid) == VSConstants.S_OK &&
                        itemid == VSConstants.VSITEMID_ROOT)
                    {
                        _project = PWAProject.GetProjectFromIVsHierarchy(hier);
                    }
                    break;
                }
            }
            if (_project != null) this.LoadSettings();
        }

        void IPropertyPage.SetPageSite(IPropertyPageSite pPageSite)
        {
            this._site = pPageSite;
        }

        void IPropertyPage.Show(uint nCmdShow)
        {
            Control.Visible = true;
            Control.Show();
        }

        const uint WM_KEYFIRST = 256;
        const uint WM_KEYLAST = 264;
        const uint WM_MOUSEFIRST = 512;
        const uint WM_MOUSELAST = 522;

        int IPropertyPage.TranslateAccelerator(MSG[] pMsg)
        {
            global::PHP.Project.Utils.ArgumentNotNull("pMsg", pMsg);
            MSG msg = pMsg[0];
            // Messages outside the keyboard and mouse ranges are declined with S_FALSE; others go
            // to IsDialogMessageA so the control handles dialog keys, and S_OK means it consumed
            // the message.
            if ((msg.message < WM_KEYFIRST || msg.message > WM_KEYLAST) &&
                (msg.message < WM_MOUSEFIRST || msg.message > WM_MOUSELAST))
            {
                return VSConstants.S_FALSE;
            }
            return NativeMethods.IsDialogMessageA(Control.Handle, ref msg) ? VSConstants.S_OK : VSConstants.S_FALSE;
        }
    }
}
