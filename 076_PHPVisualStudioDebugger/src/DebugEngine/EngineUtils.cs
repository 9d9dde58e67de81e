using System.Runtime.InteropServices;
using Microsoft.VisualStudio;

namespace PHP.VisualStudio.Debugger.DebugEngine
{
    static class EngineUtils
    {
        /// <summary>
        /// Throws COMException for any HRESULT other than S_OK.
        /// </summary>
        public static void CheckOk(int hr)
        {
            if (hr != VSConstants.S_OK)
            {
                throw new COMException("The debugger call failed.", hr);
            }
        }
    }
}
