/*
 * Presents a PhpThread to the IDE with its name, id, state and call stack. Stack frames are
 * rebuilt as new AD7StackFrame objects from the thread's current Frames on every enumeration, so
 * the IDE sees the stack of the last stop. Whether the thread is running or stopped is not stored
 * but read from whether Frames is null. Suspending, resuming, renaming and setting the next
 * statement are not supported.
 */
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace PHP.VisualStudio.Debugger.DebugEngine
{
    /// <summary>
    /// The thread of a PHP script. Its stack is the one the process read at the last stop; while
    /// the script runs there is none.
    /// </summary>
    class AD7Thread : IDebugThread2
    {
        private readonly AD7Engine _engine;
        private readonly PhpThread _debuggedThread;

        public AD7Thread(AD7Engine engine, PhpThread debuggedThread)
        {
            _engine = engine;
            _debuggedThread = debuggedThread;
        }

        /// <summary>
        /// Gives stack frames access to the underlying thread and, through it, to the process, as
        /// EnumProperties uses it.
        /// </summary>
        public PhpThread GetDebuggedThread() => _debuggedThread;

        /// <summary>
        /// A null Frames, as while running, gives an empty array rather than null, so callers can
        /// loop without a check. New frame objects are made on each call, so a frame object from
        /// one call is not returned again by the next.
        /// </summary>
        private AD7StackFrame[] GetFrames()
        {
            var frames = _debuggedThread.Frames;
            return frames == null
                ? new AD7StackFrame[0]
                : frames.Select(frame => new AD7StackFrame(_engine, this, frame)).ToArray();
        }

        /// <summary>
        /// The FRAMEINFO entries keep the order of Frames, whose first element is the top frame.
        /// </summary>
        int IDebugThread2.EnumFrameInfo(enum_FRAMEINFO_FLAGS dwFieldSpec, uint nRadix, out IEnumDebugFrameInfo2 ppEnum)
        {
            var frames = GetFrames();
            var frameInfos = new FRAMEINFO[frames.Length];
            for (int i = 0; i < frames.Length; i++)
            {
                frames[i].SetFrameInfo(dwFieldSpec, out frameInfos[i]);
            }
            ppEnum = new AD7FrameInfoEnum(frameInfos);
            return VSConstants.S_OK;
        }

        int IDebugThread2.GetName(out string pbstrName)
        {
            pbstrName = _debuggedThread.Name;
            return VSConstants.S_OK;
        }

        int IDebugThread2.SetThreadName(string pszName)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IDebugThread2.GetProgram(out IDebugProgram2 ppProgram)
        {
            ppProgram = _engine;
            return VSConstants.S_OK;
        }

        int IDebugThread2.CanSetNextStatement(IDebugStackFrame2 pStackFrame, IDebugCodeContext2 pCodeContext)
        {
            // S_FALSE tells the IDE that the next statement cannot be moved, whatever the frame or
            // location.
            return VSConstants.S_FALSE;
        }

        int IDebugThread2.SetNextStatement(IDebugStackFrame2 pStackFrame, IDebugCodeContext2 pCodeContext)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IDebugThread2.GetThreadId(out uint pdwThreadId)
        {
            // The PhpThread id is cast to uint, so the IDE sees the same number here and in
            // TPF_ID.
            pdwThreadId = (uint)_debuggedThread.Id;
            return VSConstants.S_OK;
        }

        int IDebugThread2.Suspend(out uint pdwSuspendCount)
        {
            pdwSuspendCount = 0;
            return VSConstants.E_NOTIMPL;
        }

        int IDebugThread2.Resume(out uint pdwSuspendCount)
        {
            pdwSuspendCount = 0;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// The location is the function of the top frame, when the thread is stopped.
        /// </summary>
        int IDebugThread2.GetThreadProperties(enum_THREADPROPERTY_FIELDS dwFields, THREADPROPERTIES[] ptp)
        {
            var props = new THREADPROPERTIES();
            if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_ID) != 0)
            {
                props.dwThreadId = (uint)_debuggedThread.Id;
                props.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_ID;
            }
            if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_SUSPENDCOUNT) != 0)
            {
                // No suspend count is kept, so the count is always reported as 0.
                props.dwSuspendCount = 0;
                props.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_SUSPENDCOUNT;
            }
            if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_STATE) != 0)
            {
                // The process keeps frames only while the thread is stopped.
                props.dwThreadState = (uint)(_debuggedThread.Frames != null ? enum_THREADSTATE.THREADSTATE_STOPPED : enum_THREADSTATE.THREADSTATE_RUNNING);
                props.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_STATE;
            }
            if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_PRIORITY) != 0)
            {
                props.bstrPriority = "Normal";
                props.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_PRIORITY;
            }
            if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_NAME) != 0)
            {
                props.bstrName = _debuggedThread.Name;
                props.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_NAME;
            }
            // ?. keeps a running thread, whose Frames is null, from throwing. topFrame is then
            // null and no location is reported.
            var topFrame = _debuggedThread.Frames?.FirstOrDefault();
            if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_LOCATION) != 0 && topFrame != null)
            {
                props.bstrLocation = topFrame.FunctionName;
                props.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_LOCATION;
            }
            // Only the first element of the caller's array is written.
            ptp[0] = props;
            return VSConstants.S_OK;
        }

        int IDebugThread2.GetLogicalThread(IDebugStackFrame2 pStackFrame, out IDebugLogicalThread2 ppLogicalThread)
        {
            ppLogicalThread = null;
            return VSConstants.E_NOTIMPL;
        }
    }
}
