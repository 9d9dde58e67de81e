/*
 * Identifies the debugged program to the IDE by the engine name, the engine GUID and the
 * operating-system id of its host process. Only those two queries are answered. The other
 * IDebugProgramNode2 members return E_NOTIMPL.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace PHP.VisualStudio.Debugger.DebugEngine
{
    /// <summary>
    /// The program the engine adds to the port of the launched process; the IDE then attaches the
    /// engine to it.
    /// </summary>
    class AD7ProgramNode : IDebugProgramNode2
    {
        /// <summary>
        /// AD7StackFrame also reports this as the language of every frame.
        /// </summary>
        public const string EngineName = "PHP";

        private readonly int _processId;

        public AD7ProgramNode(int processId)
        {
            _processId = processId;
        }

        int IDebugProgramNode2.GetEngineInfo(out string pbstrEngine, out Guid pguidEngine)
        {
            pbstrEngine = EngineName;
            pguidEngine = AD7Engine.DebugEngineGuid;
            return VSConstants.S_OK;
        }

        int IDebugProgramNode2.GetHostPid(AD_PROCESS_ID[] pHostProcessId)
        {
            // The id is a system process id. Only the first array element is filled.
            pHostProcessId[0].ProcessIdType = (uint)enum_AD_PROCESS_ID.AD_PROCESS_ID_SYSTEM;
            pHostProcessId[0].dwProcessId = (uint)_processId;
            return VSConstants.S_OK;
        }

        int IDebugProgramNode2.GetHostName(enum_GETHOSTNAME_TYPE dwHostNameType, out string pbstrHostName)
        {
            pbstrHostName = null;
            return VSConstants.E_NOTIMPL;
        }

        int IDebugProgramNode2.GetProgramName(out string pbstrProgramName)
        {
            pbstrProgramName = null;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// The _V7 members belong to the legacy attach protocol and are not supported here.
        /// </summary>
        int IDebugProgramNode2.Attach_V7(IDebugProgram2 pMDMProgram, IDebugEventCallback2 pCallback, uint dwReason)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IDebugProgramNode2.DetachDebugger_V7()
        {
            return VSConstants.E_NOTIMPL;
        }

        int IDebugProgramNode2.GetHostMachineName_V7(out string pbstrHostMachineName)
        {
            pbstrHostMachineName = null;
            return VSConstants.E_NOTIMPL;
        }
    }
}
