/*
 * Handles the outlining commands of the text view: start automatic outlining, stop hiding,
 * collapse to definitions, and toggle all. It works through the view's IOutliningManager, which is
 * fetched once and then cached. Status depends on whether outlining is enabled. Start and stop
 * change the manager's Enabled flag but still return not supported, so the command goes on to the
 * next target. Static helpers send outlining commands to a window frame that is also a command
 * target.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor.OptionsExtensionMethods;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.VisualStudio.Language.Editor.Outlining;
using System;
using System.Linq;

namespace PHP.VisualStudio.Language.Editor.Commands
{
    internal sealed class OutliningCommand : CommandBase
    {
        /// <summary>
        /// Filled the first time the OutliningManager property is read.
        /// </summary>
        private IOutliningManager _outliningManager;

        #region Dependencies

        public OutliningCommand(IVsTextView view, IVsWindowFrame frame) : base(view, frame)
        {
        }

        #endregion

        #region CommandBase

        protected override Guid CmdGroup { get { return VSConstants.CMDSETID.StandardCommandSet2K_guid; } }

        protected override bool IsAcceptedCommand(uint cmdId)
        {
            return cmdId == (uint)VSConstants.VSStd2KCmdID.OUTLN_START_AUTOHIDING
                || cmdId == (uint)VSConstants.VSStd2KCmdID.OUTLN_COLLAPSE_TO_DEF
                || cmdId == (uint)VSConstants.VSStd2KCmdID.OUTLN_STOP_HIDING_ALL
                || cmdId == (uint)VSConstants.VSStd2KCmdID.OUTLN_STOP_HIDING_CURRENT
                || cmdId == (uint)VSConstants.VSStd2KCmdID.OUTLN_TOGGLE_ALL;
        }

        /// <summary>
        /// The two hiding commands mirror each other: stop-hiding is enabled while outlining is on
        /// and latched while it is off, and start-autohiding is the reverse.
        /// </summary>
        protected override OLECMDF QueryCommandStatus(uint cmdId)
        {
            switch ((VSConstants.VSStd2KCmdID)cmdId)
            {
                case VSConstants.VSStd2KCmdID.OUTLN_STOP_HIDING_ALL:
                case VSConstants.VSStd2KCmdID.OUTLN_STOP_HIDING_CURRENT:
                    return OLECMDF.OLECMDF_SUPPORTED | (OutliningManager.Enabled ? OLECMDF.OLECMDF_ENABLED : OLECMDF.OLECMDF_LATCHED);
                case VSConstants.VSStd2KCmdID.OUTLN_START_AUTOHIDING:
                    return OLECMDF.OLECMDF_SUPPORTED | (OutliningManager.Enabled ? OLECMDF.OLECMDF_LATCHED : OLECMDF.OLECMDF_ENABLED);
                case VSConstants.VSStd2KCmdID.OUTLN_COLLAPSE_TO_DEF:
                case VSConstants.VSStd2KCmdID.OUTLN_TOGGLE_ALL:
                    return OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED;
            }
            // Commands with no case here report invisible rather than a
            // failure, so they are not passed on in QueryStatus.
            return OLECMDF.OLECMDF_INVISIBLE;
        }

        protected override int ExecCommand(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            // Without focus, returning not supported makes the base Exec forward the command.
            if (!TextView.HasAggregateFocus)
                return OleCmdErrNotSupported;

            switch ((VSConstants.VSStd2KCmdID)nCmdID)
            {
                case VSConstants.VSStd2KCmdID.OUTLN_COLLAPSE_TO_DEF:
                    // Before collapsing, start-autohiding is sent to the frame through its command
                    // target.
                    InvokeExecStartAutohiding(this.WindowFrame);
                    OutliningHandler.CollapseToDefinitions(TextView);
                    return VSConstants.S_OK;

                case VSConstants.VSStd2KCmdID.OUTLN_START_AUTOHIDING:
                    OutliningManager.Enabled = true;
                    // Returning not supported after changing Enabled means the next target also
                    // gets the command.
                    return OleCmdErrNotSupported;

                case VSConstants.VSStd2KCmdID.OUTLN_STOP_HIDING_ALL:
                    OutliningManager.Enabled = false;
                    return OleCmdErrNotSupported;

                case VSConstants.VSStd2KCmdID.OUTLN_TOGGLE_ALL:
                    ToggleAll();
                    return VSConstants.S_OK;

                // OUTLN_STOP_HIDING_CURRENT is accepted but has no case, so it reaches this
                // default and is forwarded.
                default:
                    return OleCmdErrNotSupported;
            }
        }

        private static void InvokeExecCommand(IVsWindowFrame frame, VSConstants.VSStd2KCmdID cmd)
        {
            // Frames that are not command targets are skipped without any error.
            if (frame is IOleCommandTarget target)
            {
                var cmdGrp = VSConstants.CMDSETID.StandardCommandSet2K_guid ;
                target.Exec(ref cmdGrp, (uint)cmd, 0, IntPtr.Zero, IntPtr.Zero);
            }
        }

        public static void InvokeExecStartAutohiding(IVsWindowFrame frame)
        {
            InvokeExecCommand(frame, VSConstants.VSStd2KCmdID.OUTLN_START_AUTOHIDING);
        }

        public static void InvokeExecStopHidingAll(IVsWindowFrame frame)
        {
            InvokeExecCommand(frame, VSConstants.VSStd2KCmdID.OUTLN_STOP_HIDING_ALL);
        }

        #endregion

        #region OutliningManager

        /// <summary>
        /// Lazy cache: the outlining service is asked at most once per command instance.
        /// </summary>
        private IOutliningManager OutliningManager => _outliningManager ?? (_outliningManager = EditorParts.OutliningManagerService.GetOutliningManager(TextView));

        #endregion

        #region Expand all & collapse all

        /// <summary>
        /// True when outlining is enabled and at least one region anywhere in the buffer is
        /// collapsed. Disabled outlining always gives false.
        /// </summary>
        private bool AnyExpandableOutliningRegions
        {
            get
            {
                if (!this.OutliningManager.Enabled)
                    return false;

                var snapshot = TextView.TextBuffer.CurrentSnapshot;
                var batch = new SnapshotSpan(snapshot, 0, snapshot.Length);
                return this.OutliningManager.GetCollapsedRegions(batch).Any();
            }
        }

        /// <summary>
        /// A single collapsed region is enough to expand everything; for example, one collapsed
        /// region out of ten leads to expanding all ten. Only with none collapsed does it collapse
        /// all.
        /// </summary>
        private void ToggleAll()
        {
            if (AnyExpandableOutliningRegions)
            {
                ExpandAll();
            }
            else
            {
                CollapseAll();
            }
        }

        private void ExpandAll()
        {
            var snapshot = TextView.TextBuffer.CurrentSnapshot;
            var batch = new SnapshotSpan(snapshot, 0, snapshot.Length);
            // The span covers the whole current snapshot, and the always-true predicate accepts
            // every region.
            this.OutliningManager.ExpandAll(batch, _ => true);
        }

        private void CollapseAll()
        {
            var snapshot = TextView.TextBuffer.CurrentSnapshot;
            var batch = new SnapshotSpan(snapshot, 0, snapshot.Length);
            this.OutliningManager.CollapseAll(batch, _ => true);
        }

        #endregion
    }
}
