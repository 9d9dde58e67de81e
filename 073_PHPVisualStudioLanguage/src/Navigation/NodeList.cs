/*
 * Serves the object browser a list of nodes held in an array. The base list asks by index for
 * counts, labels, tooltips, glyphs and category fields, and every answer goes through one
 * bounds-checked lookup on the current array, so an index out of range gives null instead of
 * throwing. UpdateList swaps the whole array and increments the base list's update counter. The
 * same object is also its own navigation info and its own list for Find Symbol Results.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace PHP.VisualStudio.Language.Navigation
{
    /// <summary>
    /// An object browser list of nodes (the members of a type or a namespace, or the results of a symbol search).
    /// </summary>
    internal sealed class NodeList : BaseList, IVsNavInfo, ICustomSearchListProvider
    {
        /// <summary>
        /// Null until nodes are supplied; Nodes then reads as NodeHelpers.EmptyNodes, so the item
        /// methods never see null.
        /// </summary>
        BaseNode[] _nodes;

        public NodeList(BaseNode[] nodes)
            : base(_LIB_LISTTYPE.LLT_MEMBERS)
        {
            _nodes = nodes;
        }

        /// <summary>Whether the list has its nodes.</summary>
        public bool IsSymbolsInitialized => _nodes != null;

        /// <summary>The nodes of the list.</summary>
        public BaseNode[] Nodes => _nodes ?? NodeHelpers.EmptyNodes;

        /// <summary>
        /// Replaces the nodes by those <paramref name="source"/> gives, and lets the object browser know the list changed.
        /// </summary>
        public void UpdateList(Func<BaseNode[]> source)
        {
            _nodes = source();
            _updateCounter++;
        }

        /// <summary>
        /// Describes <paramref name="node"/> in the object browser: its name, then its summary.
        /// </summary>
        public static int FillDescription2(BaseNode node, uint grfOptions, IVsObjectBrowserDescription3 pobDesc)
        {
            // A null node, such as GetItem returns for an out-of-range index, yields S_FALSE and
            // adds no text.
            if (node == null)
            {
                return VSConstants.S_FALSE;
            }

            pobDesc.AddDescriptionText3(node.Name, VSOBDESCRIPTIONSECTION.OBDS_NAME, null);

            var summary = node.Summary;
            if (!string.IsNullOrWhiteSpace(summary))
            {
                // The two line breaks set the summary apart from the name; a null, empty or
                // whitespace summary is left out.
                pobDesc.AddDescriptionText3("\n\n" + summary, VSOBDESCRIPTIONSECTION.OBDS_MISC, null);
            }

            return VSConstants.S_OK;
        }

        protected override int GetItemsCount() => Nodes.Length;

        protected override string GetItemLabel(int index) => GetItem(index)?.Name;

        protected override string GetItemDescription(int index) => GetItem(index)?.Summary;

        protected override int GetItemGlyph(int index) => GlyphFactory.GetGlyph(GetItem(index));

        protected override BaseNode GetItem(int index)
        {
            var nodes = Nodes;
            // Example: with 3 nodes, index 3 or -1 gives null, and the label and tooltip helpers
            // pass that null on through their null-conditional access.
            return index >= 0 && index < nodes.Length ? nodes[index] : null;
        }

        protected override uint GetItemCategoryField(int index, LIB_CATEGORY category)
        {
            switch (category)
            {
                case LIB_CATEGORY.LC_MEMBERTYPE:
                    return (uint)NodeTypeToMemberType(GetItem(index));

                case LIB_CATEGORY.LC_MEMBERACCESS:
                    // Member access is derived from the item's glyph, not read from the node
                    // itself.
                    return (uint)GlyphToMemberAccessCategoryField(GetItemGlyph(index));

                case LIB_CATEGORY.LC_VISIBILITY:
                    return (uint)_LIBCAT_VISIBILITY.LCV_VISIBLE;

                case LIB_CATEGORY.LC_LISTTYPE:
                    return (uint)_LIB_LISTTYPE.LLT_MEMBERS;

                default:
                    return 0;
            }
        }

        /// <summary>
        /// No item has a child list, so nothing in this list expands further.
        /// </summary>
        protected override IVsSimpleObjectList2 GetList(int index, _LIB_LISTTYPE listType) => null;

        public override int GetTextWithOwnership(uint index, VSTREETEXTOPTIONS tto, out string ppszText)
        {
            ppszText = GetItemLabel((int)index);
            // An index with no node has no label and is reported as E_INVALIDARG, whereas the
            // tooltip below returns S_OK even when its text is null.
            return ppszText != null ? VSConstants.S_OK : VSConstants.E_INVALIDARG;
        }

        public override int GetTipTextWithOwnership(uint index, VSTREETOOLTIPTYPE eTipType, out string ppszText)
        {
            ppszText = GetItemDescription((int)index);
            return VSConstants.S_OK;
        }

        public override int FillDescription2(uint index, uint grfOptions, IVsObjectBrowserDescription3 pobDesc)
        {
            return FillDescription2(GetItem((int)index), grfOptions, pobDesc);
        }

        IVsSimpleObjectList2 ICustomSearchListProvider.GetSearchList() => this;

        #region IVsNavInfo

        /// <summary>
        /// Canonical and presentation node enumeration are not offered; E_NOTIMPL tells the caller
        /// so.
        /// </summary>
        public int EnumCanonicalNodes(out IVsEnumNavInfoNodes ppEnum)
        {
            ppEnum = null;
            return VSConstants.E_NOTIMPL;
        }

        public int EnumPresentationNodes(uint dwFlags, out IVsEnumNavInfoNodes ppEnum)
        {
            ppEnum = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GetLibGuid(out Guid pGuid)
        {
            pGuid = Guid.Empty;
            return VSConstants.S_OK;
        }

        public int GetSymbolType(out uint pdwType)
        {
            // The symbol type matches the member list type passed to the base constructor.
            pdwType = (uint)_LIB_LISTTYPE.LLT_MEMBERS;
            return VSConstants.S_OK;
        }

        #endregion
    }
}
