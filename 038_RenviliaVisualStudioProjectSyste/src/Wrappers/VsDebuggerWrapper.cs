/*
 * Wraps the shell debugger service for the JavaScript-debugging and integrated-console settings.
 * The debugger is looked up on first use and kept. Each public method first requires the UI
 * thread. It then casts the debugger to the versioned interface that carries the call, converting
 * integer flags to and from bool.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.WebTools.Shared.VS.VisualStudio;

namespace Renvilia.VisualStudio.ProjectSystem.Wrappers
{
    internal class VsDebuggerWrapper : IVsDebuggerWrapper
    {
        /// <summary>
        /// Filled by the Debugger getter on first successful lookup.
        /// </summary>
        private IVsDebugger _debugger;

        private IServiceProvider ServiceProvider { get; }

        private IVsDebugger Debugger
        {
            get
            {
                if (_debugger == null)
                {
                    // The debugger is requested by its shell service type, and a null result is not
                    // cached.
                    _debugger = ServiceProvider.GetService<IVsDebugger, SVsShellDebugger>();
                }

                return _debugger;
            }
        }

        public VsDebuggerWrapper(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }

        /// <summary>
        /// Reads the flag through IVsDebugger7.
        /// </summary>
        public bool IsJavaScriptDebuggingOnLaunchEnabled()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(IsJavaScriptDebuggingOnLaunchEnabled));

            ((IVsDebugger7)Debugger).IsJavaScriptDebuggingOnLaunchEnabled(out var pfEnabled);
            return pfEnabled;
        }

        /// <summary>
        /// true is passed as 1 and false as 0.
        /// </summary>
        public void SetEnableJavaScriptDebuggingOnLaunch(bool enableJavascript)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(SetEnableJavaScriptDebuggingOnLaunch));

            ((IVsDebugger9)Debugger).SetEnableJavaScriptDebuggerOnBrowserLaunch(enableJavascript == true ? 1 : 0);
        }

        /// <summary>
        /// Returns true only when the debugger reports 1 through its out value; any other value
        /// gives false.
        /// </summary>
        public bool NotifyBeforeLaunchWithoutJavaScriptDebugger()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(NotifyBeforeLaunchWithoutJavaScriptDebugger));
            ((IVsDebugger9)Debugger).NotifyBeforeLaunchWithoutJavaScriptDebugger(out var toggleSetting);
            return toggleSetting == 1;
        }

        /// <summary>
        /// Reads the flag through IVsDebugger10.
        /// </summary>
        public bool IsIntegratedConsoleEnabled()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(IsIntegratedConsoleEnabled));

            ((IVsDebugger10)Debugger).IsIntegratedConsoleEnabled(out var enabled);
            return enabled;
        }
    }
}
