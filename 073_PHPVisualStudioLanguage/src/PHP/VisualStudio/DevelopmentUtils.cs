/*
 * Exposes two static, process-wide flags that other code can read; neither has a public way to be
 * changed.
 */
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.ComponentModelHost;

namespace PHP.VisualStudio
{
    public static class DevelopmentUtils
    {
        /// <summary>
        /// Only this class can set the value, and it starts out false.
        /// </summary>
        public static bool IsTesting
        {
            get;
            private set;
        }

        /// <summary>
        /// <c>True</c> if we are in debug.
        /// </summary>
        public static bool IsDebug
        {
            // Fixed at false.
            get { return false; }
        }
    }
}
