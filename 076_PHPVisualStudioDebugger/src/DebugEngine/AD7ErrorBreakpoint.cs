/*
 * Records why a pending breakpoint failed to bind, as a message and an error type. The same object
 * serves as both the error breakpoint and its resolution, so GetBreakpointResolution returns
 * itself. The IDE reaches the original pending breakpoint through GetPendingBreakpoint.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace PHP.VisualStudio.Debugger.DebugEngine
{
    /// <summary>
    /// Why a pending breakpoint could not bind; it is its own resolution.
    /// </summary>
    class AD7ErrorBreakpoint : IDebugErrorBreakpoint2, IDebugErrorBreakpointResolution2
    {
        private readonly AD7PendingBreakpoint _pendingBreakpoint;
        private readonly string _message;
        private readonly enum_BP_ERROR_TYPE _errorType;

        public AD7ErrorBreakpoint(AD7PendingBreakpoint pendingBreakpoint, string message, enum_BP_ERROR_TYPE errorType)
        {
            _pendingBreakpoint = pendingBreakpoint;
            _message = message;
            _errorType = errorType;
        }

        int IDebugErrorBreakpoint2.GetBreakpointResolution(out IDebugErrorBreakpointResolution2 ppErrorResolution)
        {
            ppErrorResolution = this;
            return VSConstants.S_OK;
        }

        int IDebugErrorBreakpoint2.GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBreakpoint)
        {
            ppPendingBreakpoint = _pendingBreakpoint;
            return VSConstants.S_OK;
        }

        int IDebugErrorBreakpointResolution2.GetBreakpointType(enum_BP_TYPE[] pBPType)
        {
            // Always reported as a code breakpoint, and written into the caller's first array
            // slot.
            pBPType[0] = enum_BP_TYPE.BPT_CODE;
            return VSConstants.S_OK;
        }

        int IDebugErrorBreakpointResolution2.GetResolutionInfo(enum_BPERESI_FIELDS dwFields, BP_ERROR_RESOLUTION_INFO[] pErrorResolutionInfo)
        {
            // Fills only the fields the caller asked for and marks just those in dwFields. A
            // request for MESSAGE, TYPE and other flags comes back with only MESSAGE and TYPE set,
            // and every other member stays at its default.
            var info = new BP_ERROR_RESOLUTION_INFO();
            if ((dwFields & enum_BPERESI_FIELDS.BPERESI_MESSAGE) != 0)
            {
                info.bstrMessage = _message;
                info.dwFields |= enum_BPERESI_FIELDS.BPERESI_MESSAGE;
            }
            if ((dwFields & enum_BPERESI_FIELDS.BPERESI_TYPE) != 0)
            {
                info.dwType = _errorType;
                info.dwFields |= enum_BPERESI_FIELDS.BPERESI_TYPE;
            }
            pErrorResolutionInfo[0] = info;
            return VSConstants.S_OK;
        }
    }
}
