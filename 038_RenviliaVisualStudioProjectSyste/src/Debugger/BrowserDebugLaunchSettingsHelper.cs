/*
 * Builds Visual Studio DebugLaunchSettings that open a URL in one or more browsers, either under a
 * script debug engine or as a plain process launch. GetAllBrowserLaunchTargets chooses the
 * browsers and passes each one to GetBrowserLaunchSettings. When the options request debugging it
 * asks the target selection service for a single browser; otherwise it takes the user's default
 * browser list. GetBrowserLaunchSettings classifies the executable through DebugTargetFactory and
 * then builds an IE, Chromium or plain-launch setting. Callers can afterwards take Chrome entries
 * that have no debug engine out of the list and start them unelevated, while the selection service
 * and the WebTools folder are looked up lazily and cached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using Microsoft.Win32;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Web.Application;
using PHP.Project;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger
{
    // Inside the namespace, so its GetService<Interface, Service> wins over the shell's
    // GetService<Service, Interface>.
    using Renvilia.VisualStudio.ProjectSystem.Wrappers;

    /// <summary>
    /// Helper class to build launch settings for browsers
    /// </summary>
    [Export(typeof(IBrowserDebugLaunchSettingsHelper))]
    internal class BrowserDebugLaunchSettingsHelper : IBrowserDebugLaunchSettingsHelper
    {
        /// <summary>
        /// Shell service provider from the importing constructor; in this class it is only used to
        /// resolve the browser target selection service.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Engine GUIDs assigned to LaunchDebugEngineGuid in the Chromium debugging branch of
        /// GetBrowserLaunchSettings; the Chrome filters below treat a Chrome setting whose GUID is
        /// still Guid.Empty as not being debugged.
        /// </summary>
        public static readonly Guid LaunchChromePineZorroDebugEngineGuid = new Guid("{74C8030C-83DA-48AB-63FF-D814E06202F8}");
        public static readonly Guid LaunchEdgeDebugEngineGuid = new Guid("{82827744-4765-4a27-9c0e-69b647c7ac19}");

        public static readonly Guid LaunchMSEdgeDebugEngineGuid = new Guid("{bc79792e-7865-4de6-a09a-41af1fee3b58}");

        // Js CDP Debugger GUID
        public static readonly Guid LaunchJsCdpDebugEngineGuid = new Guid("{394120B6-2FF9-4D0D-8953-913EF5CD0BCD}");

        /// <summary>
        /// Raw values cast to the enum types. ScriptDebugLaunchOperation and NoJmcLaunchOption are
        /// applied in the IE and Chromium debugging branches, and IgnoreLaunchFailuresLaunchOption
        /// in the plain launch branch, each OR-ed into the caller's options.
        /// </summary>
        private const DebugLaunchOperation ScriptDebugLaunchOperation = (DebugLaunchOperation)6;
        private const DebugLaunchOptions NoJmcLaunchOption = (DebugLaunchOptions)32;
        private const DebugLaunchOptions IgnoreLaunchFailuresLaunchOption = (DebugLaunchOptions)4;

        /// <summary>
        /// MEF property import, filled in after the importing constructor returns, so it must not
        /// be used from the constructor; it supplies the shell and debugger wrappers.
        /// </summary>
        [Import]
        private IVsWrappersFactory WrappersFactory { get; set; }

        [ImportingConstructor]
        public BrowserDebugLaunchSettingsHelper([Import(typeof(SVsServiceProvider))] IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Backing field for the lazily fetched selection service; stays null until first access.
        /// </summary>
        private IBrowserDebugTargetSelectionService _browserDebugTargetSeectionService;

        private IBrowserDebugTargetSelectionService BrowserDebugTargetSelectionService
        {
            get 
            {
                // Fetched on first use rather than in the constructor; if the provider returns
                // null, the lookup is tried again on the next access.
                if (_browserDebugTargetSeectionService == null)
                {
                    _browserDebugTargetSeectionService = _serviceProvider.GetService<IBrowserDebugTargetSelectionService, IBrowserDebugTargetSelectionService>();
                }
                return _browserDebugTargetSeectionService;
            }
        }

        private string _vsInstanceLocalAppDataWebToolsPath;

        private string VsInstanceLocalAppDataWebToolsPath
        {
            get
            {
                // Computed once from the VS local app data folder plus WebTools; GetUserDataDir
                // places per-project browser profiles under it.
                if (_vsInstanceLocalAppDataWebToolsPath == null)
                {
                    _vsInstanceLocalAppDataWebToolsPath = Path.Combine(WrappersFactory.GetVsShellWrapper().GetVsLocalAppDataPath(), "WebTools");
                }
                return _vsInstanceLocalAppDataWebToolsPath;
            }
        }

        /// <summary>
        /// Gets the launch settings for the browser selected for debugging, or for all the default browsers when not debugging
        /// </summary>
        public List<DebugLaunchSettings> GetAllBrowserLaunchTargets(string debuggingUrl, string webRoot, IVsProjectWrapper projectWrapper, DebugLaunchOptions launchOptions)
        {
            List<DebugLaunchSettings> launchTargets = new List<DebugLaunchSettings>();
            // When debugging, the result has exactly one entry: the browser the selection service
            // picks, or Internet Explorer as the fallback, since GetDefaultBrowserForDebug either
            // returns one browser or throws. Otherwise there is one entry per default browser.
            if (DebuggerHelpers.IsDebugging(launchOptions))
            {
                var browser = GetDefaultBrowserForDebug();
                launchTargets.Add(GetBrowserLaunchSettings(browser.Item1, browser.Item2, debuggingUrl, webRoot, projectWrapper, launchOptions));
            }
            else
            {
                foreach (var browser in GetDefaultBrowsers())
                {
                    launchTargets.Add(GetBrowserLaunchSettings(browser.Item1, browser.Item2, debuggingUrl, webRoot, projectWrapper, launchOptions));
                }
            }
            return launchTargets;
        }

        /// <summary>
        /// Remove and run unelevated all the chrome browsers in the given BrowserSettings list which were not launched to be debugged
        /// </summary>
        public void RemoveAndRunChromeBrowsersUnElevated(List<DebugLaunchSettings> browserSettings, bool removeOnly)
        {
            // Walks by index because entries are removed in place; i-- after RemoveAt makes the
            // next pass look at the element that shifted into slot i. For [chrome, chrome,
            // firefox] both Chrome entries go and firefox ends at index 0.
            for (int i = 0; i < browserSettings.Count; i++)
            {
                // Selects Chrome settings whose LaunchDebugEngineGuid is Guid.Empty, so entries
                // given an engine GUID in the Chromium debugging branch stay in the list.
                if (DebugTargetFactory.GetDebugTargetByLauncher(browserSettings[i].Executable).TargetType == DebugTargetType.Chrome &&
                    browserSettings[i].LaunchDebugEngineGuid == Guid.Empty)
                {
                    // When the debugger is not attached, chrome will by default reut into the debugger. 
                    // To prevent this the browser needs to be unselevated.
                    if (!removeOnly)
                    {
                        // With removeOnly set, the entry is dropped without being started.
                        SystemUtility.ExecuteProcessUnElevated(browserSettings[i].Executable, browserSettings[i].Arguments, browserSettings[i].CurrentDirectory);
                    }
                    browserSettings.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Launch the default temporary browser. This cannot be elevated
        /// </summary>
        public void LaunchBrowsersUnelevated(List<DebugLaunchSettings> browserSettings)
        {
            // Starts every entry with its executable, arguments and working directory; the debug
            // engine fields of the settings play no part here.
            foreach (var setting in browserSettings)
            {
                SystemUtility.ExecuteProcessUnElevated(setting.Executable, setting.Arguments, setting.CurrentDirectory);
            }
        }

        public List<DebugLaunchSettings> RemoveChromeBrowsersNotBeingDebugged(List<DebugLaunchSettings> browserSettings)
        {
            // Uses the same filter and in-place removal as RemoveAndRunChromeBrowsersUnElevated,
            // but returns the removed entries so the caller decides how to start them; the input
            // list is modified.
            List<DebugLaunchSettings> removedChromeBrowsersNotBeingDebugged = new List<DebugLaunchSettings>();
            for (int i = 0; i < browserSettings.Count; i++)
            {
                if (DebugTargetFactory.GetDebugTargetByLauncher(browserSettings[i].Executable).TargetType == DebugTargetType.Chrome &&
                    browserSettings[i].LaunchDebugEngineGuid == Guid.Empty)
                {
                    removedChromeBrowsersNotBeingDebugged.Add(browserSettings[i]);
                    browserSettings.RemoveAt(i);
                    i--;
                }
            }
            return removedChromeBrowsersNotBeingDebugged;
        }

        /// <summary>
        /// Is the Js CDP Debugger available? requires VS2017 and above
        /// </summary>
        /// <returns></returns>
        private bool IsJsCdpDebuggingSupported()
        {
            Version vsVersion = Renvilia.VisualStudio.Shell.ShellUtils.GetVSVersion();
            // A null version counts as unsupported; VS major version 15 or later makes
            // GetBrowserLaunchSettings pick the CDP engine.
            if (vsVersion != null && vsVersion.Major >= 15 && vsVersion.Minor >= 0)
            {
                return true;
            }
            return false;
        }

        // minimum version required for edge debugging support.
        private bool IsEdgeDebuggingSupported()
        {
            OperatingSystem osInfo = Environment.OSVersion;
            // Requires Windows 10 build 17058 or later, or any later major or minor version. For
            // example, 10.0.17057 gives false, 10.0.17058 and 11.0 give true, and 6.3 gives false.
            return (osInfo.Version.Major > 10 ||
                (osInfo.Version.Major == 10 && osInfo.Version.Minor > 0) ||
                (osInfo.Version.Major == 10 && osInfo.Version.Minor == 0 && osInfo.Version.Build >= 17058));
        }

        /// <summary>
        /// These checks test only the end of the full path, ignoring case, so "C:\Apps\MSEDGE.EXE"
        /// counts as msedge.exe; GetUserDataDirPrefix relies on the Chrome and MSEdge checks.
        /// </summary>
        private bool BrowserIsLegacyEdge(string browserExePath)
        {
            return browserExePath.EndsWith("VSLaunchBrowser.exe", StringComparison.OrdinalIgnoreCase);
        }

        private bool BrowserIsMSEdge(string browserExePath)
        {
            return browserExePath.EndsWith("msedge.exe", StringComparison.OrdinalIgnoreCase);
        }

        private bool BrowserIsChrome(string browserExePath)
        {
            return browserExePath.EndsWith("chrome.exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets the launch settings for a browser. For Chrome/Edge, this is a customized url that
        /// returns only the front-end url
        /// </summary>
        public DebugLaunchSettings GetBrowserLaunchSettings(string browserPath,
                                                            string browserArgs,
                                                            string url,
                                                            string webRoot,
                                                            IVsProjectWrapper projectWrapper,
                                                            DebugLaunchOptions launchOptions)
        {
            // Project is null when no project wrapper is given; browserType is a
            // DefaultDebugTarget for executables that match no known browser.
            var setting = new DebugLaunchSettings(launchOptions) { Project = projectWrapper?.ProjectHierarchy };
            var browserType = DebugTargetFactory.GetDebugTargetByLauncher(browserPath);

            bool isJavaScriptDebuggingOnLaunchEnabled = false;
            // JavaScript debugging is only considered when the options request debugging and the
            // browser type supports it. If the VS option is off, the return value of the debugger
            // wrapper's notification call decides instead.
            if (DebuggerHelpers.IsDebugging(launchOptions) &&
                BrowserSupportsDebugging(browserType.TargetType))
            {
                isJavaScriptDebuggingOnLaunchEnabled = WrappersFactory.GetVsDebuggerWrapper().IsJavaScriptDebuggingOnLaunchEnabled();
                if (!isJavaScriptDebuggingOnLaunchEnabled)
                {
                    isJavaScriptDebuggingOnLaunchEnabled = WrappersFactory.GetVsDebuggerWrapper().NotifyBeforeLaunchWithoutJavaScriptDebugger();
                }
            }
            // Default Options value; only the Chromium debugging branch replaces it with the JSON
            // launch arguments.
            setting.Options = "*";

            // IE has no other mechanism to debug other than JS debugging
            if (isJavaScriptDebuggingOnLaunchEnabled && browserType.TargetType == DebugTargetType.InternetExplorer)
            {
                // Internet Explorer is launched through the script engine, so the raw URL, not the
                // browser path, becomes Executable.
                setting.LaunchOperation = ScriptDebugLaunchOperation;
                setting.Executable = url;
                setting.LaunchDebugEngineGuid = DebuggerEngines.ScriptEngine;
                setting.LaunchOptions = launchOptions | NoJmcLaunchOption;
            }
            else
            {
                // Chrome and Edge JavaScript CDP debubbers are launched as HTML pages and per the CDP protocol,
                // the unsupported URL characters must be encoded with the file:// URL scheme: #, space
                if (isJavaScriptDebuggingOnLaunchEnabled && (browserType.TargetType == DebugTargetType.Chrome || browserType.TargetType == DebugTargetType.MSEdge))
                {
                    // The encoded URL serves both as Executable and as the url field of the JSON
                    // built by GetChromiumBrowserArgs.
                    var encodedUrl = global::PHP.Project.Utils.SafeGetEncodedUrl(url);
                    browserArgs = GetChromiumBrowserArgs(encodedUrl, browserPath, browserArgs, projectWrapper, webRoot);
                    setting.LaunchOperation = DebugLaunchOperation.CreateProcess;
                    setting.Executable = encodedUrl;
                    // On VS major version 15 or later, the CDP engine is used for both Chrome and
                    // MSEdge; earlier versions get an engine GUID specific to the browser.
                    setting.LaunchDebugEngineGuid = IsJsCdpDebuggingSupported() ? LaunchJsCdpDebugEngineGuid :
                                                        browserType.TargetType == DebugTargetType.Chrome ? LaunchChromePineZorroDebugEngineGuid :
                                                                                                            LaunchMSEdgeDebugEngineGuid;
                    setting.Options = browserArgs;
                    setting.RemoteMachine = null;
                    setting.LaunchOptions = launchOptions | NoJmcLaunchOption; // JMC in Chrome/Edge interferes with the CDP debugger in VS

                }
                else // normal non-debugger launch
                {
                    // Reached when not debugging, when neither the VS option nor the notification
                    // enables JS debugging, or for browsers without a debugging branch here, such
                    // as legacy Edge, Firefox or Opera.
                    var encodedUrl = url;
                    if (browserType.TargetType != DebugTargetType.InternetExplorer) //IE can't take encoded URL as CreateProcess parameter
                    {
                        encodedUrl = global::PHP.Project.Utils.SafeGetEncodedUrl(url);
                    }
                    browserArgs = !string.IsNullOrEmpty(browserArgs) ? browserArgs + " " + encodedUrl : encodedUrl;

                    setting.LaunchOperation = DebugLaunchOperation.CreateProcess;
                    setting.Executable = browserPath;
                    setting.Arguments = browserArgs;
                    // Launch failures are ignored for plain browser processes, on top of the
                    // caller's options.
                    setting.LaunchOptions = launchOptions | IgnoreLaunchFailuresLaunchOption;
                }
            }

            return setting;
        }

        /// <summary>
        /// Chrome, MSEdge and Internet Explorer support debugging; legacy Edge only on a recent enough OS
        /// </summary>
        /// <param name="browserType"></param>
        /// <returns></returns>
        private bool BrowserSupportsDebugging(DebugTargetType browserType)
        {
            // Firefox, Opera, Safari and Default fall through to false, so they always get the
            // plain launch.
            switch (browserType)
            {
                case DebugTargetType.Edge:
                    return IsEdgeDebuggingSupported();

                case DebugTargetType.MSEdge:
                case DebugTargetType.InternetExplorer:
                case DebugTargetType.Chrome:
                    return true;

                default:
                    return false;
            }
        }

        private string GetChromiumBrowserArgs(string encodedUrl, string browserPath, string browserArgs, IVsProjectWrapper projectWrapper, string webRoot)
        {
            // Builds by string concatenation the JSON object that the CDP engine receives in
            // Options. Quotes in the user arguments become \" so they stay inside the
            // browserLaunchOptions string, and the browser path and webRoot pass through
            // EscapeBackslashes.
            var escapedExecutable = browserPath.EscapeBackslashes();
            if (!string.IsNullOrEmpty(browserArgs))
            {
                browserArgs = browserArgs.EscapeBackslashes().Replace("\"", "\\\"");
            }
            // Null or empty user arguments give an empty browserLaunchOptions; the object is left
            // open here so optional fields can be appended.
            browserArgs = "{\"browserExe\": \"" + escapedExecutable + "\", \"browserLaunchOptions\": \"" + (browserArgs ?? string.Empty) + "\", \"continueOnDisconnect\": true";
            // if the --user-data-dir was provided by the user, use it, otherwise put the data in the project output folder
            if (browserArgs.IndexOf("--user-data-dir", StringComparison.OrdinalIgnoreCase) == -1)
            {
                // The --user-data-dir search runs, ignoring case, over the text built so far. When
                // it is absent, a per-project folder is added only if GetUserDataDir returned a
                // path and EnsureFolder reports success.
                var userDataDir = GetUserDataDir(browserPath, projectWrapper);
                if (!string.IsNullOrWhiteSpace(userDataDir) && global::PHP.Project.Utils.EnsureFolder(userDataDir))
                {
                    browserArgs += ", \"userDataDir\": \"" + userDataDir.EscapeBackslashes() + "\"";
                }
            }
            // The encoded URL is inserted as is; the webRoot field closes the object, so webRoot
            // must be non-null at this point.
            browserArgs += ", \"url\": \"" + encodedUrl + "\"";
            browserArgs += ", \"webRoot\": \"" + webRoot.EscapeBackslashes() + "\"}";

            return browserArgs;
        }

        /// <summary>
        /// Follows the same JSON pattern as GetChromiumBrowserArgs, but with an edgeLaunchOptions
        /// key and no browserExe or userDataDir fields.
        /// </summary>
        private string GetEdgeBrowserArgs(string encodedUrl, string browserArgs, string webRoot)
        {
            if (!string.IsNullOrEmpty(browserArgs))
            {
                browserArgs = browserArgs.EscapeBackslashes().Replace("\"", "\\\"");
            }
            browserArgs = "{\"edgeLaunchOptions\": \"" + (browserArgs ?? string.Empty) + "\", \"continueOnDisconnect\": true";
            browserArgs += ", \"url\": \"" + encodedUrl + "\"";
            browserArgs += ", \"webRoot\": \"" + webRoot.EscapeBackslashes() + "\"";
            browserArgs += "}";

            return browserArgs;
        }

        internal string GetUserDataDir(string browserPath, IVsProjectWrapper projectWrapper)
        {
            // A null result means no per-project profile: there is no project wrapper, the project
            // GUID is empty, or an exception occurred.
            string result = null;
            try
            {
                // Read inside the try block so that a failure while resolving the shell path is
                // logged rather than thrown.
                string vsTemp = VsInstanceLocalAppDataWebToolsPath;
                Guid guid = (projectWrapper != null) ? projectWrapper.ProjectGuid : Guid.Empty;
                if (guid != Guid.Empty)
                {
                    // The folder name is the prefix, then "UserData_", the hex hash of the
                    // upper-cased browser path, "_" and the upper-case project GUID, as in
                    // WebTools\ChromeUserData_<hash>_<GUID>. Paths that differ only in case share
                    // a folder, and each project gets its own.
                    string pathCrc = browserPath.ToUpperInvariant().GetHashCode().ToString("X");
                    string projGuid = guid.ToString().ToUpperInvariant();
                    string prefix = GetUserDataDirPrefix(browserPath);
                    result = Path.Combine(vsTemp, prefix + "UserData_" + pathCrc + "_" + projGuid);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged but not rethrown, so GetChromiumBrowserArgs simply
                // leaves out userDataDir.
                Renvilia.VisualStudio.Shell.Services.IFeedbackService.LogEntry(true, "Renvilia.VisualStudio.Project", "Exception trying to construct per-project chromium user data directory: " + ex);
            }
            return result;
        }

        private string GetUserDataDirPrefix(string browserPath)
        {
            // Browsers other than Chrome and MSEdge get an empty prefix, giving a folder name that
            // starts with UserData_.
            if (BrowserIsChrome(browserPath))
            {
                return "Chrome";
            }
            else if (BrowserIsMSEdge(browserPath))
            {
                return "Edge";
            }

            return "";
        }

        /// <summary>
        /// Gets the default external browsers set by the user via the Web Browser Options dialog.
        /// </summary>
        public List<Tuple<string, string>> GetDefaultBrowsers()
        {
            // Throws when called off the UI thread, so callers must switch to it first.
            ThreadHelper.ThrowIfNotOnUIThread("GetDefaultBrowsers");

            var browsers = new List<Tuple<string, string>>();
            var defaultbrowsers = WrappersFactory.GetVsShellWrapper().GetDefaultBrowsers(true);

            foreach (var browser in defaultbrowsers)
            {
                // Paths from the shell may be quoted, so they are unquoted before
                // DebugTargetFactory classifies them.
                browsers.Add(new Tuple<string, string>(browser.Path.UnquoteString(), browser.Arguments));
            }

            // Note: IE doesn't have a registry startup key, so we have to manually look it up.
            if (browsers.Count == 0)
            {
                // Only used when the shell reports no default browsers; a missing IE registration
                // becomes an exception with a user-facing message.
                var iePath = GetIEPath();
                if (iePath == null)
                {
                    throw new Exception(Resources.NeedToSelectANonInternalBrowser);
                }

                // IE is added with null arguments, which GetBrowserLaunchSettings treats as having
                // none.
                browsers.Add(new Tuple<string, string>(iePath, null));
            }

            return browsers;
        }

        public Tuple<string, string> GetDefaultBrowserForDebug()
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetDefaultBrowserForDebug");

            IVsDocumentPreviewer docPreviewer;
            // Asks the selection service for one browser; the HRESULT decides whether that browser
            // is used, the launch is cancelled, or IE is used as the fallback.
            int hr = BrowserDebugTargetSelectionService.SelectDefaultBrowser(out docPreviewer);
            if (ErrorHandler.Succeeded(hr))
            {
                string executablePath = docPreviewer.Path;
                if (!string.IsNullOrEmpty(executablePath))
                {
                    // Strips one surrounding pair of quotes only when both ends have one: "C:\a
                    // b\chrome.exe" with its quotes becomes C:\a b\chrome.exe, while a path quoted
                    // at one end only is kept as it is.
                    if (executablePath.StartsWith("\"", StringComparison.Ordinal) &&
                        executablePath.EndsWith("\"", StringComparison.Ordinal))
                    {
                        executablePath = executablePath.Substring(1, executablePath.Length - 2);
                    }

                    return new Tuple<string, string>(executablePath, docPreviewer.Arguments);
                }
            }
            else if (hr == VSConstants.E_ABORT)
            {
                // E_ABORT means the user cancelled; it surfaces as OperationCanceledException
                // rather than falling back to IE.
                throw new OperationCanceledException(Resources.UserCancel);
            }

            // If the BrowserDebugTargetSelectionService didn't have one, or we
            // got no results back need to default to checking explicitly for
            // Internet Explorer.
            return new Tuple<string, string>(GetIEPath() ?? throw new Exception(Resources.NeedToSelectANonInternalBrowser), null);
        }

        /// <summary>
        /// Gets the path to the Internet Explorer executable.
        /// </summary>
        public string GetIEPath()
        {
            string iePath = null;

            // IE doesn't have the startup keys that all other browsers have, so we have to manually specify it. The App Path registry is the most
            // simple, safe, and supported way to find IE
            using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\Iexplore.exe"))
            {
                if (key != null)
                {
                    // The key's default value holds the executable path; the result is null if the
                    // key is missing or the value is not a string.
                    iePath = key.GetValue(null) as string;
                }
            }

            return iePath;
        }
    }
}
