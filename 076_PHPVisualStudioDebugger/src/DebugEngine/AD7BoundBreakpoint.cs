/*
 * Presents one runtime breakpoint to the IDE as a bound breakpoint of a pending breakpoint.
 * Enable, condition, hit count and pass count calls are passed straight to the PhpBreakpoint. The
 * enabled and deleted flags kept here are what GetState reports. Delete removes the runtime
 * breakpoint first and then tells the pending breakpoint, so it can drop this bound breakpoint.
 * The resolution given at construction is returned unchanged by GetBreakpointResolution.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace PHP.VisualStudio.Debugger.DebugEngine
{
    /// <summary>
    /// A pending breakpoint bound to a runtime breakpoint of the PHP process; changes go to the
    /// runtime breakpoint, which sends them to Xdebug.
    /// </summary>
    class AD7BoundBreakpoint : IDebugBoundBreakpoint2
    {
        private readonly AD7Engine _engine;
        private readonly PhpBreakpoint _breakpoint;
        private readonly AD7PendingBreakpoint _pendingBreakpoint;
        private readonly AD7BreakpointResolution _resolution;
        /// <summary>
        /// Mirrors the last state sent to the runtime breakpoint, so Enable can tell whether
        /// anything has to change.
        /// </summary>
        private bool _enabled;
        /// <summary>
        /// Once set, it stays set: later Delete calls do nothing and GetState reports BPS_DELETED.
        /// </summary>
        private bool _deleted;

        public AD7BoundBreakpoint(AD7Engine engine, PhpBreakpoint breakpoint, AD7PendingBreakpoint pendingBreakpoint, AD7BreakpointResolution resolution, bool enabled)
        {
            _engine = engine;
            _breakpoint = breakpoint;
            _pendingBreakpoint = pendingBreakpoint;
            _resolution = resolution;
            _enabled = enabled;
        }

        int IDebugBoundBreakpoint2.Delete()
        {
            // A second Delete would otherwise remove the runtime breakpoint again and notify the
            // pending breakpoint twice; with the flag it still returns S_OK.
            if (!_deleted)
            {
                _deleted = true;
                _breakpoint.Remove();
                _pendingBreakpoint.OnBoundBreakpointDeleted(this);
            }
            return VSConstants.S_OK;
        }

        int IDebugBoundBreakpoint2.Enable(int fEnable)
        {
            bool enable = fEnable != 0;
            // Only a real change is sent to the runtime breakpoint: Enable(1) on a breakpoint that
            // is already enabled returns S_OK without calling it.
            if (enable != _enabled)
            {
                _enabled = enable;
                if (enable)
                {
                    _breakpoint.Enable();
                }
                else
                {
                    _breakpoint.Disable();
                }
            }
            return VSConstants.S_OK;
        }

        int IDebugBoundBreakpoint2.GetBreakpointResolution(out IDebugBreakpointResolution2 ppBPResolution)
        {
            ppBPResolution = _resolution;
            return VSConstants.S_OK;
        }

        int IDebugBoundBreakpoint2.GetHitCount(out uint pdwHitCount)
        {
            // The runtime hit count is cast to the unsigned count the IDE expects.
            pdwHitCount = (uint)_breakpoint.GetHitCount();
            return VSConstants.S_OK;
        }

        int IDebugBoundBreakpoint2.GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBreakpoint)
        {
            ppPendingBreakpoint = _pendingBreakpoint;
            return VSConstants.S_OK;
        }

        int IDebugBoundBreakpoint2.GetState(enum_BP_STATE[] pState)
        {
            // Deleted wins over enabled, so a deleted breakpoint never shows as enabled or
            // disabled.
            pState[0] = _deleted ? enum_BP_STATE.BPS_DELETED : _enabled ? enum_BP_STATE.BPS_ENABLED : enum_BP_STATE.BPS_DISABLED;
            return VSConstants.S_OK;
        }

        int IDebugBoundBreakpoint2.SetCondition(BP_CONDITION bpCondition)
        {
            // ToPhp maps the VS condition style to the PHP condition kind; the condition text goes
            // through as the IDE gave it.
            _breakpoint.SetCondition(bpCondition.bstrCondition, bpCondition.styleCondition.ToPhp());
            return VSConstants.S_OK;
        }

        int IDebugBoundBreakpoint2.SetHitCount(uint dwHitCount)
        {
            _breakpoint.SetHitCount(dwHitCount);
            return VSConstants.S_OK;
        }

        int IDebugBoundBreakpoint2.SetPassCount(BP_PASSCOUNT bpPassCount)
        {
            // ToPhp maps the VS pass count style to the PHP kind, and the count goes through
            // unchanged.
            _breakpoint.SetPassCount(bpPassCount.stylePassCount.ToPhp(), bpPassCount.dwPassCount);
            return VSConstants.S_OK;
        }
    }
}
