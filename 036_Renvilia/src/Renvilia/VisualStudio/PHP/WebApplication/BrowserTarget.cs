/*
 * Builds the VsDebugTargetInfo4 entries that tell the Visual Studio debugger how to open a project
 * URL in a browser. GetBrowserLaunchTarget is the entry point. When running without debugging and
 * more than one default browser is configured, it adds one create-process target per browser.
 * Otherwise GetDefBrowserPath picks the default browser, classifies it by executable name, decides
 * whether JavaScript debugging applies and, for Chrome or Edge, replaces its arguments with a JSON
 * options string. AddBrowserLaunchTarget then sets the launch operation, executable, arguments,
 * flags and engine list for that browser type and appends the result to the caller's list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop.Internal;
using Microsoft.VisualStudio.Settings;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell.Settings;
using PHP.Project;
using Nodes = Renvilia.PHP.Nodes;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    // This class encapsulates the information required to debug a URL
    sealed class BrowserTarget
    {
        // Guid constants to set as guidLaunchDebugEngine for BrowserSelection
        // and the engine guids
        static public Guid guidCOMPlusNativeEng = new Guid("92EF0900-2251-11D2-B72E-0000F87572EF");
        /// <summary>
        /// guidScriptEng is the engine written into pDebugEngines while script debugging stays
        /// enabled, and guidSilverlightEng replaces it whenever the project's Silverlight setting
        /// is on.
        /// </summary>
        static public Guid guidScriptEng = new Guid("f200a7e7-dea5-11d0-b854-00a0244a1de2");
        static public Guid guidSQLEng = new Guid("5AF6F83C-B555-11D1-8418-00C04FA302A1");
        static public Guid guidSilverlightEng = new Guid("{032F4B8C-7045-4B24-ACCF-D08C9DA108FE}");
        static public Guid guidLaunchChromeDebugEngine = new Guid("{4CC6DF14-0AB5-4A91-8BB4-EB0BF233D0FE}");
        static public Guid guidLaunchChromePineZorroDebugEngine = new Guid("{74C8030C-83DA-48AB-63FF-D814E06202F8}");
        static public Guid guidLaunchEdgeDebugEngine = new Guid("{82827744-4765-4a27-9c0e-69b647c7ac19}");
        static public readonly Guid guidLaunchJsCdpDebugEngine = new Guid("{394120B6-2FF9-4D0D-8953-913EF5CD0BCD}");

        // Launch flags added to the browser targets
        const uint DBGLAUNCH_UseDefaultBrowser = 0x8;
        /// <summary>
        /// These bits are ORed into LaunchFlags on top of the caller's grfLaunch; UseDefaultBrowser
        /// is added only when attaching to an already running IE.
        /// </summary>
        const uint DBGLAUNCH_AttachToIE = 0x20;
        const uint DBGLAUNCH_ScriptDebuggingOnly = 0x1000;

        /// <summary>Types of browsers recognized by BrowserTarget class</summary>
        internal enum BrowserType
        {
            /// <summary>Microsoft Explorer</summary>
            IE,
            /// <summary>Google Chrome</summary>
            Chrome,
            /// <summary>Microsoft Edge</summary>
            Edge,
            /// <summary>WCF Test Client</summary>
            WcfTestClient,
            /// <summary>Unknown browser</summary>
            Unknown,
            /// <summary>For browsers designed for mobile devices</summary>
            Mobile,
        }

        // End of Constants ////////////////////////////////////////////////

        private string _browserURL;
        /// <summary>
        /// Supplies the Silverlight setting, the ProjectDir used as webRoot in the JSON options,
        /// and the ProjectName used in the launch error message.
        /// </summary>
        readonly Nodes.Project.IProject _project;
        /// <summary>
        /// Used only for the per-project Chrome user-data folder name; an empty GUID means no
        /// folder is produced.
        /// </summary>
        readonly Guid _projectGuid;

        public BrowserTarget(Nodes.Project.IProject project, Guid projectGuid)
        {
            _project = project;
            _projectGuid = projectGuid;
        }

        private bool IsSilverlightDebuggingEnabled
        {
            get 
            {
                // Read from the project settings on every access, so one AddBrowserLaunchTarget
                // call can query it twice.
                return _project.Settings.GetProperty<bool>(Nodes.Project.ProjectProperties.SilverlightDebugging);
            }
        }

        private bool IsEdgeDebuggingSupported()
        {
            // Accepts any major version above 10, any 10.x with minor above 0, or 10.0 with build
            // 17058 or later; for example 10.0.17134 passes and 10.0.16299 fails.
            return ((Environment.OSVersion.Version.Major > 10) ||
                    (Environment.OSVersion.Version.Major == 10 && Environment.OSVersion.Version.Minor > 0) ||
                    (Environment.OSVersion.Version.Major == 10 && Environment.OSVersion.Version.Minor == 0 && Environment.OSVersion.Version.Build >= 17058));
        }

        private bool BrowserSupportsScriptDebugging(BrowserType browserType)
        {
            // IE and Chrome always qualify and Edge qualifies only when the OS version check
            // passes; Unknown, WcfTestClient and Mobile never do.
            return (browserType == BrowserType.Chrome) ||
                   (browserType == BrowserType.IE) ||
                   ((browserType == BrowserType.Edge) && (IsEdgeDebuggingSupported()));
        }

        private static bool IsDebugging(__VSDBGLAUNCHFLAGS grfLaunch)
        {
            // A launch counts as debugging whenever the DBGLAUNCH_NoDebug bit is clear, whatever
            // other flags are set.
            return ((grfLaunch & __VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug) == 0);
        }

        /// <summary>
        /// Fills one target and appends it to debugTargetInfos. alwaysUseCreateProcess set to true
        /// skips both the IE attach path and the Silverlight browser-launch path.
        /// javascriptScriptDebuggingEnabled set to false keeps Chrome and Edge out of their
        /// debug-engine branches.
        /// </summary>
        private void AddBrowserLaunchTarget(__VSDBGLAUNCHFLAGS grfLaunch, string strUrl, List< VsDebugTargetInfo4 > debugTargetInfos, BrowserType browserType, string browserPath, string browserArgs, bool alwaysUseCreateProcess, bool javascriptScriptDebuggingEnabled, out bool browserLaunchedOnUrl)
        {
            browserLaunchedOnUrl = false;
            VsDebugTargetInfo4 dbgInfo = new VsDebugTargetInfo4();

            // Starts true and is cleared only in the branches whose launch engine enables
            // debugging on its own; at the end it decides whether guidScriptEng goes into the
            // engine list.
            bool enableScriptDebugging = true;
            if ((!alwaysUseCreateProcess) && (browserType == BrowserType.IE))
            {
                // The browser service reports whether IE is running and supplies its process ID
                // for the attach path.
                IWebBrowserService svc = Services.GetService<IWebBrowserService>(PWAPackage.Instance);
                bool isRunning = false;
                if (svc != null) svc.IsRunning(out isRunning);

                // Only when running without debugging and IE is not yet running does the service
                // open the URL itself; running state is then queried again so a freshly started IE
                // is attached to below instead of launching a second one.
                if (!IsDebugging(grfLaunch) && svc != null && !isRunning)
                {
                    bool launched;
                    svc.LaunchIEBrowserIfDefault(strUrl, out launched);
                    browserLaunchedOnUrl = true;
                    svc.IsRunning(out isRunning);
                }

                if (isRunning)
                {
                    dbgInfo.bstrExe = browserPath;
                    // Attaches to the existing process by ID instead of creating one, so bstrExe
                    // holds the browser path rather than the URL.
                    dbgInfo.dlo = (uint)DEBUG_LAUNCH_OPERATION.DLO_AlreadyRunning;
                    svc.GetProcessID(out dbgInfo.dwProcessId);
                    dbgInfo.LaunchFlags = (uint) grfLaunch | DBGLAUNCH_UseDefaultBrowser | DBGLAUNCH_AttachToIE; 
                }
                else
                {
                    // With no running IE, the debugger launches the browser itself and bstrExe
                    // carries the URL.
                    dbgInfo.dlo = (uint)_DEBUG_LAUNCH_OPERATION3.DLO_LaunchBrowser;
                    dbgInfo.bstrExe = strUrl;
                    dbgInfo.LaunchFlags = (uint) grfLaunch | DBGLAUNCH_AttachToIE; 
                }

                // Specify script/mixed mode debugging ourselves if Silverlight debugging is enabled
                if (IsSilverlightDebuggingEnabled)
                {
                    // We need tell the debugger which script engine to use
                    dbgInfo.bstrOptions = "*";
                    dbgInfo.guidLaunchDebugEngine = guidSilverlightEng;
                }
            }
            else // in all cases browser does not support script debuggging or has been overriden or javascript debugging disabled for the browser,then JS debugging is never possible
            {

                if (browserType == BrowserType.WcfTestClient)
                {
                    throw new NotSupportedException("WcfTestClient is not supported");
                }
                else if (browserType == BrowserType.Chrome && javascriptScriptDebuggingEnabled)
                {
                    // Chrome engine choice goes in this order: the JsCdp engine when the VS major
                    // version is 15 or higher, then the PineZorro engine when the legacy Chrome
                    // option is off, and otherwise the legacy Chrome engine. The legacy engine
                    // receives the JSON from GetChromeBrowserArgs through bstrArg, while the other
                    // two receive it through bstrOptions.
                    dbgInfo.bstrExe = Utils.SafeGetEncodedUrl(strUrl);
                    dbgInfo.dlo = (uint) DEBUG_LAUNCH_OPERATION.DLO_CreateProcess;
                    if (IsJsCdpDebuggingSupported())
                    {
                        dbgInfo.guidLaunchDebugEngine = guidLaunchJsCdpDebugEngine;
                        dbgInfo.bstrOptions = browserArgs;
                        enableScriptDebugging = false;//VS will enable the debugging itself
                    }
                    else if (IsNewChromePineZorroDebuggerEnabled())
                    {
                        dbgInfo.guidLaunchDebugEngine = guidLaunchChromePineZorroDebugEngine;
                        dbgInfo.bstrOptions = browserArgs;
                        enableScriptDebugging = false;//VS will enable the debugging itself
                    }
                    else 
                    {
                        dbgInfo.guidLaunchDebugEngine = guidLaunchChromeDebugEngine;
                        dbgInfo.bstrArg = browserArgs;
                    }
                    // set the remote machine to null so that the VS debugger doesn't trigger the refresh page notification 
                    // which is undesirable in the case of PHP projects
                    dbgInfo.bstrRemoteMachine = null;
                    dbgInfo.LaunchFlags = (uint)grfLaunch | DBGLAUNCH_AttachToIE;
                    
                }
                else if (browserType == BrowserType.Edge && javascriptScriptDebuggingEnabled && IsEdgeDebuggingSupported())
                {
                    // Edge receives the JSON built by GetEdgeBrowserArgs through bstrOptions, and
                    // its engine enables debugging, so no script engine is listed.
                    dbgInfo.bstrExe = Utils.SafeGetEncodedUrl(strUrl);
                    dbgInfo.dlo = (uint)DEBUG_LAUNCH_OPERATION.DLO_CreateProcess;
                    dbgInfo.bstrOptions = browserArgs;
                    dbgInfo.guidLaunchDebugEngine = guidLaunchEdgeDebugEngine;
                    enableScriptDebugging = false;
                    // set the remote machine to null so that the VS debugger doesn't trigger the refresh page notification 
                    // which is undesirable in the case of PHP projects
                    dbgInfo.bstrRemoteMachine = null;
                    dbgInfo.LaunchFlags = (uint)grfLaunch | DBGLAUNCH_AttachToIE;
                }
                else
                {
                    string redirectUrlPage = strUrl;
                    if  (browserType != BrowserType.IE)
                    {                        
                        try
                        {
                            Uri uri = new Uri(strUrl);
                            redirectUrlPage = uri.AbsoluteUri;
                        }
                        catch
                        {
                            redirectUrlPage = strUrl;
                        }
                    }

                    // Specify script/mixed mode debugging ourselves if Silverlight debugging is enabled
                    if (!alwaysUseCreateProcess && IsSilverlightDebuggingEnabled)
                    {
                        // The debugger launches the browser on the URL with ScriptDebuggingOnly
                        // set, so only script debugging with the Silverlight engine is requested.
                        dbgInfo.dlo = (uint)_DEBUG_LAUNCH_OPERATION3.DLO_LaunchBrowser;
                        dbgInfo.bstrExe = redirectUrlPage;
                        // We need tell the debugger which script engine to use
                        dbgInfo.bstrOptions = "*";
                        dbgInfo.guidLaunchDebugEngine = guidSilverlightEng;
                        dbgInfo.LaunchFlags = (uint)grfLaunch | DBGLAUNCH_AttachToIE | DBGLAUNCH_ScriptDebuggingOnly; 
                    }                   
                    else
                    {
                        dbgInfo.dlo = (uint)DEBUG_LAUNCH_OPERATION.DLO_CreateProcess;
                        if (string.IsNullOrEmpty(browserArgs))
                        {
                            dbgInfo.bstrArg = redirectUrlPage;
                        }
                        else
                        {
                            dbgInfo.bstrArg = (browserArgs + " " + redirectUrlPage);
                        }
                        dbgInfo.bstrExe = browserPath;
                        dbgInfo.LaunchFlags = (uint)grfLaunch | (uint)__VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug;
                    }
                }
            }

            // The Silverlight engine overrides the script engine. If neither applies,
            // dwDebugEngineCount and pDebugEngines keep their zero defaults.
            Guid debugEngine = Guid.Empty;
            if (enableScriptDebugging)
            {
                debugEngine = guidScriptEng;
            }
            if (IsSilverlightDebuggingEnabled)
            {
                debugEngine = guidSilverlightEng;
            }
            if (debugEngine != Guid.Empty)
            {
                dbgInfo.dwDebugEngineCount = 1;
                // The engine list is native memory: a CoTaskMem block the size of one GUID, with
                // the GUID copied in and its pointer stored in the target.
                IntPtr pActiveEngines = Marshal.AllocCoTaskMem(Marshal.SizeOf(debugEngine));
                Marshal.StructureToPtr(debugEngine, pActiveEngines, false);
                dbgInfo.pDebugEngines = pActiveEngines;
            }

            // Everything must be set before this point, because later changes to dbgInfo, a
            // struct, do not reach the list entry.
            debugTargetInfos.Add(dbgInfo);
        }

        /// <summary>
        /// Matches on the final path segment, case-insensitively, including the backslash:
        /// "C:\x\CHROME.EXE" gives Chrome, but a bare "chrome.exe" or any other browser gives
        /// Unknown. VSLaunchBrowser.exe is classed as Edge.
        /// </summary>
        public BrowserType GetBrowserTypeFromPath(string browserPath)
        {
            BrowserType type = BrowserType.Unknown;

            if (browserPath.EndsWith(@"\iexplore.exe", StringComparison.OrdinalIgnoreCase))
            {
                type = BrowserType.IE;
            }
            else if (browserPath.EndsWith(@"\chrome.exe", StringComparison.OrdinalIgnoreCase))
            {
                type = BrowserType.Chrome;
            }
            else if (browserPath.EndsWith(@"\VSLaunchBrowser.exe", StringComparison.OrdinalIgnoreCase))
            {
                type = BrowserType.Edge;
            }

            return type;
        }
        //the VsDebugTargetInfo4 will be copied to native structures for VS so modifications made afterwards would not be taken into account
        public void GetBrowserLaunchTarget(__VSDBGLAUNCHFLAGS grfLaunch, string strUrl, List<  VsDebugTargetInfo4 > debugTargetInfos, out bool browserIsIE, out bool browserLaunchedOnUrl)
        {
            browserIsIE = false;
            browserLaunchedOnUrl = false;

            // Check for configured multiple default browsers
            List<IVsDocumentPreviewer> defaultBrowsers = BasicBrowserDebugTargetSelection.GetDefaultBrowsers(false);

            // If multiple browsers are configured as defaults, and we run then we do one url for each browser, Debugging is not possible
            if (!IsDebugging(grfLaunch) && (defaultBrowsers.Count > 1))
            {
                // Each browser gets its own target with alwaysUseCreateProcess true and JavaScript
                // debugging off, so every one falls through to the plain create-process path.
                // browserLaunchedOnUrl is overwritten on each pass, so the last browser decides
                // it.
                foreach (IVsDocumentPreviewer previewer in defaultBrowsers)
                {
                    string defBrowserPath = previewer.Path;
                    string browserArgs = previewer.Arguments;

                    // A path wrapped in quotes, such as "\"C:\x\chrome.exe\"", is reduced to
                    // C:\x\chrome.exe before classification.
                    if (defBrowserPath.StartsWith("\"", StringComparison.Ordinal) && defBrowserPath.EndsWith("\"", StringComparison.Ordinal))
                    {
                        defBrowserPath = defBrowserPath.Substring(1, (defBrowserPath.Length - 2));
                    }

                    BrowserType browserType = GetBrowserTypeFromPath(defBrowserPath);

                    AddBrowserLaunchTarget(grfLaunch, strUrl, debugTargetInfos, browserType, defBrowserPath, browserArgs, true, false, out browserLaunchedOnUrl);
                }
                return;
            }

            BrowserType type;
            string defBrowser, defBrowserArgs;
            bool javascriptScriptDebuggingEnabled;

            // Determine the browser to use for launching the web site
            int hr = GetDefBrowserPath(strUrl, grfLaunch, out type, out defBrowser, out defBrowserArgs, out javascriptScriptDebuggingEnabled);

            // E_ABORT from the selection service means the user cancelled. Any other failure is
            // reported with the project file name, minus its extension, and the product name.
            if (ErrorHandler.Failed(hr))
            {
                if (hr == VSConstants.E_ABORT)
                {
                    throw new COMException(Resources.Project_Cancel, hr);
                }
                else
                {
                    // IE was uninstalled, we couldn't step into.
                    throw new COMException(
                        String.Format(Resources.Project_CantFindlexplore, Path.GetFileNameWithoutExtension(_project.ProjectName), PWAPackage.Instance.GetProductName()),
                        hr);
                }
            }

            _browserURL = strUrl;

            browserIsIE  = (type == BrowserType.IE);

            // A single target with alwaysUseCreateProcess false, so the IE attach path and the
            // Silverlight browser-launch path can both apply.
            AddBrowserLaunchTarget(grfLaunch, strUrl, debugTargetInfos, type, defBrowser, defBrowserArgs, false, javascriptScriptDebuggingEnabled, out browserLaunchedOnUrl);
        }

        /// <summary>
        /// Returns the HRESULT from SelectDefaultBrowser, overwritten by GetChromeBrowserArgs for
        /// Chrome. With no selection service it returns 0 with a null path and type Unknown. When
        /// the previewer has an empty path, it falls back to IE if an IE path is known; otherwise
        /// it succeeds with a null path.
        /// </summary>
        private int GetDefBrowserPath(string strUrl ,__VSDBGLAUNCHFLAGS grfLaunch, out BrowserType browserType, out string defBrowserPath, out string defBrowserArgs, out bool javascriptScriptDebuggingEnabled)
        {
            int _err = 0 ;
            browserType = BrowserType.Unknown;
            defBrowserPath = null;
            defBrowserArgs = null;
            javascriptScriptDebuggingEnabled = false;
            
            IBrowserDebugTargetSelectionService selService = PWAPackage.Instance.GetBrowserDebugSelectionService();

            if (selService != null)
            {
                IVsDocumentPreviewer previewer;
                _err = selService.SelectDefaultBrowser(out previewer);

                if (ErrorHandler.Succeeded(_err))
                {
                    defBrowserPath = previewer.Path;

                    if (!string.IsNullOrEmpty(defBrowserPath))
                    {
                        if (defBrowserPath.StartsWith("\"", StringComparison.Ordinal) && defBrowserPath.EndsWith("\"", StringComparison.Ordinal))
                        {
                            // Strip extra quotes from path
                            defBrowserPath = defBrowserPath.Substring(1, defBrowserPath.Length - 2);
                        }

                        browserType = GetBrowserTypeFromPath(defBrowserPath);
    
                        // True only when debugging and the browser type supports script debugging,
                        // so a run without debugging leaves Chrome and Edge arguments unchanged.
                        javascriptScriptDebuggingEnabled = IsJavaScriptDebuggingEnabled(grfLaunch, browserType);

                        defBrowserArgs = previewer.Arguments;
                        // Only Chrome and Edge have their raw previewer arguments replaced by a
                        // JSON options string; every other browser keeps them as they are.
                        if ((BrowserType.Chrome == browserType) && javascriptScriptDebuggingEnabled)
                        {
                            _err = GetChromeBrowserArgs(strUrl, defBrowserPath, ref defBrowserArgs);
                        }
                        else if ((BrowserType.Edge == browserType) && javascriptScriptDebuggingEnabled && IsEdgeDebuggingSupported())
                        {
                            defBrowserArgs = GetEdgeBrowserArgs(strUrl, defBrowserArgs);
                        }
                    }
                    else if (!string.IsNullOrEmpty(PWAPackage.Instance.GetIEPath()))
                    {
                        // Use IE if it's the default browser
                        defBrowserPath = PWAPackage.Instance.GetIEPath();
                        browserType = BrowserType.IE;
                    }
                }
            }
            return _err;
        }
        
        internal string GetEdgeBrowserArgs(string strUrl, string defBrowserArgs)
        {
            // Builds a JSON object in pieces. With null arguments and ProjectDir C:\p\ the result
            // is {"edgeLaunchOptions": "", "continueOnDisconnect": true, "url": "<encoded url>",
            // "webRoot": "C:\\p\\"}.
            string browserArgsFormatted = string.Format("{{\"edgeLaunchOptions\": \"{0}\", \"continueOnDisconnect\": true", defBrowserArgs ?? string.Empty);
            string edgeUrl = Utils.SafeGetEncodedUrl(strUrl);
            string edgeUrlJson = browserArgsFormatted + ", \"url\": \"" + edgeUrl + "\"";

            string projectPath = _project.ProjectDir;
            // Backslashes are doubled so the Windows path forms a valid JSON string value.
            string projectDirPath = projectPath.Replace("\\", "\\\\");

            string edgeWebRootJson = edgeUrlJson + ", \"webRoot\": \"" + projectDirPath + "\"";
            
            return edgeWebRootJson + "}";
        }
        
        internal string GetProjectChromeUserDataDir(string defBrowserPath)
        {
            string userDataDir = null;
            try
            {
                ShellSettingsManager settingManager = new ShellSettingsManager(Services.GlobalProvider);
                // The folder sits under the shell's LocalSettings application data folder in
                // "WebTools". Null is returned when the project GUID is empty or when any step
                // throws.
                string browserDownloadDir = Path.Combine(settingManager.GetApplicationDataFolder(ApplicationDataFolder.LocalSettings), "WebTools");
                if (this._projectGuid != Guid.Empty)
                {
                    // The folder name joins the hex hash of the upper-cased browser path with the
                    // upper-case project GUID, so each browser and project pair gets its own
                    // ChromeUserData_<hash>_<GUID> folder. A hash of 255 formats as "FF".
                    string browserExe = defBrowserPath.ToUpper();
                    int browserPathHash = browserExe.GetHashCode();
                    string browserPathHashStr = browserPathHash.ToString("X");

                    string projid = this._projectGuid.ToString().ToUpper();
                    userDataDir = Path.Combine(browserDownloadDir, "ChromeUserData_" + browserPathHashStr + "_" + projid);
                }
            }
            catch (Exception)
            {
                //Ignore any errors encountered
            }
            return userDataDir;
        }

        internal int GetChromeBrowserArgs(string strUrl, string defBrowserPath , ref string defBrowserArgs)
        {
            // Backslashes in the executable path are doubled so it can sit inside the JSON
            // chromeExe string.
            string browserExe = defBrowserPath.Replace("\\", "\\\\");
            // Escape all chars in defBrowserArgs that need to be escaped
            if (!string.IsNullOrEmpty(defBrowserArgs))
            {
                // Backslashes are escaped before quotes so the backslash added in front of each
                // quote is not doubled again; a"b\c becomes a\"b\\c.
                defBrowserArgs = defBrowserArgs.Replace("\\", "\\\\").Replace("\"", "\\\"");
            }

            // Opens the JSON object without closing it. The userDataDir, url and webRoot pieces
            // are appended below, and the final brace closes it.
            defBrowserArgs = string.Format("{{\"chromeExe\": \"{0}\", \"chromeLaunchOptions\": \"{1}\", \"continueOnDisconnect\": true", browserExe, defBrowserArgs ?? string.Empty);

            // The search covers the whole JSON built so far, including the escaped arguments. A
            // userDataDir is added only if none is given and Utils.EnsureFolder succeeds for a
            // non-blank folder.
            if (!(defBrowserArgs.IndexOf("--user-data-dir", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // chrome args should specify this because sharing the same user profile/ data dir causing it to get reused and merged together
                // which results in project breakpoints being hit for all processes which are trusting the shared user profile
                string userDataDir = GetProjectChromeUserDataDir(defBrowserPath);
                if (!string.IsNullOrWhiteSpace(userDataDir) && Utils.EnsureFolder(userDataDir))
                {
                    userDataDir = userDataDir.Replace("\\", "\\\\");
                    defBrowserArgs += ", \"userDataDir\": \"" + userDataDir + "\"";
                }
            }
            // url and webRoot are added only for the PineZorro engine; the other Chrome engines
            // receive just the executable, launch options and data folder.
            if(IsNewChromePineZorroDebuggerEnabled())
            {
                string url = Utils.SafeGetEncodedUrl(strUrl);
                defBrowserArgs += ", \"url\": \"" + url + "\"";
                string projectPath = _project.ProjectDir;
                string projectDirPath = projectPath.Replace("\\", "\\\\");

                defBrowserArgs += ", \"webRoot\": \"" + projectDirPath + "\"";
            }
            defBrowserArgs += "}";

            // Always reports success, so the HRESULT from GetDefBrowserPath becomes 0 for Chrome.
            return 0;
        }

        private bool IsJsCdpDebuggingSupported()
        {
            // A null version counts as unsupported; any major version of 15 or higher enables the
            // JsCdp engine.
            Version vsVersion = ShellUtils.GetVSVersion();
            if(vsVersion != null)
            {
                if(vsVersion.Major >= 15)
                    return true;
            }

            return false;
        }

        private bool IsNewChromePineZorroDebuggerEnabled()
        {
            // Returns false when the debugger service does not implement IDebuggerInternal10.
            IDebuggerInternal10 debuggerInternal = Services.GetService<IVsDebugger, SVsShellDebugger>() as IDebuggerInternal10;
            if (debuggerInternal != null)
            {
                uint isLegacyJSDebuggingEnabled = 0;
                int hr = debuggerInternal.GetDebuggerOption(DEBUGGER_OPTIONS.Option_EnableLegacyChromeJavaScriptDebuggerForASPNET, out isLegacyJSDebuggingEnabled);
                // True when the option query does not return S_OK or the legacy Chrome option
                // reads 0; false only when the query succeeds with a nonzero value.
                return hr != VSConstants.S_OK || (hr == VSConstants.S_OK && isLegacyJSDebuggingEnabled == 0);
            }
            return false;
        }

        private bool IsJavaScriptDebuggingEnabled(__VSDBGLAUNCHFLAGS grfLaunch, BrowserType browserType)
        {
            // IE, Chrome and Edge can qualify here, the last only on a supported OS. First the VS
            // launch setting is read. If that setting is off, IVsDebugger9 is asked before
            // launching without the JavaScript debugger, and a returned 1 turns debugging on.
            bool isJSDebugggingEnabled = false;
            // only Chrome, Edge supported
            if (IsDebugging(grfLaunch) && BrowserSupportsScriptDebugging(browserType))
            {
                IVsDebugger7 idebugger = Services.GetService<IVsDebugger7, SVsShellDebugger>();
 
                if (idebugger != null)
                {
                    idebugger.IsJavaScriptDebuggingOnLaunchEnabled(out isJSDebugggingEnabled);
            
                    // if not enabled in VS settings,check if user explicitly uncheked "Launch with the debugger" on VS UI                
                    if (isJSDebugggingEnabled == false)
                    {
                        IVsDebugger9 _idebugger9 = idebugger as IVsDebugger9;
 
                        if (_idebugger9 != null)
                        {
                            int fLaunchWithDebugger;
                            _idebugger9.NotifyBeforeLaunchWithoutJavaScriptDebugger(out fLaunchWithDebugger);
                    
                            isJSDebugggingEnabled = (fLaunchWithDebugger == 1);
                        }
                    }
                }
            }
            return isJSDebugggingEnabled;
        }
    }
}
