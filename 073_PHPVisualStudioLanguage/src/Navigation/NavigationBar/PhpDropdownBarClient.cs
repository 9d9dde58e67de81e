/*
 * Supplies the two-combo navigation bar of a PHP code window: the first combo lists types and the
 * second lists members. InstallDropDownBarClient attaches one client per code window and hooks
 * each text view's TypesMembersList to it. Each list raises change events, the client asks the bar
 * to refresh, and the bar then pulls counts, labels, font attributes and image monikers back
 * through GetMember. Choosing an entry moves the active view's caret to the element, mapping its
 * position from the AST's text version up to the view buffer. PhpDropDownMember holds one entry.
 */
using Renvilia.VisualStudio.Features;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PHP.VisualStudio.Language.Editor;
using System;
using System.Diagnostics;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Web.Interop;
using Microsoft.VisualStudio.Text.Projection;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.ControlFlow;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.DocComments;
using PHP.VisualStudio.Language.Resources;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.TextManager;
using Renvilia.PHP.Text;

namespace PHP.VisualStudio.Language.Navigation.NavigationBar
{
    /// <summary>
    /// One instance serves every view of a code window that shares the bar; ActiveList decides
    /// whose data the combos show, and _dropdown stays null until the bar calls SetDropdownBar.
    /// </summary>
    internal sealed class PhpDropdownBarClient : IVsDropdownBarClient, IVsDropdownBarClient4, IVsDropdownBarClientEx
    {
        #region ActiveList
        /// <summary>
        /// List of the view that last had focus; every combo query reads it and treats null as an
        /// empty bar.
        /// </summary>
        TypesMembersList _activelist;
        public TypesMembersList ActiveList
        {
            get
            {
                return _activelist;
            }
            set
            {
                // Refresh only on a real switch, so assigning the same list again on a focus
                // change does not redraw both combos.
                if (!ReferenceEquals(value, _activelist))
                {
                    _activelist = value;
                    RefreshCombo(RowType);
                    RefreshCombo(RowMethod);
                }
            }
        }
        #endregion

        #region InstallDropDownBarClient

        public static void InstallDropDownBarClient(ITextView view, IVsWindowFrame frame)
        {
            // When the option is off or the feature is not licensed, nothing is installed and the
            // view gets no bar.
            if (!OptionsService.GetOptions().ShowNavigationBar || !PhpLanguage.IsPackageLicensed(KnownPhpFeatures.NavigationBar, true))
            {
                return;
            }
            ExceptionUtils.ThrowIfNull(view);

            // Null when the frame has no dropdown bar manager or the existing bar belongs to
            // another client; in that case the view gets no hooks.
            var client = AddDropdownClient(frame);
            if (client != null)
            {
                // One list per view, stored in the view's property bag so View_GotAggregateFocus
                // can look it up by the same type key.
                var list = view.Properties.GetOrCreateSingletonProperty<TypesMembersList>(() => new TypesMembersList(view));

                list.TypesChanged += (object sender, System.EventArgs args) =>
                {
                    // Several views can share this client, as in a split window; events from a
                    // list that is not active are ignored so they cannot overwrite the combos.
                    if (ReferenceEquals(sender, client.ActiveList))
                    {
                        client.RefreshCombo(PhpDropdownBarClient.RowType);
                    }
                };

                list.MembersChanged += (object sender, System.EventArgs args) =>
                {
                    if (ReferenceEquals(sender, client.ActiveList))
                    {
                        client.RefreshCombo(PhpDropdownBarClient.RowMethod);
                    }
                };

                // Focus decides which view's list drives the shared bar.
                view.GotAggregateFocus += client.View_GotAggregateFocus;

                // initial list
                if (client.ActiveList == null || view.HasAggregateFocus)
                {
                    // The first installed view becomes active; a later view takes over here only
                    // if it already has focus.
                    client.ActiveList = list;
                }
            }
        }

        private void View_GotAggregateFocus(object sender, System.EventArgs e)
        {
            // The sender is the view that gained focus, and its list was stored by
            // InstallDropDownBarClient under the TypesMembersList type key.
            var view = (ITextView)sender;
            this.ActiveList = view.Properties.GetProperty<TypesMembersList>(typeof(TypesMembersList));
        }

        static IVsDropdownBarManager GetVsDropdownBarManager(IVsWindowFrame frame)
        {
            // The frame's code window is asked for the manager directly; when PHP sits inside an
            // HTML editor, the manager is on the inner code window returned by the HTML view
            // manager.
            IVsCodeWindow codewindow = Utils.GetIVsCodeWindow(frame);
            var manager = codewindow as IVsDropdownBarManager;

            // <HTML><PHP>...
            if (manager == null)
            {
                IHtmViewManager vm = codewindow as IHtmViewManager;
                if (vm != null)
                {
                    manager = vm.GetCodeWindow() as IVsDropdownBarManager;
                }
            }

            return manager;
        }

        private static PhpDropdownBarClient AddDropdownClient(IVsWindowFrame frame)
        {
            PhpDropdownBarClient client;
            var manager = GetVsDropdownBarManager(frame);
            if (manager != null)
            {
                client = new PhpDropdownBarClient();
                // Try to add a bar with two combos
                if (Microsoft.VisualStudio.ErrorHandler.Failed(manager.AddDropdownBar(2, client)))
                {
                    // Adding fails when the window already has a bar; that bar is reused only if
                    // its client is a PhpDropdownBarClient, as when another view of the same
                    // window was installed earlier.
                    client = null;
                    IVsDropdownBar dropDownBar;
                    if (Microsoft.VisualStudio.ErrorHandler.Succeeded(manager.GetDropdownBar(out dropDownBar)) && dropDownBar != null)
                    {
                        IVsDropdownBarClient existingClient;
                        dropDownBar.GetClient(out existingClient);
                        client = existingClient as PhpDropdownBarClient;
                    }
                }
            }
            else
            {
                client = null;
            }
            return client;
        }
        #endregion

        #region IVsDropdownBarClient

        /// <summary>
        /// Combo indices as the bar passes them in iCombo; any other index yields zero entries and
        /// null members.
        /// </summary>
        const int RowType = 0;
        const int RowMethod = 1;

        /// <summary>
        /// Set by the bar through SetDropdownBar; RefreshCombo does nothing while it is null.
        /// </summary>
        IVsDropdownBar _dropdown = null;

        int IVsDropdownBarClient.GetComboAttributes(int iCombo, out uint pcEntries, out uint puEntryType, out IntPtr phImageList)
        {
            pcEntries = 0;
            // Every entry has text, a font attribute and an image; the image list stays zero
            // because images come from the moniker-based GetEntryImage of IVsDropdownBarClient4.
            puEntryType = (uint)(DROPDOWNENTRYTYPE.ENTRY_TEXT | DROPDOWNENTRYTYPE.ENTRY_ATTR | DROPDOWNENTRYTYPE.ENTRY_IMAGE);
            phImageList = IntPtr.Zero;

            if (_activelist != null)
            {
                if (iCombo == RowType)
                {
                    // Counts include the leading gray entry that TypesMembersList puts first in
                    // each list.
                    pcEntries = (uint)_activelist.Types.Count;
                }
                else if (iCombo == RowMethod)
                {
                    pcEntries = (uint)_activelist.Members.Count;
                }
            }

            return VSConstants.S_OK;
        }

        int IVsDropdownBarClient.GetComboTipText(int iCombo, out string pbstrText)
        {
            pbstrText = null;
            return VSConstants.S_FALSE;
        }

        int IVsDropdownBarClient.GetEntryAttributes(int iCombo, int iIndex, out uint pAttr)
        {
            pAttr = 0;
            var member = GetMember(iCombo, iIndex);
            if (member != null)
            {
                pAttr = (uint)member.FontAttribute;
            }
            return VSConstants.S_OK;
        }

        int IVsDropdownBarClient.GetEntryImage(int iCombo, int iIndex, out int piImageIndex)
        {
            piImageIndex = -1;
            return VSConstants.E_UNEXPECTED;
        }

        int IVsDropdownBarClient.GetEntryText(int iCombo, int iIndex, out string ppszText)
        {
            ppszText = null;
            var member = GetMember(iCombo, iIndex);
            if (member != null)
            {
                ppszText = member.Label;
            }
            return VSConstants.S_OK;
        }

        int IVsDropdownBarClient.OnComboGetFocus(int iCombo)
        {
            return VSConstants.S_OK;
        }

        int IVsDropdownBarClient.OnItemChosen(int iCombo, int iIndex)
        {
            // Usage is tracked on every choice, even when the index resolves to no entry.
            TrackHelpers.TrackFeature(KnownPhpFeatures.NavigationBar, null);

            var member = GetMember(iCombo, iIndex);
            // Without a text version there is no snapshot to map the AST span from, so the caret
            // does not move.
            if (member != null && _activelist.TextVersion != null)
            {
                var view = _activelist.TextView;

                // The global-code entry has no valid span, so the caret goes to the start of the
                // view buffer instead.
                if (member.AstNode is GlobalCode)
                {
                    view.Caret.MoveTo(new SnapshotPoint(view.TextBuffer.CurrentSnapshot, 0));
                }
                else
                {
                    // member.Span is valid only for _activelist.TextVersion.TextBuffer version, need to map
                    var textsnapshot = _activelist.TextVersion.TextBuffer.CurrentSnapshot;
                    // Uses the start of the AST node's own span, tracked from the AST's version to
                    // the current snapshot of the same buffer so edits made since parsing shift
                    // the target.
                    var span = Utils.TrackSpan(((LangElement)member.AstNode).Span, _activelist.TextVersion, textsnapshot.Version);

                    // The PHP buffer can lie below the view buffer in a projection, so the point
                    // is mapped up; a point hidden from the view gives no value and the caret
                    // stays where it was.
                    var point = view.BufferGraph.MapUpToBuffer(new SnapshotPoint(textsnapshot, span.Start),
                        PointTrackingMode.Negative, PositionAffinity.Predecessor, view.TextBuffer);
                    if (point.HasValue)
                    {
                        view.Caret.MoveTo(point.Value);
                        view.ViewScroller.EnsureSpanVisible(new SnapshotSpan(view.TextBuffer.CurrentSnapshot, new Microsoft.VisualStudio.Text.Span(point.Value.Position, 0)));
                    }
                }

                view.Caret.EnsureVisible();

                // After a choice from the combo, keyboard focus is handed back to the editor
                // window so typing continues in the code.
                SetFocus(Utils.ToVsTextView(view).GetWindowHandle());
            }
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Win32 SetFocus, used only by OnItemChosen.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SetFocus(IntPtr hWnd);

        int IVsDropdownBarClient.OnItemSelected(int iCombo, int iIndex)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The bar hands itself over here, and both combos are then filled from the current active
        /// list.
        /// </summary>
        int IVsDropdownBarClient.SetDropdownBar(IVsDropdownBar pDropdownBar)
        {
            _dropdown = pDropdownBar;
            RefreshCombo(RowType);
            RefreshCombo(RowMethod);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Returns null for a missing list, a closed view, an unknown combo or an index outside the
        /// list, so callers need only one null check.
        /// </summary>
        private PhpDropDownMember GetMember(int combo, int index)
        {
            if (_activelist != null && !_activelist.TextView.IsClosed)
            {
                var list = (combo == RowType)
                    ? _activelist.Types
                    : (combo == RowMethod) ? _activelist.Members : null;
                if (list != null && index >= 0 && index < list.Count)
                {
                    return list[index];
                }
            }
            return null;
        }

        private void RefreshCombo(int combo)
        {
            if (_activelist != null && !_activelist.TextView.IsClosed)
            {
                var dropdown = _dropdown;
                if (dropdown != null && (combo == RowType || combo == RowMethod))
                {
                    // The bar re-reads the combo and selects the list's current index; for
                    // example, CurrentType 0 selects the global-code entry.
                    dropdown.RefreshCombo(combo, combo == RowType ? _activelist.CurrentType : _activelist.CurrentMember);
                }
            }
        }

        #endregion

        #region IVsDropdownBarClientEx

        /// <summary>
        /// No entry is indented, so members appear flat under the selected type.
        /// </summary>
        int IVsDropdownBarClientEx.GetEntryIndent(int iCombo, int iIndex, out uint pIndent)
        {
            pIndent = 0;
            return VSConstants.S_OK;
        }

        #endregion

        #region IVsDropdownBarClient4

        ImageMoniker IVsDropdownBarClient4.GetEntryImage(int iCombo, int iIndex)
        {
            var member = GetMember(iCombo, iIndex);
            // Unresolved indices get None instead of failing.
            return member == null ? KnownMonikers.None : member.Image;
        }

        #endregion
    }

    #region PhpDropDownMember
    /// <summary>
    /// One combo entry: display text, the AST node to navigate to, the span used to match the
    /// caret, and its image and font.
    /// </summary>
    [DebuggerDisplay("{Label,nq}")]
    internal sealed class PhpDropDownMember : IComparable<PhpDropDownMember>
    {
        public readonly string Label;
        /// <summary>
        /// GlobalCode for the global entry, otherwise a declaration node; OnItemChosen casts any
        /// other node to LangElement to read its span.
        /// </summary>
        public readonly AstNode AstNode;
        /// <summary>
        /// Entire element span, not just name.
        /// </summary>
        public readonly Renvilia.PHP.Text.Span Span;
        public readonly ImageMoniker Image;
        public readonly DROPDOWNFONTATTR FontAttribute;

        public PhpDropDownMember(string label, AstNode astNode, Renvilia.PHP.Text.Span entireSpan, ImageMoniker image, DROPDOWNFONTATTR fontAttribute)
        {
            this.Label = label;
            this.AstNode = astNode;
            this.Span = entireSpan;
            this.Image = image;
            this.FontAttribute = fontAttribute;
        }

        #region IComparable<DropDownMember> Members

        /// <summary>
        /// Case-insensitive ordinal order on Label, used when a member list is sorted, so "apple"
        /// comes before "Banana".
        /// </summary>
        int IComparable<PhpDropDownMember>.CompareTo(PhpDropDownMember other)
        {
            return string.Compare(Label, other.Label, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        /// <summary>
        /// The hash follows Label only.
        /// </summary>
        public override int GetHashCode()
        {
            return Label.GetHashCode();
        }
    }
    #endregion
}
