/*
 * Declares a COM callback interface that reports the outcome of a debugger launch as an HRESULT
 * plus an array of process descriptions, whose length the marshaller reads from the count
 * argument.
 */
using System;
using Microsoft.VisualStudio.ComponentModelHost;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using System.Runtime.ExceptionServices;
using Microsoft.VisualStudio.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger
{
    /// <summary>
    /// With ComImport, TypeIdentifier makes this type equivalent to any other interface declared
    /// with the same GUID.
    /// </summary>
    [ComImport]
    [Guid("5FD08946-C8AE-444C-9DB1-2807629AD9F5")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier]
    public interface IVsDebuggerLaunchCompletionCallback
    {
        /// <summary>
        /// SizeParamIndex = 1 makes processInfoArray carry debugTargetCount elements.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnComplete(
            [In, MarshalAs(UnmanagedType.Error)] int hr,
            [In] uint debugTargetCount,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] VsDebugTargetProcessInfo[] processInfoArray);
    }
}
