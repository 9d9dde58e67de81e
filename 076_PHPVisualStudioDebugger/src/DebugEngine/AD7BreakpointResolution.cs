/*
 * Tells the IDE where a bound breakpoint landed. It always reports a code breakpoint.
 * GetResolutionInfo fills only the fields the caller asks for: the location is built from the
 * document context's code context, and the program is the engine.
 */
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace PHP.VisualStudio.Debugger.DebugEngine
{
    /// <summary>
    /// Where a bound breakpoint sits: its code context in the program of the engine.
    /// </summary>
    class AD7BreakpointResolution : IDebugBreakpointResolution2
    {
        private readonly AD7Engine _engine;
        private readonly PhpBreakpoint _breakpoint;
        private readonly AD7DocumentContext _documentContext;

        public AD7BreakpointResolution(AD7Engine engine, PhpBreakpoint breakpoint, AD7DocumentContext documentContext)
        {
            _engine = engine;
            _breakpoint = breakpoint;
            _documentContext = documentContext;
        }

        int IDebugBreakpointResolution2.GetBreakpointType(enum_BP_TYPE[] pBPType)
        {
            pBPType[0] = enum_BP_TYPE.BPT_CODE;
            return VSConstants.S_OK;
        }

        int IDebugBreakpointResolution2.GetResolutionInfo(enum_BPRESI_FIELDS dwFields, BP_RESOLUTION_INFO[] pBPResolutionInfo)
        {
            var info = new BP_RESOLUTION_INFO();
            // Each part is filled only when its bit is requested. The result's dwFields lists only
            // the parts that were actually filled, so the IDE never reads an unset field.
            if ((dwFields & enum_BPRESI_FIELDS.BPRESI_BPRESLOCATION) != 0)
            {
                // With bpType set to BPT_CODE, the union member is read as a code context
                // interface pointer.
                var location = new BP_RESOLUTION_LOCATION { bpType = (uint)enum_BP_TYPE.BPT_CODE };
                // The IDE releases the interface pointer it is handed here.
                location.unionmember1 = Marshal.GetComInterfaceForObject(_documentContext.CodeContext, typeof(IDebugCodeContext2));
                info.bpResLocation = location;
                info.dwFields |= enum_BPRESI_FIELDS.BPRESI_BPRESLOCATION;
            }
            // The program is given only when the engine is itself an IDebugProgram2. AD7Engine
            // implements that interface, because it is also the program it debugs.
            if ((dwFields & enum_BPRESI_FIELDS.BPRESI_PROGRAM) != 0 && _engine is IDebugProgram2 program)
            {
                info.pProgram = program;
                info.dwFields |= enum_BPRESI_FIELDS.BPRESI_PROGRAM;
            }
            pBPResolutionInfo[0] = info;
            return VSConstants.S_OK;
        }
    }
}
