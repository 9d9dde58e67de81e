/*
 * Registry the engine shares for breakpoints. It keeps every pending breakpoint created through
 * `CreatePendingBreakpoint`. It also maps runtime `PhpBreakpoint`s that are waiting to bind back
 * to their pending owner, and maps bound runtime breakpoints to their `AD7BoundBreakpoint`.
 * Pending breakpoints fill the two maps as they add and bind runtime breakpoints, and other code
 * looks entries up by runtime breakpoint. The class takes no locks of its own.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace PHP.VisualStudio.Debugger.DebugEngine
{
    class BreakpointManager
    {
        private Dictionary<PhpBreakpoint, AD7BoundBreakpoint> _breakpointMap = new Dictionary<PhpBreakpoint, AD7BoundBreakpoint>();

        private AD7Engine m_engine;
        /// <summary>
        /// Nothing in this class removes entries, so `ClearBoundBreakpoints` reaches every pending
        /// breakpoint ever created here.
        /// </summary>
        private List<AD7PendingBreakpoint> _pendingBreakpoints;

        private Dictionary<PhpBreakpoint, AD7PendingBreakpoint> _pendingBreakpointMap = new Dictionary<PhpBreakpoint, AD7PendingBreakpoint>();

        public BreakpointManager(AD7Engine engine) {
            m_engine = engine;
            _pendingBreakpoints = new List<AD7PendingBreakpoint>();
        }

        public void CreatePendingBreakpoint(Microsoft.VisualStudio.Debugger.Interop.IDebugBreakpointRequest2 pBPRequest,
			out Microsoft.VisualStudio.Debugger.Interop.IDebugPendingBreakpoint2 ppPendingBP) {
            var newBreakpoint = new AD7PendingBreakpoint(pBPRequest, m_engine, this);
            ppPendingBP = newBreakpoint;
            // Recorded so that `ClearBoundBreakpoints` can later reach this pending breakpoint.
            _pendingBreakpoints.Add(newBreakpoint);
        }

        public void ClearBoundBreakpoints() {
            foreach (var pending in _pendingBreakpoints) {
                pending.ClearBoundBreakpoints();
            }
        }

        public void AddBoundBreakpoint(PhpBreakpoint breakpoint, AD7BoundBreakpoint boundBreakpoint) {
            // The indexer overwrites an existing entry instead of throwing on a duplicate key.
            _breakpointMap[breakpoint] = boundBreakpoint;
        }

        public void RemoveBoundBreakpoint(PhpBreakpoint breakpoint) {
            _breakpointMap.Remove(breakpoint);
        }

        public AD7BoundBreakpoint GetBreakpoint(PhpBreakpoint breakpoint) {
            // The indexer throws `KeyNotFoundException` for a breakpoint that was never added or
            // has been removed.
            return _breakpointMap[breakpoint];
        }

        public void AddPendingBindingBreakpoint(PhpBreakpoint breakpoint, AD7PendingBreakpoint boundBreakpoint) {
            // The value stored is the owning pending breakpoint, even though the parameter is
            // named `boundBreakpoint`; a repeat call replaces the owner.
            _pendingBreakpointMap[breakpoint] = boundBreakpoint;
        }

        public void RemovePendingBreakpoint(PhpBreakpoint breakpoint) {
            _pendingBreakpointMap.Remove(breakpoint);
        }

        public bool TryGetPendingBreakpoint(PhpBreakpoint breakpoint, out AD7PendingBreakpoint aD7PendingBreakpoint) {
            // Returns false with a null out value when the runtime breakpoint is not registered.
            return _pendingBreakpointMap.TryGetValue(breakpoint, out aD7PendingBreakpoint);
        }
    }
}
