/*
 * Declares the browser launch operations of the debugger. Callers build DebugLaunchSettings for a
 * URL, web root, project and launch options, filter lists of them or start them unelevated, and
 * read the browsers to use as pairs of strings.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;
using Renvilia.VisualStudio.ProjectSystem.Wrappers;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger
{
    /// <summary>
    /// Builds the debug targets that open the chosen browsers on a URL.
    /// </summary>
    internal interface IBrowserDebugLaunchSettingsHelper
    {
        /// <summary>
        /// Takes the same URL, web root, project and options as GetBrowserLaunchSettings, but
        /// returns a list of settings instead of one.
        /// </summary>
        List<DebugLaunchSettings> GetAllBrowserLaunchTargets(string debuggingUrl, string webRoot, IVsProjectWrapper projectWrapper, DebugLaunchOptions launchOptions);

        void RemoveAndRunChromeBrowsersUnElevated(List<DebugLaunchSettings> browserSettings, bool removeOnly);

        void LaunchBrowsersUnelevated(List<DebugLaunchSettings> browserSettings);

        List<DebugLaunchSettings> RemoveChromeBrowsersNotBeingDebugged(List<DebugLaunchSettings> browserSettings);

        DebugLaunchSettings GetBrowserLaunchSettings(string browserPath, string browserArgs, string url, string webRoot, IVsProjectWrapper projectWrapper, DebugLaunchOptions launchOptions);

        List<Tuple<string, string>> GetDefaultBrowsers();

        /// <summary>
        /// Returns one pair in the same form as the entries of GetDefaultBrowsers.
        /// </summary>
        Tuple<string, string> GetDefaultBrowserForDebug();

        string GetIEPath();
    }
}
