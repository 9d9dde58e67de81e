/*
 * Turns a set of PHP symbol references into list rows for the Visual Studio find-symbol results
 * window, which receives this object as the search's nav info. The constructor builds one
 * NodeReferenceData per reference, reading each referenced source line once through a shared
 * SourceCodeHelper and leaving out references whose data cannot be built. The window then asks the
 * same instance for its search list and sub-lists and indexes one array for the item count, row
 * text, highlight and navigation. Double-clicking a row rebuilds a node span from the stored data
 * and opens it through NavigationHelpers.GoToDef. Most other interface members return E_NOTIMPL or
 * fixed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Syntax.Ast;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Renvilia.PHP.Refactoring;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Ast;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Text;

namespace PHP.VisualStudio.Language.Navigation
{
    /// <summary>
    /// A list of nodes representing given <see cref="NodeReference"/>s.
    /// </summary>
	internal sealed class NodeReferenceList : IVsSimpleObjectList2, IVsNavInfo, ICustomSearchListProvider
	{
        #region Fields

        /// <summary>
        /// Data for each node to avoid subsequent file openings.
        /// </summary>
        readonly NodeReferenceData[]/*!*/_nodes;

        #endregion

        #region Construction

        /// <summary>
        /// Lists with precalculated data obtained by parsing of <see cref="NodeReference"/>s collection.
        /// </summary>
        public NodeReferenceList(IEnumerable<NodeReference>/*!*/ nodes)
        {
            ExceptionUtils.ThrowIfNull(nodes);

            // precalculate all properties we need, avoid file opening twice
            var helper = new SourceCodeHelper();
            // A pooled list collects the entries, and GetArrayAndFree turns it into the final
            // array once the loop is done, so the list is not touched after that call.
            var list = ListPool<NodeReferenceData>.Allocate();

            foreach (var node in nodes)
            {
                try
                {
                    // Any exception from building an entry, including the ArgumentException thrown
                    // when a source line cannot be read, drops only that reference. The array can
                    // therefore be shorter than the input or even empty, and every index the
                    // window passes refers to this filtered array, not to the input order.
                    list.Add(new NodeReferenceData(node, helper));
                }
                catch
                {
                    // file was not loaded, won't be able to get data for such a item
                    // continue
                }
            }

            _nodes = list.GetArrayAndFree();
        }

        #endregion

        #region ICustomSearchListProvider

        /// <summary>
        /// Obtains an instance of ICustomSearchLisProvider from a node.
        /// </summary>
        /// <returns></returns>
        IVsSimpleObjectList2/*!*/ICustomSearchListProvider.GetSearchList()
        {
            // The list is its own search list, so the window reads rows directly from the
            // precomputed array.
            return this;
        }

        #endregion

		#region IVsNavInfo Members

        public int EnumCanonicalNodes(out IVsEnumNavInfoNodes ppEnum)
        {
            ppEnum = null;
            // Canonical and presentation node enumeration are not provided, so the window cannot
            // break this nav info into path nodes.
            return VSConstants.E_NOTIMPL;
        }

        public int EnumPresentationNodes(uint dwFlags, out IVsEnumNavInfoNodes ppEnum)
        {
            ppEnum = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GetLibGuid(out Guid pGuid)
        {
            // No library GUID is reported, but the call still succeeds so the search can go ahead.
            pGuid = Guid.Empty;
            return VSConstants.S_OK;
        }

        public int GetSymbolType(out uint pdwType)
        {
            // The nav info describes itself as a containment list.
            pdwType = (uint)_LIB_LISTTYPE.LLT_CONTAINMENT;
            return VSConstants.S_OK;
        }

		#endregion

		#region IVsSimpleObjectList2 Members

        int IVsSimpleObjectList2.CanDelete(uint index, out int pfOK)
        {
            // Rows cannot be deleted, and DoDelete returns S_FALSE to match.
            pfOK = 0;// false
            return VSConstants.S_OK;
        }

        int IVsSimpleObjectList2.CanGoToSource(uint index, VSOBJGOTOSRCTYPE SrcType, out int pfOK)
        {
            // Every row claims go-to-source support, which GoToSource handles for any source type.
            pfOK = 1; // true
            return VSConstants.S_OK;
        }

        int IVsSimpleObjectList2.CanRename(uint index, string pszNewName, out int pfOK)
        {
            pfOK = 0; // false
            return VSConstants.S_OK;
        }

        int IVsSimpleObjectList2.CountSourceItems(uint index, out IVsHierarchy ppHier, out uint pItemid, out uint pcItems)
        {
            // No hierarchy item backs a row, so the window gets null and zero counts.
            ppHier = null;
            pItemid = 0;
            pcItems = 0;
            return VSConstants.S_OK;
        }

        int IVsSimpleObjectList2.DoDelete(uint index, uint grfFlags)
        {
            return VSConstants.S_FALSE;
        }

        int IVsSimpleObjectList2.DoDragDrop(uint index, IDataObject pDataObject, uint grfKeyState, ref uint pdwEffect)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IVsSimpleObjectList2.DoRename(uint index, string pszNewName, uint grfFlags)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IVsSimpleObjectList2.EnumClipboardFormats(uint index, uint grfFlags, uint celt, VSOBJCLIPFORMAT[] rgcfFormats, uint[] pcActual)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IVsSimpleObjectList2.FillDescription2(uint index, uint grfOptions, IVsObjectBrowserDescription3 pobDesc)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IVsSimpleObjectList2.GetBrowseObject(uint index, out object ppdispBrowseObj)
        {
            ppdispBrowseObj = null;
            return VSConstants.E_NOTIMPL;
        }

        int IVsSimpleObjectList2.GetCapabilities2(out uint pgrfCapabilities)
        {
            // No extra list capabilities are reported.
            pgrfCapabilities = 0;
            return VSConstants.S_OK;
        }

        int IVsSimpleObjectList2.GetCategoryField2(uint index, int Category, out uint pfCatField)
        {
            pfCatField = 0;
            return VSConstants.E_NOTIMPL;
        }

        int IVsSimpleObjectList2.GetClipboardFormat(uint index, uint grfFlags, FORMATETC[] pFormatetc, STGMEDIUM[] pMedium)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IVsSimpleObjectList2.GetContextMenu(uint index, out Guid pclsidActive, out int pnMenuId, out IOleCommandTarget ppCmdTrgtActive)
        {
            pclsidActive = Guid.Empty;
            pnMenuId = 0;
            ppCmdTrgtActive = null;

            return VSConstants.E_NOTIMPL;
        }

        int IVsSimpleObjectList2.GetDisplayData(uint index, VSTREEDISPLAYDATA[] pData)
        {
            // The index comes straight from the window and must lie within the array built by the
            // constructor.
            var ref_ = _nodes[index];

            // glyph
            ushort glyph = (ushort)ref_.Glyph;

            // state:
            _VSTREEDISPLAYSTATE state = _VSTREEDISPLAYSTATE.TDS_FORCESELECT;
            pData[0].Image = pData[0].SelectedImage = glyph;
            // The highlight offset adds the prefix length because the row text is Prefix followed
            // by LineString. For example, FileName "a.php" at (3, 8) gives the prefix "a.php - (3,
            // 8): " of 16 characters, so a span starting at 4 in the trimmed line is highlighted
            // from 20.
            pData[0].ForceSelectStart = (ushort)(ref_.Span.Start + ref_.Prefix.Length);
            pData[0].ForceSelectLength = (ushort)ref_.Span.Length;
            // References not marked safe are drawn in gray.
            if (!ref_.IsSafe) state |= _VSTREEDISPLAYSTATE.TDS_GRAYTEXT;
            // The mask lists only image, state and highlight; the row text comes separately from
            // GetTextWithOwnership.
            pData[0].Mask = (uint)(_VSTREEDISPLAYMASK.TDM_IMAGE | _VSTREEDISPLAYMASK.TDM_SELECTEDIMAGE | _VSTREEDISPLAYMASK.TDM_STATE | _VSTREEDISPLAYMASK.TDM_FORCESELECT);
            // State and StateMask are the same value, so only force-select and, when set, gray
            // text are applied.
            pData[0].State = pData[0].StateMask = (uint)state;

            return VSConstants.S_OK;
        }

        int IVsSimpleObjectList2.GetExpandable3(uint index, uint ListTypeExcluded, out int pfExpandable)
        {
            pfExpandable = 0;
            // Rows never expand, so the result stays one flat list.
            return VSConstants.S_OK;
        }

        int IVsSimpleObjectList2.GetExtendedClipboardVariant(uint index, uint grfFlags, VSOBJCLIPFORMAT[] pcfFormat, out object pvarFormat)
        {
            pvarFormat = null;
            return VSConstants.E_NOTIMPL;
        }

        int IVsSimpleObjectList2.GetFlags(out uint pFlags)
        {
            pFlags = 0xFF;
            return VSConstants.S_OK;
        }

        int IVsSimpleObjectList2.GetItemCount(out uint pCount)
        {
            // The count is the number of entries that were built, not the number of references
            // passed in.
            pCount = (uint)_nodes.Length;
            return VSConstants.S_OK;
        }

        int IVsSimpleObjectList2.GetList2(uint index, uint ListType, uint flags, VSOBSEARCHCRITERIA2[] pobSrch, out IVsSimpleObjectList2 ppIVsSimpleObjectList2)
        {
            // Any request for a sub-list returns this same list, whatever the index or list type.
            ppIVsSimpleObjectList2 = this;
            return VSConstants.S_OK;
        }

        int IVsSimpleObjectList2.GetMultipleSourceItems(uint index, uint grfGSI, uint cItems, VSITEMSELECTION[] rgItemSel)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IVsSimpleObjectList2.GetNavInfo(uint index, out IVsNavInfo ppNavInfo)
        {
            ppNavInfo = null;
            return VSConstants.E_NOTIMPL;
        }

        int IVsSimpleObjectList2.GetNavInfoNode(uint index, out IVsNavInfoNode ppNavInfoNode)
        {
            ppNavInfoNode = null;
            return VSConstants.E_NOTIMPL;
        }

        int IVsSimpleObjectList2.GetProperty(uint index, int propid, out object pvar)
        {
            pvar = null;

            // Only three properties are answered; all others return E_NOTIMPL with a null value.
            switch ((_VSOBJLISTELEMPROPID)propid)
            {
                case _VSOBJLISTELEMPROPID.VSOBJLISTELEMPROPID_COMPONENTPATH:
                    // The component path is the script file name stored in the entry.
                    pvar = _nodes[index].FileName;
                    break;
                case _VSOBJLISTELEMPROPID.VSOBJLISTELEMPROPID_SUPPORTSCALLSTO:
                case _VSOBJLISTELEMPROPID.VSOBJLISTELEMPROPID_SUPPORTSCALLSFROM:
                    // Calls-to and calls-from browsing are turned off for these rows.
                    pvar = false;
                    break;
                default:
                    return VSConstants.E_NOTIMPL;
            }

            return VSConstants.S_OK;
        }

        int IVsSimpleObjectList2.GetSourceContextWithOwnership(uint index, out string pbstrFilename, out uint pulLineNum)
        {
            pbstrFilename = null;
            pulLineNum = 0;
            return VSConstants.E_NOTIMPL;
        }

        int IVsSimpleObjectList2.GetTextWithOwnership(uint index, VSTREETEXTOPTIONS tto, out string pbstrText)
        {
            // Only the default text option gets text; any other option returns S_FALSE with null.
            if (tto == VSTREETEXTOPTIONS.TTO_DEFAULT)
            {
                var ref_ = _nodes[index];
                // This concatenation must match the prefix offset added in GetDisplayData, or the
                // highlight lands on the wrong characters.
                pbstrText = ref_.Prefix + ref_.LineString;
                return VSConstants.S_OK;
            }
            else
            {
                pbstrText = null;
                return VSConstants.S_FALSE;
            }
        }

        int IVsSimpleObjectList2.GetTipTextWithOwnership(uint index, VSTREETOOLTIPTYPE eTipType, out string pbstrText)
        {
            pbstrText = null;
            return VSConstants.E_NOTIMPL;
        }

        int IVsSimpleObjectList2.GetUserContext(uint index, out object ppunkUserCtx)
        {
            ppunkUserCtx = null;
            return VSConstants.E_NOTIMPL;
        }

        int IVsSimpleObjectList2.GoToSource(uint index, VSOBJGOTOSRCTYPE SrcType)
        {
            // The source type is ignored. A fresh node span is built from the stored data and
            // GoToDef opens it as a provisional preview document.
            NavigationHelpers.GoToDef(_nodes[index].GetNodeSpan());
            return VSConstants.S_OK;
        }

        int IVsSimpleObjectList2.LocateNavInfoNode(IVsNavInfoNode pNavInfoNode, out uint pulIndex)
        {
            pulIndex = 0;
            return VSConstants.E_NOTIMPL;
        }

        int IVsSimpleObjectList2.OnClose(VSTREECLOSEACTIONS[] ptca)
        {
            // Nothing is held that needs releasing when the list closes.
            return VSConstants.S_OK;
        }

        int IVsSimpleObjectList2.QueryDragDrop(uint index, IDataObject pDataObject, uint grfKeyState, ref uint pdwEffect)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IVsSimpleObjectList2.ShowHelp(uint index)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IVsSimpleObjectList2.UpdateCounter(out uint pCurUpdate)
        {
            // The counter is always 0, so the list never reports that it has changed.
            pCurUpdate = 0;
            return VSConstants.S_OK;
        }

        #endregion

        #region NodeReferenceData

        /// <summary>
        /// Precalculated node data.
        /// </summary>
        struct NodeReferenceData
        {
            /// <summary>
            /// Line of text obtained from source and trimmed.
            /// </summary>
            public string/*!*/LineString;

            /// <summary>
            /// Position of the reference.
            /// </summary>
            public ShortPosition Position;

            /// <summary>
            /// Name of PHP script.
            /// </summary>
            public string/*!*/ FileName;

            /// <summary>
            /// Span of the reference including keywords.
            /// </summary>
            public Span Span;

            /// <summary>
            /// If the reference is safe to change.
            /// </summary>
            public bool IsSafe;

            /// <summary>
            /// Glyph representing the reference.
            /// </summary>
            public int Glyph;

            /// <summary>
            /// Containig project.
            /// </summary>
            readonly IProject/*!*/_project;

            /// <summary>
            /// String to be printed before the node.
            /// </summary>
            public string Prefix
            {
                // The prefix is rebuilt on each access from the file name and stored position, in
                // the form "FileName - (line, column): ".
                get { return string.Format("{0} - ({1}, {2}): ", FileName, Position.Line, Position.Column); }
            }

            /// <summary>
            /// Gets a <see cref="INodeSpan"/> created for this instance.
            /// </summary>
            /// <returns></returns>
            public INodeSpan/*!*/GetNodeSpan()
            {
                // Entries from a Phar project get a span bound to that project so navigation can
                // find the file inside the archive. All other entries get a span from the file
                // name and position.
                var phar_project = _project as PharProject;
                if (phar_project != null)
                    return new PharNodeSpan(phar_project, FileName, Position.Line, Position.Column);

                return NodeSpanFactory.CreateSpanRef(FileName, Position);
            }

            /// <summary>
            /// Prepares node data for a node reference.
            /// </summary>
            public NodeReferenceData(NodeReference/*!*/ noderef, SourceCodeHelper/*!*/ helper)
            {
                // File name, safety flag, glyph and project are set before the special case below,
                // so even whole-item entries carry them.
                var file = noderef.File;
                this.FileName = file.FileName;
                this.IsSafe = noderef.IsSafe;
                this.Glyph = GetGlyph(noderef);
                this._project = file.Project;

                // special case - vs item
                if ((noderef.Span.IsEmpty || !noderef.Span.IsValid) && noderef.Span.Start == 0)
                {
                    // {Hierarchy}->...->{PhpProject}->{PhpFile}
                    this.LineString = string.Empty;
                    // An empty or invalid span starting at 0 stands for a whole project item and
                    // not a piece of text. No file is read, and the line text, span and position
                    // stay empty.
                    this.Span = default(Span);
                    this.Position = default(ShortPosition);
                    return;
                }

                // load file and prepare line info
                var line = helper.GetSourceLine(file, noderef.Span);
                // A null line turns into an exception, which the list constructor catches, so the
                // reference is left out.
                if (line == null) throw new System.ArgumentException("File '" + file.FileName + "' cannot be read.", "file");

                // get info we need for the list item
                this.Position = new ShortPosition(line.Line, line.Span.Start);
                // The position stores the line number and the span's start column within that
                // line.
                var lineText = line.Text;
                var lstrip = lineText.TrimStart();
                // This is the number of leading whitespace characters removed. For "    $x =
                // foo();" with the span at 9, the index is 4, so the span moves to 5 and still
                // points at "foo" in "$x = foo();".
                int lstrip_index = lineText.Length - lstrip.Length;
                // Trim also removes trailing whitespace, which is why the span length is clamped
                // below.
                this.LineString = lstrip.Trim();
                this.Span = new Span(line.Span.Start - lstrip_index, line.Span.Length);
                int maxspan_len = LineString.Length - Span.Start;
                // The span is cut so it ends within the trimmed text, and its length never goes
                // below 0. For example, with LineString length 11, start 5 and length 10, the
                // space left is 6, giving Span(5, 6).
                if (Span.Length > maxspan_len) Span = new Span(Span.Start, Math.Max(maxspan_len, 0));
            }

            /// <summary>
            /// Methods, functions and types use GlyphFactory; constants, fields and enum cases get
            /// fixed glyph numbers. A type declaration gets its own glyph only when the reference
            /// span is exactly its name span; other references inside it fall through to the
            /// default glyph.
            /// </summary>
            static int GetGlyph(NodeReference noderef)
            {
                var element = noderef.Element;
                if (element is MethodDecl) return GlyphFactory.GetGlyph((MethodDecl)element);
                if (element is FunctionDecl) return GlyphFactory.GetGlyph((FunctionDecl)element);
                if (element is ClassConstantDecl || element is GlobalConstantDecl) return 6;
                if (element is FieldDecl) return 42;
                if (element is EnumCaseDecl) return 24;
                if (element is TypeDecl && ((TypeDecl)element).Name.Span == noderef.Span) return GlyphFactory.GetGlyph((TypeDecl)element);

                // return default PHP glyph
                return 208;
            }
        }
        #endregion
    }
}
