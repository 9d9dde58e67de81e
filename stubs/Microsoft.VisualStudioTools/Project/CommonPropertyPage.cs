// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools.Project), which no registry
// serves: a project property page hosting a Windows Forms control, written from the PHP project
// package's calls and overrides.
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudioTools.Project
{
    /// <summary>
    /// A page of the project properties: the shell gives it the project (through SetObjects), the
    /// page loads the settings into its control and applies them when the user accepts.
    /// </summary>
    [ComVisible(true)]
    public abstract class CommonPropertyPage : IPropertyPage
    {
        private IPropertyPageSite _site;
        private bool _dirty;
        private IVsHierarchy _hierarchy;

        /// <summary>The control shown on the page.</summary>
        public abstract Control Control { get; }

        /// <summary>The title of the page.</summary>
        public abstract string Name { get; }

        /// <summary>Reads the settings of <see cref="Project"/> into the control.</summary>
        public abstract void LoadSettings();

        /// <summary>Writes the settings of the control to <see cref="Project"/>.</summary>
        public abstract void Apply();

        /// <summary>The project of the page, when the hierarchy is a project of this framework.</summary>
        public CommonProjectNode Project { get; private set; }

        /// <summary>The hierarchy the page edits; setting it finds the project node behind it.</summary>
        internal virtual IVsHierarchy Hierarchy
        {
            get => _hierarchy;
            set
            {
                _hierarchy = value;
                Project = value as CommonProjectNode;
            }
        }

        /// <summary>True while the settings are being loaded, so changes of the control do not mark the page dirty.</summary>
        public bool Loading { get; set; }

        /// <summary>Whether the page has changes to apply; the shell is told when this changes.</summary>
        public bool IsDirty
        {
            get => _dirty;
            set
            {
                if (_dirty == value || Loading) return;
                _dirty = value;
                _site?.OnStatusChange((uint)(value ? PROPPAGESTATUS.PROPPAGESTATUS_DIRTY : PROPPAGESTATUS.PROPPAGESTATUS_CLEAN));
            }
        }

        /// <summary>The objects the page edits: project nodes or browse objects of configurations.</summary>
        protected object[] SelectedObjects { get; private set; } = new object[0];

        /// <summary>Takes the objects the page edits; the project comes from the first one that has a hierarchy.</summary>
        public virtual void SetObjects(uint count, object[] punk)
        {
            SelectedObjects = punk == null ? new object[0] : (object[])punk.Clone();
            if (count == 0 || punk == null)
            {
                Hierarchy = null;
                return;
            }
            foreach (var obj in punk)
            {
                IVsHierarchy hierarchy = obj as IVsHierarchy;
                if (hierarchy == null && obj is IVsBrowseObject browse && ErrorHandler.Succeeded(browse.GetProjectItem(out var hier, out _)))
                {
                    hierarchy = hier;
                }
                if (hierarchy == null && obj is IVsCfgBrowseObject cfgBrowse && ErrorHandler.Succeeded(cfgBrowse.GetProjectItem(out var cfgHier, out _)))
                {
                    hierarchy = cfgHier;
                }
                if (hierarchy != null)
                {
                    Hierarchy = hierarchy;
                    break;
                }
            }
            LoadSettings();
        }

        #region IPropertyPage

        void IPropertyPage.Activate(IntPtr hWndParent, RECT[] pRect, int bModal)
        {
            var control = Control;
            control.CreateControl();
            NativeMethods.SetParent(control.Handle, hWndParent);
            if (pRect != null && pRect.Length > 0) Move(pRect);
            control.Visible = true;
        }

        int IPropertyPage.Apply()
        {
            try
            {
                Apply();
                return VSConstants.S_OK;
            }
            catch (Exception e)
            {
                return Marshal.GetHRForException(e);
            }
        }

        void IPropertyPage.Deactivate()
        {
            Control.Visible = false;
        }

        void IPropertyPage.GetPageInfo(PROPPAGEINFO[] pPageInfo)
        {
            if (pPageInfo == null || pPageInfo.Length == 0) throw new ArgumentNullException(nameof(pPageInfo));
            var info = new PROPPAGEINFO
            {
                cb = (uint)Marshal.SizeOf(typeof(PROPPAGEINFO)),
                dwHelpContext = 0,
                pszDocString = null,
                pszHelpFile = null,
                pszTitle = Name,
                SIZE = { cx = Control.Width, cy = Control.Height },
            };
            pPageInfo[0] = info;
        }

        void IPropertyPage.Help(string pszHelpDir)
        {
        }

        int IPropertyPage.IsPageDirty() => IsDirty ? VSConstants.S_OK : VSConstants.S_FALSE;

        void IPropertyPage.Move(RECT[] pRect) => Move(pRect);

        private void Move(RECT[] pRect)
        {
            var r = pRect[0];
            Control.Location = new System.Drawing.Point(r.left, r.top);
            Control.Size = new System.Drawing.Size(r.right - r.left, r.bottom - r.top);
        }

        void IPropertyPage.SetObjects(uint cObjects, object[] ppunk) => SetObjects(cObjects, ppunk);

        void IPropertyPage.SetPageSite(IPropertyPageSite pPageSite) => _site = pPageSite;

        void IPropertyPage.Show(uint nCmdShow)
        {
            Control.Visible = nCmdShow != 0;
            if (Control.Visible) Control.Show(); else Control.Hide();
        }

        int IPropertyPage.TranslateAccelerator(MSG[] pMsg) => VSConstants.S_FALSE;

        #endregion

        private static class NativeMethods
        {
            [DllImport("user32.dll")]
            public static extern IntPtr SetParent(IntPtr hWnd, IntPtr hWndParent);
        }
    }
}
