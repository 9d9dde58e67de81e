/*
 * Installs a COM message filter on the calling thread so that calls a busy COM server rejects with
 * "retry later" are retried every 250 ms until 10 seconds have passed, then cancelled. Register
 * puts a new instance in place of the thread's current filter, and Revoke removes it by
 * registering null, so callers wrap their COM work between the two.
 */
using System;
using System.Runtime.InteropServices;

namespace PHP.VisualStudio.TestAdapter
{
    public class MessageFilter : IOleMessageFilter
    {
        // Class containing the IOleMessageFilter thread error-handling functions.

        const int SERVERCALL_ISHANDLED = 0;
        const int PENDINGMSG_WAITDEFPROCESS = 2;

        /// <summary>
        /// Private so instances are only created through Register.
        /// </summary>
        private MessageFilter()
        {
        }

        // Implement the IOleMessageFilter interface.
        int IOleMessageFilter.HandleInComingCall(int dwCallType,
          IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        {
            // Every incoming call is accepted.
            return SERVERCALL_ISHANDLED;
        }

        const int SERVERCALL_RETRYLATER = 2;
        const int RETRY_DELAY = 250;
        int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            // dwTickCount is the time elapsed since the call. At 3000 ms the call is retried after
            // 250 ms. At 10000 ms or later, or for any other reject type, -1 cancels it.
            if (dwRejectType == SERVERCALL_RETRYLATER)
            {
                if (dwTickCount < 10000)
                {
                    // Requests a retry after a short delay.
                    return RETRY_DELAY;
                }
            }

            return -1; // Cancels the call.
        }

        int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        {
            return PENDINGMSG_WAITDEFPROCESS;
        }

        public static void Register()
        {
            IOleMessageFilter newFilter = new MessageFilter();
            IOleMessageFilter oldFilter = null;
            // The previously installed filter returned here is not used.
            CoRegisterMessageFilter(newFilter, out oldFilter);
        }

        public static void Revoke()
        {
            IOleMessageFilter oldFilter = null;
            CoRegisterMessageFilter(null, out oldFilter);
        }

        // Registers the message filter.
        [DllImport("Ole32.dll")]
        private static extern int
          CoRegisterMessageFilter(IOleMessageFilter newFilter,
          out IOleMessageFilter oldFilter);
    }
}
