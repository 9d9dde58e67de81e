using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace PHP.VisualStudio.Language.Refactoring.PreviewChanges
{
    /// <summary>
    /// One row of the Preview Changes dialog: a file, or a change within it.
    /// </summary>
    internal interface IPreviewItem
    {
        /// <summary>Index of the row's image in <see cref="ImageList"/>.</summary>
        ushort Glyph { get; }

        /// <summary>Handle of the image list, or <see cref="IntPtr.Zero"/> for the dialog's own images.</summary>
        IntPtr ImageList { get; }

        bool IsExpandable { get; }

        /// <summary>The child rows, <c>null</c> when there are none.</summary>
        PreviewList Children { get; }

        __PREVIEWCHANGESITEMCHECKSTATE CheckState { get; }

        string GetText(VSTREETEXTOPTIONS options);

        /// <summary>Flips the check box; returns which rows must be refreshed.</summary>
        _VSTREESTATECHANGEREFRESH ToggleState();

        /// <summary>Shows the change in the preview text view.</summary>
        void DisplayPreview(IVsTextView view);

        void Close(VSTREECLOSEACTIONS closeAction);
    }

    /// <summary>
    /// A level of the Preview Changes tree over <see cref="IPreviewItem"/> rows.
    /// </summary>
    internal sealed class PreviewList : IVsPreviewChangesList, IVsLiteTreeList
    {
        public PreviewList(IPreviewItem[] items)
        {
            Items = items ?? throw new ArgumentNullException(nameof(items));
        }

        /// <summary>The rows of this level.</summary>
        public IPreviewItem[] Items { get; }

        public int GetFlags(out uint pFlags)
        {
            pFlags = (uint)(_VSTREEFLAGS.TF_NOINSERTDELETE | _VSTREEFLAGS.TF_NORELOCATE);
            return VSConstants.S_OK;
        }

        public int GetItemCount(out uint pCount)
        {
            pCount = (uint)Items.Length;
            return VSConstants.S_OK;
        }

        public int GetExpandedList(uint index, out int pfCanRecurse, out IVsLiteTreeList pptlNode)
        {
            pfCanRecurse = 0;
            pptlNode = IsValid(index) ? Items[index].Children : null;
            return pptlNode != null ? VSConstants.S_OK : VSConstants.E_FAIL;
        }

        public int LocateExpandedList(IVsLiteTreeList ExpandedList, out uint iIndex)
        {
            for (int i = 0; i < Items.Length; i++)
            {
                if (ReferenceEquals(Items[i].Children, ExpandedList))
                {
                    iIndex = (uint)i;
                    return VSConstants.S_OK;
                }
            }

            iIndex = 0;
            return VSConstants.E_FAIL;
        }

        public int OnClose(VSTREECLOSEACTIONS[] ptca)
        {
            var action = ptca != null && ptca.Length != 0 ? ptca[0] : VSTREECLOSEACTIONS.TCA_CLOSEANDDISCARD;
            foreach (var item in Items)
            {
                item.Close(action);
            }

            return VSConstants.S_OK;
        }

        public int GetText(uint index, VSTREETEXTOPTIONS tto, out string ppszText)
        {
            ppszText = IsValid(index) ? Items[index].GetText(tto) : null;
            return ppszText != null ? VSConstants.S_OK : VSConstants.E_FAIL;
        }

        public int GetTipText(uint index, VSTREETOOLTIPTYPE eTipType, out string ppszText)
        {
            ppszText = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GetExpandable(uint index, out int pfExpandable)
        {
            pfExpandable = IsValid(index) && Items[index].IsExpandable ? 1 : 0;
            return VSConstants.S_OK;
        }

        public int GetDisplayData(uint index, VSTREEDISPLAYDATA[] pData)
        {
            if (!IsValid(index) || pData == null || pData.Length == 0)
            {
                return VSConstants.E_FAIL;
            }

            var item = Items[index];
            pData[0].Mask = (uint)(_VSTREEDISPLAYMASK.TDM_IMAGE | _VSTREEDISPLAYMASK.TDM_SELECTEDIMAGE | _VSTREEDISPLAYMASK.TDM_STATE);
            pData[0].hImageList = item.ImageList;
            pData[0].Image = pData[0].SelectedImage = item.Glyph;
            // The check box is the state image: its index is shifted into the state image bits.
            pData[0].State = (uint)item.CheckState << 12;
            pData[0].StateMask = 0xF000;
            return VSConstants.S_OK;
        }

        public int UpdateCounter(out uint pCurUpdate, out uint pgrfChanges)
        {
            pCurUpdate = 0;
            pgrfChanges = 0;
            return VSConstants.S_OK;
        }

        public int GetListChanges(ref uint pcChanges, VSTREELISTITEMCHANGE[] prgListChanges)
        {
            pcChanges = 0;
            return VSConstants.S_OK;
        }

        public int ToggleState(uint index, out uint ptscr)
        {
            ptscr = IsValid(index) ? (uint)Items[index].ToggleState() : 0;
            return VSConstants.S_OK;
        }

        public int OnRequestSource(uint index, object pIUnknownTextView)
        {
            if (IsValid(index) && pIUnknownTextView is IVsTextView view)
            {
                Items[index].DisplayPreview(view);
            }

            return VSConstants.S_OK;
        }

        bool IsValid(uint index) => index < (uint)Items.Length;
    }
}
