/*
 * Implements the Visual Studio pending-breakpoint object for the PHP debug engine. The constructor
 * copies the request info once. `Bind` validates the request and asks the engine's process for one
 * runtime `PhpBreakpoint` per location it resolves. Each runtime breakpoint is registered with the
 * `BreakpointManager` and kept in a pending list until `AddBoundBreakpoint` turns it into an
 * `AD7BoundBreakpoint` in the bound list. `Enable`, `Delete` and `SetCondition` pass their changes
 * on to the bound breakpoints, and `SetCondition` also updates the runtime ones still waiting to
 * bind. The `_boundBreakpoints` list doubles as the lock for both lists and for changes to the
 * enabled flag.
 */
using System.Linq;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using System.Runtime.InteropServices;

namespace PHP.VisualStudio.Debugger.DebugEngine
{
    /// <summary>
    /// Represents a logical breakpoint that has not yet been bound to an address.
    /// </summary>
    internal class AD7PendingBreakpoint : IDebugPendingBreakpoint2
    {
        /// <summary>
        /// The request object Visual Studio passed in; `GetBreakpointRequest` hands it back
        /// unchanged.
        /// </summary>
        private IDebugBreakpointRequest2 _bpRequest;
        /// <summary>
        /// A copy of every request field, taken in the constructor. `SetCondition` and
        /// `SetPassCount` change only this copy. `AddBreakpoint` reads the condition and pass count
        /// from it, so an edit here reaches runtime breakpoints added later; existing ones change
        /// only where the edit is passed on explicitly.
        /// </summary>
        private BP_REQUEST_INFO _bpRequestInfo;
        private AD7Engine _engine;
        private BreakpointManager _bpManager;

        /// <summary>
        /// The most recent error stored by `SetError`. It is null until some check fails. `Bind`
        /// raises it on failure, and the interface `CanBind` and `EnumErrorBreakpoints` hand it
        /// out.
        /// </summary>
        private AD7ErrorBreakpoint _bpError;

        /// <summary>
        /// Bound breakpoints created by `AddBoundBreakpoint`. This list is also the monitor used to
        /// guard itself, `_pendingRuntimeBreakpoints` and updates to `_enabled`.
        /// </summary>
        private List<AD7BoundBreakpoint> _boundBreakpoints;

        // Runtime breakpoints added by Bind that have not bound yet.
        private List<PhpBreakpoint> _pendingRuntimeBreakpoints;

        /// <summary>
        /// Passed to every runtime breakpoint created in `AddBreakpoint` and every bound breakpoint
        /// created in `AddBoundBreakpoint`, so new ones start in the current enabled state.
        /// </summary>
        private bool _enabled;
        /// <summary>
        /// Set only by `Delete`. Once it is true, `CanBind` fails and `GetState` reports the
        /// breakpoint as deleted.
        /// </summary>
        private bool _deleted;

        public AD7PendingBreakpoint(IDebugBreakpointRequest2 pBPRequest, AD7Engine engine, BreakpointManager bpManager)
        {
            _bpRequest = pBPRequest;

            // Fill in the BP_REQUEST_INFO structure now for easy access later
            var requestInfo = new BP_REQUEST_INFO[1];
            // `GetRequestInfo` fills the one-element array, and `CheckOk` is applied to the
            // HRESULT it returns before the element is read.
            EngineUtils.CheckOk(_bpRequest.GetRequestInfo(enum_BPREQI_FIELDS.BPREQI_ALLFIELDS, requestInfo));
            _bpRequestInfo = requestInfo[0];

            _engine = engine;

            _bpManager = bpManager;

            _boundBreakpoints = new List<AD7BoundBreakpoint>();
            _pendingRuntimeBreakpoints = new List<PhpBreakpoint>();

            _enabled = true;
            _deleted = false;
        }

        /// <summary>
        /// Validation shared by `Bind` and the interface `CanBind`. It rejects a deleted
        /// breakpoint, any location type other than file-line or function-offset, and a condition
        /// field that does not pass `VerifyCondition`. On failure it only stores the error, with no
        /// event, and the caller decides how to report it.
        /// </summary>
        private bool CanBind() {
            if (_deleted) {
                SetError(new AD7ErrorBreakpoint(this, ResourceStrings.UnsupportedBreakpoint, enum_BP_ERROR_TYPE.BPET_GENERAL_ERROR));
                return false;
            }

            // `bpLocationType` is a uint, so each enum value is cast before it is compared.
            var locType = _bpRequestInfo.bpLocation.bpLocationType;
            if (locType != (uint)enum_BP_LOCATION_TYPE.BPLT_CODE_FILE_LINE &&
                locType != (uint)enum_BP_LOCATION_TYPE.BPLT_CODE_FUNC_OFFSET) {
                SetError(new AD7ErrorBreakpoint(this, ResourceStrings.UnsupportedBreakpoint, enum_BP_ERROR_TYPE.BPET_GENERAL_ERROR));
                return false;
            }

            // Conditions are in PHP syntax, so they need to be verified as PHP expressions
            if ((_bpRequestInfo.dwFields & enum_BPREQI_FIELDS.BPREQI_CONDITION) != 0 && !VerifyCondition(_bpRequestInfo.bpCondition))
            {
                SetError(new AD7ErrorBreakpoint(this, ResourceStrings.InvalidBreakpointCondition, enum_BP_ERROR_TYPE.BPET_GENERAL_ERROR));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts only the none, when-true and when-changed styles; any other style returns false.
        /// Style none needs no text, while the other two need text that `PhpExpressionInfo` reports
        /// as a valid PHP expression.
        /// </summary>
        private static bool VerifyCondition(BP_CONDITION request) {
            switch (request.styleCondition) {
                // Always break
                case enum_BP_COND_STYLE.BP_COND_NONE:
                    return true;
                // Break when true or changed
                case enum_BP_COND_STYLE.BP_COND_WHEN_TRUE:
                case enum_BP_COND_STYLE.BP_COND_WHEN_CHANGED:
                    return new PHP.Utils.PhpExpressionInfo(request.bstrCondition).IsValid;
            }
            return false;
        }

        public AD7DocumentContext GetDocumentContext(PhpBreakpoint address) {
            TEXT_POSITION beginning = new TEXT_POSITION() { dwColumn = 0, dwLine = address.LineNo - 1 };

            AD7MemoryAddress codeContext = new AD7MemoryAddress(_engine, address.Filename, address.LineNo, address.FunctionName);
            return new AD7DocumentContext(address.Filename, beginning, beginning, codeContext, address.IsInPhar);
        }

        /// <summary>
        /// Deletes each bound breakpoint, starting from the end of the list. Going backwards keeps
        /// the remaining indices valid if a `Delete` call removes its own entry, as
        /// `OnBoundBreakpointDeleted` does. C# locks are re-entrant on the same thread, so such a
        /// callback made inside this loop does not deadlock.
        /// </summary>
        public void ClearBoundBreakpoints() {
            lock (_boundBreakpoints) {
                for (int i = _boundBreakpoints.Count - 1; i >= 0; i--) {
                    ((IDebugBoundBreakpoint2)_boundBreakpoints[i]).Delete();
                }
                // `Clear` empties the list whether or not the `Delete` calls removed their
                // entries. The pending runtime list is left as it is.
                _boundBreakpoints.Clear();
            }
        }

        /// <summary>
        /// Stores the error so that `CanBind` and `EnumErrorBreakpoints` can return it. When
        /// `sendEvent` is true, the engine also reports it at once.
        /// </summary>
        public void SetError(AD7ErrorBreakpoint bpError, bool sendEvent = false) {
            _bpError = bpError;
            if (sendEvent)
            {
                _engine.OnBreakpointError(bpError);
            }
        }

        /// <summary>
        /// Drops one bound breakpoint under the lock. `List.Remove` does nothing for an entry that
        /// is not present, so repeated calls are harmless.
        /// </summary>
        public void OnBoundBreakpointDeleted(AD7BoundBreakpoint boundBreakpoint) {
            lock (_boundBreakpoints) {
                _boundBreakpoints.Remove(boundBreakpoint);
            }
        }

        #region IDebugPendingBreakpoint2 Members

        // Binds a pending breakpoint to code.
        int IDebugPendingBreakpoint2.Bind()
        {
            // When validation fails, the `else` branch raises the stored error through the engine
            // and returns S_FALSE.
            if (CanBind())
            {
                // Marks whether the source file lives inside a phar archive. The flag is passed
                // into the runtime breakpoint and later into its document context.
                bool isInPhar = false;
                if (_bpRequestInfo.bpLocation.bpLocationType == (uint)enum_BP_LOCATION_TYPE.BPLT_CODE_FILE_LINE)
                {
                    // For file-line requests, `unionmember2` holds an IUnknown pointer to the
                    // document position, which is turned into a managed object here.
                    var filePos = (IDebugDocumentPosition2)Marshal.GetObjectForIUnknown(_bpRequestInfo.bpLocation.unionmember2);
                    EngineUtils.CheckOk(filePos.GetFileName(out string documentName));

                    TEXT_POSITION[] startPos = new TEXT_POSITION[1];
                    TEXT_POSITION[] endPos = new TEXT_POSITION[1];
                    EngineUtils.CheckOk(filePos.GetRange(startPos, endPos));
                    uint lineNum = startPos[0].dwLine + 1;

                    // If the document is a temporary file taken from a phar, the breakpoint is
                    // moved to its full phar path so that the runtime breakpoint names the
                    // archived file.
                    if (Services.PharFileService.TryTempPathToFullPharPath(documentName, out var origFileName))
                    {
                        documentName = origFileName;
                        isInPhar = true;
                    }

                    AddBreakpoint(documentName, null, lineNum, isInPhar);
                }
                else if (_bpRequestInfo.bpLocation.bpLocationType == (uint)enum_BP_LOCATION_TYPE.BPLT_CODE_FUNC_OFFSET)
                {
                    // For function-offset requests, `unionmember2` instead points to an
                    // `IDebugFunctionPosition2`.
                    var functionPos = (IDebugFunctionPosition2)Marshal.GetObjectForIUnknown(_bpRequestInfo.bpLocation.unionmember2);

                    EngineUtils.CheckOk(functionPos.GetFunctionName(out string functionName));

                    // One function name can resolve to several entries, each with a file path,
                    // line number and breakpoint name.
                    var resolvedNames = PHP.Utils.PhpNameResolver.ResolveName(functionName);

                    // Keeps the first entry for each `BreakpointName`, so duplicate names do not
                    // add duplicate runtime breakpoints. For example, three entries sharing two
                    // distinct names give two breakpoints.
                    var bps = resolvedNames.GroupBy(fnc => fnc.BreakpointName).Select(g => g.First());

                    if (bps.Any())
                    {
                        foreach (var bp in bps)
                        {
                            // Each kept entry becomes a breakpoint at its file, at `LineNumber`
                            // plus one, under its breakpoint name.
                            AddBreakpoint(bp.FilePath, bp.BreakpointName, (uint)bp.LineNumber + 1, false);
                        }
                    }
                    else
                    {
                        AddBreakpoint(null, functionName, 0, false);
                    }
                }
                else {
                    // This warning is raised through the engine right away, not left for the
                    // caller to report.
                    SetError(new AD7ErrorBreakpoint(this, ResourceStrings.UnsupportedBreakpoint, enum_BP_ERROR_TYPE.BPET_GENERAL_WARNING), true);
                    return VSConstants.S_FALSE;
                }
                // S_OK here only means the runtime breakpoints were requested. They become bound
                // later, through `AddBoundBreakpoint`.
                return VSConstants.S_OK;
            }
            else
            {
                _engine.OnBreakpointError(_bpError);
                return VSConstants.S_FALSE;
            }
        }

        /// <summary>
        /// Creates a runtime breakpoint from the stored condition, pass count and enabled state.
        /// The `ToPhp` conversions throw `ArgumentException` for styles they do not know. The
        /// breakpoint is registered with the manager and tracked as pending before `bp.Add()` runs,
        /// so it can be traced back to this pending breakpoint once it has been added.
        /// </summary>
        private void AddBreakpoint(string documentName, string functionName, uint lineNum, bool isInPhar) {
            lock (_boundBreakpoints) {
                PhpBreakpoint bp = _engine.Process.AddBreakPoint(functionName, filename: documentName, lineNo: lineNum, enabled: _enabled,
                               condition: _bpRequestInfo.bpCondition.bstrCondition,
                               conditionKind: _bpRequestInfo.bpCondition.styleCondition.ToPhp(),
                               passCountKind: _bpRequestInfo.bpPassCount.stylePassCount.ToPhp(),
                               passCount: _bpRequestInfo.bpPassCount.dwPassCount,
                               isInPhar: isInPhar);
                _bpManager.AddPendingBindingBreakpoint(bp, this);
                _pendingRuntimeBreakpoints.Add(bp);
                bp.Add();
            }
        }

        /// <summary>
        /// Called when a runtime breakpoint has bound. It builds the resolution and document
        /// context, wraps them in a bound breakpoint that starts in the current enabled state, and
        /// moves the entry from the pending list to the bound list. The manager's indexer replaces
        /// any earlier entry for the same runtime breakpoint.
        /// </summary>
        public AD7BoundBreakpoint AddBoundBreakpoint(PhpBreakpoint bp)
        {
            lock (_boundBreakpoints)
            {
                var res = new AD7BreakpointResolution(_engine, bp, GetDocumentContext(bp));
                var boundBp = new AD7BoundBreakpoint(_engine, bp, this, res, _enabled);
                _pendingRuntimeBreakpoints.Remove(bp);
                _boundBreakpoints.Add(boundBp);
                _bpManager.AddBoundBreakpoint(bp, boundBp);
                return boundBp;
            }
        }

        // Determines whether a pending breakpoint can bind to any code.
        int IDebugPendingBreakpoint2.CanBind(out IEnumDebugErrorBreakpoints2 ppErrorEnum)
        {
            // Stays null when validation passes.
            ppErrorEnum = null;
            if (!CanBind())
            {
                // The enumerator wraps exactly the single error that `CanBind` just stored.
                IDebugErrorBreakpoint2[] errs = new AD7ErrorBreakpoint[] { _bpError };
                ppErrorEnum = new AD7ErrorBreakpointsEnum(errs);
                return VSConstants.S_FALSE;
            }
            return VSConstants.S_OK;
        }

        // Deletes the pending breakpoint and all breakpoints bound from it.
        int IDebugPendingBreakpoint2.Delete()
        {
            // Deletes from the end of the list for the same reason as `ClearBoundBreakpoints`,
            // then marks the breakpoint deleted while still holding the lock.
            lock (_boundBreakpoints) {
                for (int i = _boundBreakpoints.Count - 1; i >= 0; i--) {
                    ((IDebugBoundBreakpoint2)_boundBreakpoints[i]).Delete();
                }
                // From here on, `CanBind` fails, so a later `Bind` raises an
                // unsupported-breakpoint error.
                _deleted = true;
            }
            return VSConstants.S_OK;
        }

        // Toggles the enabled state of the breakpoint.
        int IDebugPendingBreakpoint2.Enable(int fEnable)
        {
            lock (_boundBreakpoints) {
                // The new flag reaches breakpoints created from now on through `AddBreakpoint` and
                // `AddBoundBreakpoint`. The loop below updates the bound breakpoints that already
                // exist.
                _enabled = fEnable != 0;

                foreach (var breakpoint in _boundBreakpoints) {
                    ((IDebugBoundBreakpoint2)breakpoint).Enable(fEnable);
                }
            }
            return VSConstants.S_OK;
        }

        // Enumerates all breakpoints bound from this pending breakpoint
        int IDebugPendingBreakpoint2.EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum)
        {
            lock (_boundBreakpoints) {
                // The enumerator gets an array copy, so later changes to the list do not affect
                // it.
                var boundBreakpoints = _boundBreakpoints.ToArray();
                ppEnum = new AD7BoundBreakpointsEnum(boundBreakpoints);
            }
            return VSConstants.S_OK;
        }

        // Enumerates the error breakpoints resulting from an unsuccessful Bind call.
        // If the Bind was successful, there should be no error breakpoints.
        int IDebugPendingBreakpoint2.EnumErrorBreakpoints(enum_BP_ERROR_TYPE bpErrorType, out IEnumDebugErrorBreakpoints2 ppEnum)
        {
            // The filter is tested against the requested type only, not against the type of the
            // stored error. A request without the error-type bit, or a breakpoint with no stored
            // error, gets S_FALSE and a null enumerator.
            if (_bpError != null && (bpErrorType & enum_BP_ERROR_TYPE.BPET_TYPE_ERROR) != 0)
            {
                IDebugErrorBreakpoint2[] bps;
                bps = new IDebugErrorBreakpoint2[1];
                bps[0] = _bpError;
                ppEnum = new AD7ErrorBreakpointsEnum(bps);
                return VSConstants.S_OK;
            }
            ppEnum = null;
            return VSConstants.S_FALSE;
        }

        // Gets the breakpoint request that was passed into CreatePendingBreakpoint
        int IDebugPendingBreakpoint2.GetBreakpointRequest(out IDebugBreakpointRequest2 ppBPRequest)
        {
            ppBPRequest = _bpRequest;
            return VSConstants.S_OK;
        }

        // Gets the state of the pending breakpoint.
        int IDebugPendingBreakpoint2.GetState(PENDING_BP_STATE_INFO[] pState)
        {
            // Deleted takes precedence; otherwise the state follows `_enabled`.
            if (_deleted) {
                pState[0].state = enum_PENDING_BP_STATE.PBPS_DELETED;
            }
            else {
                if (_enabled) {
                    pState[0].state = enum_PENDING_BP_STATE.PBPS_ENABLED;
                }
                else if (!_enabled) {
                    pState[0].state = enum_PENDING_BP_STATE.PBPS_DISABLED;
                }
            }
            return VSConstants.S_OK;
        }

        // Sets the breakpoint condition.
        int IDebugPendingBreakpoint2.SetCondition(BP_CONDITION bpCondition)
        {
            // An invalid condition is rejected and its error is raised at once; the stored
            // condition stays as it was.
            if (VerifyCondition(bpCondition))
            {
                // Only set this and rebind if the condition is different
                if ((_bpRequestInfo.dwFields & enum_BPREQI_FIELDS.BPREQI_CONDITION) == 0
                    || _bpRequestInfo.bpCondition.styleCondition != bpCondition.styleCondition
                    || _bpRequestInfo.bpCondition.bstrCondition != bpCondition.bstrCondition)
                {
                    // Stores the condition and marks the condition field present, so that
                    // `AddBreakpoint` and `CanBind` use it from now on.
                    _bpRequestInfo.bpCondition = bpCondition;
                    _bpRequestInfo.dwFields |= enum_BPREQI_FIELDS.BPREQI_CONDITION;
                    lock (_boundBreakpoints) {
                        // With no runtime breakpoint added yet, a full Bind with the new condition
                        // replaces pushing it to bound and still unbound ones. Bind's result is
                        // returned as is.
                        if (_boundBreakpoints.Count == 0 && _pendingRuntimeBreakpoints.Count == 0) {
                            return ((IDebugPendingBreakpoint2)this).Bind();
                        }

                        // Bound breakpoints take the new condition through their own
                        // `SetCondition`. Runtime breakpoints still waiting to bind get the text
                        // and the converted kind directly.
                        for (int i = 0; i < _boundBreakpoints.Count; i++) {
                            ((IDebugBoundBreakpoint2)_boundBreakpoints[i]).SetCondition(bpCondition);
                        }
                        foreach (var bp in _pendingRuntimeBreakpoints) {
                            bp.SetCondition(bpCondition.bstrCondition, bpCondition.styleCondition.ToPhp());
                        }
                    }
                }

                
                // S_OK is returned both after an update and when the condition was unchanged.
                return VSConstants.S_OK;
            } else {
                SetError(new AD7ErrorBreakpoint(this, ResourceStrings.InvalidBreakpointCondition,
					enum_BP_ERROR_TYPE.BPET_GENERAL_ERROR), true);
                return VSConstants.S_FALSE;
            }
        }

        // Sets the pass count for the breakpoint.
        int IDebugPendingBreakpoint2.SetPassCount(BP_PASSCOUNT bpPassCount)
        {
            // Changes only the stored pass count, which `AddBreakpoint` reads. Runtime and bound
            // breakpoints that already exist are not updated here.
            _bpRequestInfo.bpPassCount = bpPassCount;
            return VSConstants.S_OK;
        }

        // Toggles the virtualized state of the breakpoint; nothing to do here.
        int IDebugPendingBreakpoint2.Virtualize(int fVirtualize)
        {
            return VSConstants.S_OK;
        }

        #endregion
    }
}
