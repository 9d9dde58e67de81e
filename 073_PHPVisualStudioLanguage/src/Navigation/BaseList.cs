using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Helpers;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using PHP.VisualStudio.Language.Resources;
using System.Linq;
using Renvilia.PHP.Syntax;
namespace PHP.VisualStudio.Language.Navigation {
	/// <summary>
	/// Base class for tree list. Implements basic functionality needed by the object hierarchy browser.
	/// It doesn't depend on our list (it is not the concrete implementation). 
	/// It may be a list of external files, functions, or classes, or something else.
	/// </summary>
	/// <remarks>Implements IVsSimpleObjectList2.</remarks>
	internal abstract class BaseList : IVsSimpleObjectList2 {
		/// <summary>
		/// Gets item count.
		/// </summary>
		protected abstract int GetItemsCount();
		/// <summary>
		/// Gets label for item on the <paramref name="index"/>.
		/// </summary>
		/// <param name="index">Index of the item.</param>
		/// <returns>Item label.</returns>
		protected abstract string GetItemLabel(int index);
		/// <summary>
		/// Gets description for item on the <paramref name="index"/>.
		/// </summary>
		/// <param name="index">Index of the item.</param>
		/// <returns>Item description.</returns>
		protected virtual string GetItemDescription(int index) {
			return null;
		}
		/// <summary>
		/// Gets image list index for the specified list item.
		/// </summary>
		/// <param name="index">Index of the item.</param>
		/// <returns>Image index for item on the <paramref name="index"/>.</returns>
		protected abstract int GetItemGlyph(int index);
		/// <summary>
		/// Gets node stored on <paramref name="index"/>.
		/// </summary>
		/// <param name="index">Index of the item.</param>
		/// <returns>Node on the <paramref name="index"/> if exists; otherwise <c>null</c>.</returns>
		protected virtual BaseNode GetItem(int index) {
			return null;
		}
		/// <summary>
		/// Determines whether there is an item on the <paramref name="index"/> that can be expanded.
		/// </summary>
		/// <param name="index">Index of the item.</param>
		/// <returns>Value indicating whether there is the expandable item.</returns>
		protected virtual bool IsExpandable(int index) {
			return false;
		}
		/// <summary>
		/// Defaults to true for every index, so a list whose items carry no node still reports
		/// go-to-source; GoToSource then answers S_FALSE when GetItem returns null.
		/// </summary>
		protected virtual bool CanGoToSource(int index) {
			return true;
		}
		protected abstract uint GetItemCategoryField(int index, LIB_CATEGORY category);
		protected abstract IVsSimpleObjectList2 GetList(int index, _LIB_LISTTYPE listType);
		protected uint _updateCounter;
		private readonly _LIB_LISTTYPE listType;
		/// <summary>
		/// The all-ones value (0xFFFFFFFF) that the object browser passes to mean the list itself
		/// rather than one of its items.
		/// </summary>
		protected uint NULLINDEX {
			get {
				return unchecked((uint)(-1));
			}
		}
		public BaseList(_LIB_LISTTYPE listType) {
			this.listType = listType;
		}

		#region IVsSimpleObjectList2
		public int CanDelete(uint index, out int pfOK) {
			pfOK = 0;
			// No support for deleting
			return VSConstants.E_NOTIMPL;
		}

		/// <summary>
		/// Only the int overload decides; the source type is ignored, so every kind of go-to-source
		/// gets the same answer.
		/// </summary>
		public virtual int CanGoToSource(uint index, VSOBJGOTOSRCTYPE SrcType,
			out int pfOK) {
			pfOK = this.CanGoToSource((int)index) ? 1 : 0;
			return VSConstants.S_OK;
		}

		public int CanRename(uint index, string pszNewName, out int pfOK) {
			//We don't support renaming of items
			pfOK = 0;
			return VSConstants.E_NOTIMPL;
		}

		/// <summary>
		/// Reports no hierarchy and zero items with S_OK, meaning items have no source items of
		/// their own.
		/// </summary>
		public int CountSourceItems(uint index, out IVsHierarchy ppHier,
			out uint pItemid,
			out uint pcItems) {
			ppHier = null;
			pItemid = 0;
			pcItems = 0;
			return VSConstants.S_OK;
		}

		public int DoDelete(uint index, uint grfFlags) {
			// No support for deleting
			return VSConstants.E_NOTIMPL;
		}

		public int DoDragDrop(uint index, IDataObject pDataObject, uint grfKeyState, ref uint pdwEffect) {
			// No support for drag and drop
			return VSConstants.E_NOTIMPL;
		}

		public int DoRename(uint index, string pszNewName, uint grfFlags) {
			// We don't support renaming items
			return VSConstants.E_NOTIMPL;
		}

		public int EnumClipboardFormats(uint index, uint grfFlags, uint celt, VSOBJCLIPFORMAT[] rgcfFormats, uint[] pcActual) {
			// We don't support migrating this item to the clipboard
			return VSConstants.E_NOTIMPL;
		}

		/// <summary>
		/// Fills the descriptions.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <param name="grfOptions">The grf options.</param>
		/// <param name="pobDesc">The pob desc.</param>
		/// <returns>Always E_NOTIMPL.</returns>
		public int FillDescription(uint index, uint grfOptions, IVsObjectBrowserDescription2 pobDesc) {
			//We don't support the simple description. Returning E_NOTIMPL.
			return VSConstants.E_NOTIMPL;
		}

		/// <summary>
		/// The name goes into the name section; the description follows two line breaks in the misc
		/// section so it sits apart from the name. A null label or a blank description is skipped.
		/// </summary>
		public virtual int FillDescription2(uint index, uint grfOptions, IVsObjectBrowserDescription3 pobDesc) {
			string itemName = this.GetItemLabel((int)index);
			string itemDescription = this.GetItemDescription((int)index);
			if (itemName != null) {
				pobDesc.AddDescriptionText3(itemName, VSOBDESCRIPTIONSECTION.OBDS_NAME, null);
			}
			if (!string.IsNullOrWhiteSpace(itemDescription)) {
				pobDesc.AddDescriptionText3("\n\n" + itemDescription,
					VSOBDESCRIPTIONSECTION.OBDS_MISC, null);
			}
			return VSConstants.S_OK;
		}

		public int GetBrowseObject(uint index, out object ppdispBrowseObj) {
			// In real usage of the library viewer they use this to get
			// to some additional properties. We don't support it, therefore
			// we return E_NOTIMPL.
			ppdispBrowseObj = null;
			return VSConstants.E_NOTIMPL;
		}

		/// <summary>
		/// Gets the capabilities2.
		/// </summary>
		/// <param name="pgrfCapabilities">The pgrf capabilities.</param>
		/// <returns>Always 0.</returns>
		public virtual int GetCapabilities2(out uint pgrfCapabilities) {
			// For our simple object browser, we don't need another
			// Capabilities. The basic is the best.
			pgrfCapabilities = 0;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Maps the glyph's visibility to an access category; anything not private, protected or
		/// internal, including unknown glyphs, counts as public.
		/// </summary>
		protected static _LIBCAT_MEMBERACCESS GlyphToMemberAccessCategoryField(int glyph) {
			var visibility = GlyphFactory.VisibilityGlyph(glyph);
			return visibility == GlyphFactory.Visibility.Private
				? _LIBCAT_MEMBERACCESS.LCMA_PRIVATE :
				visibility == GlyphFactory.Visibility.Protected
				? _LIBCAT_MEMBERACCESS.LCMA_PROTECTED :
				visibility == GlyphFactory.Visibility.Internal ?
				_LIBCAT_MEMBERACCESS.LCMA_PACKAGE
				: _LIBCAT_MEMBERACCESS.LCMA_PUBLIC;
		}

		/// <summary>
		/// The order of the checks matters: method and property bits win over the type check, and
		/// type-member constants are tested before type-member traits. A null node or a kind
		/// matching no branch gives no member type (0).
		/// </summary>
		protected static _LIBCAT_MEMBERTYPE NodeTypeToMemberType(BaseNode node) {
			if (node != null) {
				var kind = node.Kind;
				if ((kind & NodeKind.Method) == NodeKind.Method) {
					return _LIBCAT_MEMBERTYPE.LCMT_METHOD;
				}
				if ((kind & NodeKind.Property) == NodeKind.Property) {
					return _LIBCAT_MEMBERTYPE.LCMT_PROPERTY;
				}
				if ((kind & NodeKind.Type) == 0) {
					if ((kind & NodeKind.Function) != 0) {
						return _LIBCAT_MEMBERTYPE.LCMT_FUNCTION;
					}
					if ((kind & NodeKind.Constant) != 0) {
						return _LIBCAT_MEMBERTYPE.LCMT_CONSTANT;
					}
				} else {
					if ((kind & (NodeKind.Member | NodeKind.Constant)) == (NodeKind.Member | NodeKind.Constant))
						return _LIBCAT_MEMBERTYPE.LCMT_FIELD;
					if ((kind & (NodeKind.Member | NodeKind.Trait)) == (NodeKind.Member | NodeKind.Trait))
						return _LIBCAT_MEMBERTYPE.LCMT_METHOD;
				}
			}

			return default(_LIBCAT_MEMBERTYPE);
		}

		/// <summary>
		/// For the list itself only LC_LISTTYPE is answered, with the list type given to the
		/// constructor. A zero field from any source turns into E_NOTIMPL, so subclasses must
		/// return 0 for categories they do not support.
		/// </summary>
		public virtual int GetCategoryField2(uint index, int Category, out uint pfCatField) {
			var cat = (LIB_CATEGORY)Category;
			if (index == NULLINDEX) {
				if (cat == LIB_CATEGORY.LC_LISTTYPE) {
					pfCatField = (uint)this.listType;
				}
				else {
					pfCatField = 0;
				}
			} else {
				pfCatField = GetItemCategoryField((int)index, cat);
			}
			return (pfCatField != 0) ? VSConstants.S_OK : VSConstants.E_NOTIMPL;
		}

		//Returns data for a single tree item
		public virtual int GetDisplayData(uint index, VSTREEDISPLAYDATA[] pData) {
			// The index is unsigned, so the "< 0" test never holds; NULLINDEX is rejected by the
			// upper bound. Only pData[0] is written, so callers must pass at least one element.
			if (pData == null || index < 0 || index >= GetItemsCount()) {
				return VSConstants.E_INVALIDARG;
			}

			int glyph = GetItemGlyph((int)index);

			// The glyph is cast to ushort, so it must lie within 0 to 65535; larger or negative
			// values wrap.
			pData[0].Image = (ushort)glyph;
			pData[0].SelectedImage = (ushort)glyph;

			return VSConstants.S_OK;
		}

		//This method deviates from the normal CATID model and enables
		//VSTREECLIPBOARDFORMATS to be separately controlled from the
		//IVsObjectBrowserDescription2::SetClipboardText method
		public int GetClipboardFormat(uint index, uint grfFlags, FORMATETC[] pFormatetc, STGMEDIUM[] pMedium) {
			// Copy/paste not supported.
			return VSConstants.E_NOTIMPL;
		}

		/// <summary>
		/// Get the context menu associated with the specified tree node.
		/// </summary>
		/// <param name="index">Index for which the id of context menu is returned.</param>
		/// <param name="pclsidActive">The guid of the context menu to display.</param>
		/// <param name="pnMenuId">The id of the context menu to display.</param>
		/// <param name="ppCmdTrgtActive">The command target of the context menu to display.</param>
		/// <returns>Always E_NOTIMPL.</returns>
		public int GetContextMenu(uint index, out Guid pclsidActive, out int pnMenuId, out IOleCommandTarget ppCmdTrgtActive) {
			// The simple object browser don't support context menus
			pclsidActive = Guid.Empty;
			pnMenuId = 0;
			ppCmdTrgtActive = null;
			return VSConstants.E_NOTIMPL;
		}

		public int GetExpandable(uint index, out int pfExpandable) {
			pfExpandable = this.IsExpandable((int)index) ? 1 : 0;
			return VSConstants.S_OK;
		}

		public int GetExpandable3(uint index, uint ListTypeExcluded, out int pfExpandable) {
			//The simple library manager doesn't support anything 
			//like listtypeexcluded, ignoring ListTypeExcluded and 
			//and just call the GetExpandable parameter
			return GetExpandable(index, out pfExpandable);
		}

		//This does the expanding of the certain item type
		public virtual int GetList2(uint index, uint ListType, uint flags,
			VSOBSEARCHCRITERIA2[] pobSrch, out IVsSimpleObjectList2 ppList) {
			// NULLINDEX asks for this list itself; otherwise the subclass builds the child list. A
			// null child gives S_FALSE, which tells the browser there is nothing to expand.
			ppList = index == NULLINDEX ? this : this.GetList((int)index, (_LIB_LISTTYPE)ListType);
			return ppList is null ? VSConstants.S_FALSE : VSConstants.S_OK;
		}

		public int GetExtendedClipboardVariant(uint index, uint grfFlags, VSOBJCLIPFORMAT[] pcfFormat, out object pvarFormat) {
			//The simple library manager doesn't support getting extended clipboard.
			pvarFormat = null;
			return VSConstants.E_NOTIMPL;
		}

		public int GetFlags(out uint pFlags) {
			// These are the flags the list advertises; several of the matching operations here
			// return E_NOTIMPL.
			pFlags = (uint)_LIB_LISTCAPABILITIES.LLC_HASBROWSEOBJ
				| (uint)_LIB_LISTCAPABILITIES.LLC_HASDESCPANE
				| (uint)_LIB_LISTCAPABILITIES.LLC_HASSOURCECONTEXT
				| (uint)_LIB_LISTCAPABILITIES.LLC_HASCOMMANDS
				| (uint)_LIB_LISTCAPABILITIES.LLC_ALLOWDRAGDROP
				| (uint)_LIB_LISTCAPABILITIES.LLC_ALLOWRENAME
				| (uint)_LIB_LISTCAPABILITIES.LLC_ALLOWDELETE
				| (uint)_LIB_LISTCAPABILITIES.LLC_ALLOWSCCOPS;
			return VSConstants.S_OK;
		}

		//Returns the number of items in the list
		public int GetItemCount(out uint pCount) {
			pCount = (uint)this.GetItemsCount();
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Assigning the local array has no effect on the caller; the count is left as passed in.
		/// </summary>
		public int GetListChanges(ref uint pcChanges, VSTREELISTITEMCHANGE[] prgListChanges) {
			prgListChanges = null;
			return VSConstants.S_OK;
		}

		public int GetMultipleSourceItems(uint index, uint grfGSI, uint cItems, out VSITEMSELECTION[] rgItemSel) {
			rgItemSel = null;
			return VSConstants.E_NOTIMPL;
		}

		public int GetMultipleSourceItems(uint index, uint grfGSI, uint cItems, VSITEMSELECTION[] rgItemSel) {
			return VSConstants.E_NOTIMPL;
		}

		public int GetNavigationInfo2(uint index, VSOBNAVIGATIONINFO3[] pobNav) {
			// The simple object browser does not have any additional
			// navigation wired with the node.
			return VSConstants.E_NOTIMPL;
		}

		public int GetNavInfo(uint index, out IVsNavInfo ppNavInfo) {
			ppNavInfo = null;
			return VSConstants.E_NOTIMPL;
		}

		public int GetNavInfoNode(uint index, out IVsNavInfoNode ppNavInfoNode) {
			ppNavInfoNode = null;
			return VSConstants.E_NOTIMPL;
		}

		//Returns the value of a specified property
		//This is where various aspects of each item are controlled
		public int GetProperty(uint index, int propid, out object pvar) {
			pvar = null;
			switch ((_VSOBJLISTELEMPROPID)propid) {
				case _VSOBJLISTELEMPROPID.VSOBJLISTELEMPROPID_FULLNAME:
					pvar = GetItemLabel((int)index);
					break;

				case _VSOBJLISTELEMPROPID.VSOBJLISTELEMPROPID_SUPPORTSCALLSTO:
					pvar = false;
					break;

				case _VSOBJLISTELEMPROPID.VSOBJLISTELEMPROPID_SUPPORTSCALLSFROM:
					pvar = false;
					break;

				// Library items report their library name; otherwise the file name is used. A null
				// node or span gives a null path with S_OK.
				case _VSOBJLISTELEMPROPID.VSOBJLISTELEMPROPID_COMPONENTPATH:
					BaseNode node = GetItem((int)index);
					string library = null;
					if (node != null) {
						var spn = node.NodeSpan;
						if (spn != null) {
							library = spn.LibraryName ?? spn.FileName;
						}
					}
					pvar = library;
					break;

				default:
					return VSConstants.E_NOTIMPL;
			}
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Only items from source files get a location: spans with a library name, or whose primary
		/// position is invalid, return S_FALSE with a null or unlined result.
		/// </summary>
		public int GetSourceContextWithOwnership(uint index, out string pszFilename, out uint pulLineNum) {
			pszFilename = null;
			pulLineNum = 0;
			var node = GetItem((int)index);
			if (node != null) {
				INodeSpan span = node.NodeSpan;
				if (span != null && span.LibraryName == null) {
					pszFilename = span.FileName;
					ShortPosition pos = NavigationHelpers.PrimaryPos(span);
					if (pos.IsValid) {
						pulLineNum = (uint)pos.Line;
						return VSConstants.S_OK;
					}
				}
			}
			pulLineNum = 0;
			return VSConstants.S_FALSE;
		}

		public int GetUserContext(uint index, out object ppunkUserCtx) {
			ppunkUserCtx = null;
			return VSConstants.E_NOTIMPL;
		}

		/// <summary>
		/// Navigation failures are swallowed so that an exception never crosses the COM boundary;
		/// the caller sees S_FALSE, the same as for an item without a node.
		/// </summary>
		public int GoToSource(uint index, VSOBJGOTOSRCTYPE SrcType) {
			BaseNode node = GetItem((int)index);
			if (node != null) {
				try {
					NavigationHelpers.GoToDef(node.NodeSpan);
					return VSConstants.S_OK;
				}
				catch {
					//ignored
				}
			}

			return VSConstants.S_FALSE;
		}

		public int LocateExpandedList(IVsLiteTreeList ExpandedList, out uint iIndex) {
			//The simple library manager doesn't support anything 
			//like LocateExpandedList.
			iIndex = 0;
			return VSConstants.E_NOTIMPL;
		}

		public int LocateNavigationInfo2(VSOBNAVIGATIONINFO3[] pobNav, VSOBNAVNAMEINFONODE2[] pobName, int fDontUpdate, out int pfMatchedName, out uint pIndex) {
			pfMatchedName = 0;
			pIndex = 0;
			return VSConstants.E_NOTIMPL;
		}

		public int LocateNavInfoNode(IVsNavInfoNode pNavInfoNode, out uint pulIndex) {
			pulIndex = 0;
			return VSConstants.E_NOTIMPL;
		}

		public int OnClose(VSTREECLOSEACTIONS[] ptca) {
			return VSConstants.S_OK;
		}

		public int QueryDragDrop(uint index, IDataObject pDataObject, uint grfKeyState, ref uint pdwEffect) {
			// No support for drag and drop
			return VSConstants.E_NOTIMPL;
		}

		public int ShowHelp(uint index) {
			//No support for dynamic help
			return VSConstants.E_NOTIMPL;
		}

		public int ToggleState(uint index, out uint ptscr) {
			ptscr = 0;
			//No support for ToggleState, because user cannot 
			//change members for simple library manager.
			return VSConstants.E_NOTIMPL;
		}

		/// <summary>
		/// The browser compares this counter with its cached value and refetches the list when they
		/// differ, so subclasses raise it whenever their items change.
		/// </summary>
		public virtual int UpdateCounter(out uint pCurUpdate) {
			pCurUpdate = _updateCounter;
			return VSConstants.S_OK;
		}
		#endregion
		/// <summary>
		/// Returns the methods followed by the fields, both static and non-static. A type that is
		/// not an ITypeNodeEx yields the shared empty array rather than null.
		/// </summary>
		protected static BaseNode[] GetClassMembersList(ITypeNode type) {
			return (type as ITypeNodeEx)?.GetMethods(null, TypeMemberFilter.Static | TypeMemberFilter.NonStatic).OfType<BaseNode>().Concat((type as ITypeNodeEx)?.GetFields(null, TypeMemberFilter.Static | TypeMemberFilter.NonStatic).OfType<BaseNode>()).ToArraySafe() ?? NodeHelpers.EmptyNodes;
		}
		#region Abstract Public Methods
		/// <summary>
		/// Gets display text. This do the returning of the definition in the
		/// bottom of the approriate tree panel depending on comobox selection.
		/// </summary>
		public abstract int GetTextWithOwnership(
			[ComAliasName("Microsoft.VisualStudio.OLE.Interop.ULONG")]  uint index,
			[ComAliasName("Microsoft.VisualStudio.Shell.Interop.VSTREETEXTOPTIONS")]  VSTREETEXTOPTIONS tto,
			[ComAliasName("Microsoft.VisualStudio.OLE.Interop.WCHAR")] out string ppszText);

		/// <summary>
		/// Supplies the tooltip text for the item at index.
		/// </summary>
		public abstract int GetTipTextWithOwnership(
			[ComAliasName("Microsoft.VisualStudio.OLE.Interop.ULONG")]  uint index,
			[ComAliasName("Microsoft.VisualStudio.Shell.Interop.VSTREETOOLTIPTYPE")]  VSTREETOOLTIPTYPE eTipType,
			[ComAliasName("Microsoft.VisualStudio.OLE.Interop.WCHAR")] out string ppszText);
		#endregion /* Abstract Public methods */

	} // end class BaseList

} // end namespace
