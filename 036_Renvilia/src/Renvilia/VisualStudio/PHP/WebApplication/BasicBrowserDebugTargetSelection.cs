/*
 * Supplies the browser list behind a web project's debug-target dropdown. It enumerates the
 * shell's document previewers, caches their display names and the current default, and makes a
 * previewer the default when the user picks one. InitializePreviewers builds the cache lazily on
 * the first query from HasDebugTargets, GetDebugTargetListOfType or GetCurrentDebugTarget, and
 * ResetPreviewers clears it so the next query rebuilds it. Two command ids share one command-set
 * GUID: 200 for the list of external browsers, and 300 for a single entry used when more than one
 * previewer is default. The constructor subscribes to selection events, a change notification
 * clears the cache on the next idle, and Dispose unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Forms;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    /// <summary>
    /// This is a basic implementation of IVsDebugBrowserTargetSelection. For more information on that
    /// interface see http://msdn.microsoft.com/en-us/library/bb166480.aspx and the 
    /// class implementing the standard behavior Microsoft.VisualStudio.Web.Application.WebBrowserDebugTargetSelection
    /// which VS therefore hides.
    /// </summary>
    internal class BasicBrowserDebugTargetSelection : IBrowserDebugTargetSelectionService, IVsProjectCfgDebugTargetSelection, IVsSelectionEvents
    {
        /// <summary>
        /// Command id for creating the dropdown list of all potential target browsers for this
        /// project system.
        /// </summary>
        public static readonly string guidWebAppCmdId_String = "{CB26E292-901A-419c-B79D-49BD45C43929}";

        /// <summary>
        /// Command id for creating the dropdown list of all potential target browsers for this
        /// project system.
        /// </summary>
        public static readonly Guid guidWebAppCmdId = new Guid(guidWebAppCmdId_String);

        /// <summary>
        /// Cookie from AdviseSelectionEvents; zero means no subscription, which Dispose checks
        /// before unadvising.
        /// </summary>
        private uint _dwMonSelCookie;
        /// <summary>
        /// Cookie of the UI context that OnCmdUIContextChanged compares against to detect changes
        /// to the previewer list.
        /// </summary>
        private uint _dwBrowseListChangedCookie;
        /// <summary>
        /// Sorted names of previewers with a non-empty Path; null means the cache is not built or
        /// was reset, which is the test InitializePreviewers uses.
        /// </summary>
        private List<string> _displayNames;
        /// <summary>
        /// Name reported as the current target: the default previewer's name, a formatted
        /// multi-browser text, or null when neither can be determined.
        /// </summary>
        private string _defaultBrowserDisplayName;
        /// <summary>
        /// True when more than one previewer reports IsDefault; it switches the current target to
        /// command id 300 and enables the second command.
        /// </summary>
        private bool _multiplePreviewersSelected;
        /// <summary>
        /// Set while this class enumerates or changes previewers itself, so the context
        /// notifications it causes do not clear the cache.
        /// </summary>
        private bool _ignorePreviewChangeEvents;
        /// <summary>
        /// Keeps the Idle handler from being attached more than once before it has run.
        /// </summary>
        private bool _resetOnIdle;

        /// <summary>
        /// Determine whether or not to enable the Browse With menu or the list of consistent debug targets
        /// from the above menu.
        /// </summary>
        public bool HasDebugTargets(IVsDebugTargetSelectionService pDebugTargetSelectionService,
            out Array supportedTargetCommandIDs)
        {
            // Builds the cache first so the fields read below reflect the current previewers.
            InitializePreviewers();
            supportedTargetCommandIDs = null;

            if (_displayNames.Count > 0)
            {
                // Each command string has the form "{guid}:id", for example "{CB26E292-...}:200".
                // With two or more defaults, a second entry ending in ":300" is added; otherwise
                // only 200 is offered.
                int numberOfCommands = _multiplePreviewersSelected ? 2 : 1;
                string[] targetStrings = new string[numberOfCommands];
                targetStrings[0] = string.Format("{0}:{1}", guidWebAppCmdId_String, 200u);
                supportedTargetCommandIDs = targetStrings;

                if (numberOfCommands == 2)
                {
                    targetStrings[1] = string.Format("{0}:{1}", guidWebAppCmdId_String, 300u);
                }

                // Returns true only when at least one external browser exists; an internal browser
                // alone gives false.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears the cache; when informService is true, the debug-target service is asked to
        /// update its targets, and the next query rebuilds the cache through InitializePreviewers.
        /// </summary>
        private void ResetPreviewers(bool informService)
        {
            _displayNames = null;
            _defaultBrowserDisplayName = null;
            _multiplePreviewersSelected = false;

            if (informService)
            {
                IVsDebugTargetSelectionService bulidDBTS =
                        Renvilia.VisualStudio.Shell.Services.GetService<IVsDebugTargetSelectionService, SVsDebugTargetSelectionService>(PWAPackage.Instance);
                if (bulidDBTS != null)
                {
                    bulidDBTS.UpdateDebugTargets();
                }
            }
        }

        private void InitializePreviewers()
        {
            // The cache is already built; only ResetPreviewers sets it back to null.
            if (this._displayNames != null)
            {
                return;
            }

            IVsUIShellOpenDocument3 openDoc =
                Renvilia.VisualStudio.Shell.Services.GetService<IVsUIShellOpenDocument3, SVsUIShellOpenDocument>(PWAPackage.Instance);
            if (openDoc == null)
            {
                return;
            }

            try
            {
                // Set inside the try so the finally block clears the flag even if enumeration
                // throws.
                _ignorePreviewChangeEvents = true;
                IVsEnumDocumentPreviewers enumIVsDocPreviewers = openDoc.DocumentPreviewersEnum;

                _displayNames = new List<string>();
                _defaultBrowserDisplayName = null;
                _multiplePreviewersSelected = false;
                int numberOfDefaults = 0;

                IVsDocumentPreviewer[] currentPreviewers = new IVsDocumentPreviewer[1];
                uint docPreviewerCount;
                // Fetches one previewer per call; the loop ends as soon as Next returns anything
                // but S_OK or yields no item.
                while (enumIVsDocPreviewers.Next(1, currentPreviewers, out docPreviewerCount) == VSConstants.S_OK && docPreviewerCount == 1)
                {
                    IVsDocumentPreviewer currentPreviewer = currentPreviewers[0];

                    if (!string.IsNullOrEmpty(currentPreviewer.Path))
                    {
                        // Show only external browsers in the menu. Either user realistically will not want to 
                        // change the debugging target to the internal browser or will need to check VS settings.
                        _displayNames.Add(currentPreviewer.DisplayName);
                    }

                    // Defaults are counted over all previewers, internal ones included, so one
                    // internal and one external default give a count of 2.
                    if (currentPreviewer.IsDefault)
                    {
                        ++numberOfDefaults;
                    }
                }

                this._displayNames.Sort(StringComparer.OrdinalIgnoreCase);

                // For example, a count of 2 sets the flag, so HasDebugTargets offers both commands
                // and GetCurrentDebugTarget reports id 300.
                _multiplePreviewersSelected = numberOfDefaults > 1;

                // GetBrowserForDebug enumerates separately and returns a previewer only when a
                // single default can be chosen.
                IVsDocumentPreviewer defaultPreviewer = GetBrowserForDebug();
                if (defaultPreviewer != null)
                {
                    // A default with an empty Path, the internal browser, leaves the name null, so
                    // GetCurrentDebugTarget throws E_FAIL.
                    if (!String.IsNullOrEmpty(defaultPreviewer.Path))
                    {
                        // If there are multiple default previewers, the command name should reflect this fact:
                        if (_multiplePreviewersSelected)
                        {
                            // Example: an internal default plus one external default;
                            // GetBrowserForDebug returns the external one, and the flag is set, so
                            // its name is formatted into the multi-browser text.
                            _defaultBrowserDisplayName = string.Format(Resources.Project_MultipleBrowsersMenuText, defaultPreviewer.DisplayName);
                        }
                        else
                        {
                            _defaultBrowserDisplayName = defaultPreviewer.DisplayName;
                        }
                    }
                }
                // No single default previewer could be determined
                else if (_multiplePreviewersSelected)
                {
                    // Reached, for example, with two external defaults, where GetBrowserForDebug
                    // returns null; a generic text is used instead of a browser name.
                    _defaultBrowserDisplayName = Resources.Project_MultipleBrowsersMenuText2;
                }
            }
            finally
            {
                _ignorePreviewChangeEvents = false;
            }
        }

        /// <summary>
        /// See http://msdn.microsoft.com/en-us/library/bb165947.aspx
        /// </summary>
        public Array GetDebugTargetListOfType(Guid guidDebugTargetType, uint debugTargetTypeId)
        {
            InitializePreviewers();

            // An unknown type GUID, or a cache that could not be built, is reported to the caller
            // as E_INVALIDARG.
            if (guidDebugTargetType != guidWebAppCmdId || _displayNames is null)
            {
                throw new COMException("", VSConstants.E_INVALIDARG);
            }

            if (debugTargetTypeId == 200u)
            {
                // ToArray returns a copy, so the caller cannot change the cached list.
                return this._displayNames.ToArray();
            }
            else if (debugTargetTypeId == 300u && _multiplePreviewersSelected)
            {
                // Id 300 yields its single entry only while several defaults are active; in any
                // other case the method falls through to an empty array.
                return new string[] { _defaultBrowserDisplayName };
            }

            return new string[0];
        }

        /// <summary>
        /// See http://msdn.microsoft.com/en-us/library/bb157263.aspx
        /// </summary>
        public void GetCurrentDebugTarget(out Guid debugTargetTypeGuid, out uint debugTargetTypeId, out string currentDebugTarget)
        {
            InitializePreviewers();

            debugTargetTypeGuid = guidWebAppCmdId;

            if (_multiplePreviewersSelected)
            {
                debugTargetTypeId = 300u;
            }
            else
            {
                debugTargetTypeId = 200u;
            }

            currentDebugTarget = _defaultBrowserDisplayName;

            if (currentDebugTarget is null)
            {
                // With no determinable current name, E_FAIL is raised after the out values have
                // been assigned.
                throw new COMException("", VSConstants.E_FAIL);
            }
        }

        /// <summary>
        /// See http://msdn.microsoft.com/en-us/library/bb157538.aspx
        /// </summary>
        public void SetCurrentDebugTarget(Guid debugTargetTypeGuid, uint debugTargetTypeId, string currentDebugTarget)
        {
            // if this is the "Use All Browsers" option, don't allow it to be set again
            if (debugTargetTypeId == 300u)
            {
                return;
            }

            // Nothing is done when the requested name already equals the cached current name,
            // compared ordinally.
            if (_defaultBrowserDisplayName is null || !currentDebugTarget.Equals(_defaultBrowserDisplayName, StringComparison.Ordinal))
            {
                // The flag is copied before the loop overwrites it, so the reset below still
                // happens when several defaults were active.
                bool multiplePreviewersSelected = _multiplePreviewersSelected;
                bool found = false;
                IVsUIShellOpenDocument3 openDoc =
                        Renvilia.VisualStudio.Shell.Services.GetService<IVsUIShellOpenDocument3, SVsUIShellOpenDocument>(PWAPackage.Instance);
                if (openDoc != null)
                {
                    try
                    {
                        _ignorePreviewChangeEvents = true;
                        IVsEnumDocumentPreviewers enumIVsDocPreviewers = openDoc.DocumentPreviewersEnum;

                        IVsDocumentPreviewer[] currentPreviewers = new IVsDocumentPreviewer[1];
                        uint docPreviewerCount;
                        while (enumIVsDocPreviewers.Next(1, currentPreviewers, out docPreviewerCount) == VSConstants.S_OK && docPreviewerCount == 1)
                        {
                            // Matches on exact ordinal display name; the first match wins and
                            // stops the enumeration.
                            if (currentPreviewers[0].DisplayName.Equals(currentDebugTarget, StringComparison.Ordinal))
                            {
                                // Makes the matched previewer the default, passing its own
                                // Resolution, and updates the cache to that single default.
                                openDoc.SetDefaultPreviewer(currentPreviewers[0], currentPreviewers[0].Resolution, true);
                                _defaultBrowserDisplayName = currentDebugTarget;
                                _multiplePreviewersSelected = false;
                                found = true;
                                break;
                            }
                        }
                    }
                    finally
                    {
                        _ignorePreviewChangeEvents = false;
                    }
                }

                if (!found)
                {
                    // E_FAIL when no previewer has that name or the open-document service was
                    // unavailable.
                    throw new COMException("", VSConstants.E_FAIL);
                }

                if (multiplePreviewersSelected)
                {
                    // Leaving the multi-default state rebuilds the cache and tells the service, so
                    // the dropdown reflects the new single default.
                    ResetPreviewers(true);
                }
            }
        }

        /// <summary>
        /// Reacts only when the previewer-list context becomes active; other cookies and
        /// deactivation are ignored.
        /// </summary>
        int IVsSelectionEvents.OnCmdUIContextChanged(uint dwCmdUICookie, int fActive)
        {
            if (!_ignorePreviewChangeEvents && dwCmdUICookie == _dwBrowseListChangedCookie && fActive != 0)
            {
                // The changing of the default previewer will generate several notifications right after each other.
                // Pause until we receive a Windows messages (we get one right after the last notification).
                // We ignore this notification because it is being caused by us.

                // Pausing until the "next" message means the next message pump because the handler isn't 
                // already in the message pump.

                if (!_resetOnIdle)
                {
                    // Deferring to Idle collapses a burst of notifications into one reset,
                    // performed once the message pump next goes idle.
                    Application.Idle += new EventHandler(ResetPreviewersOnIdle);
                    _resetOnIdle = true;
                }
            }

            // S_OK is returned in all cases, including ignored notifications.
            return VSConstants.S_OK;
        }

        private void ResetPreviewersOnIdle(object sender, EventArgs e)
        {
            // Detaches itself before resetting, so each burst resets once, and clears the flag so
            // a later burst can attach the handler again.
            Application.Idle -= ResetPreviewersOnIdle;
            _resetOnIdle = false;

            // Now really reset the list:
            ResetPreviewers(true);
        }

        public int OnElementValueChanged(uint elementid, object varValueOld, object varValueNew)
        {
            return VSConstants.S_OK;
        }

        public int OnSelectionChanged(IVsHierarchy pHierOld, uint itemidOld, IVsMultiItemSelect pMISOld,
            ISelectionContainer pSCOld, IVsHierarchy pHierNew, uint itemidNew, IVsMultiItemSelect pMISNew,
            ISelectionContainer pSCNew)
        {
            return VSConstants.S_OK;
        }

        public BasicBrowserDebugTargetSelection()
        {
            // Without IVsMonitorSelection both cookies stay zero, no notifications arrive, and
            // Dispose has nothing to undo.
            if (((IServiceProvider)PWAPackage.Instance).GetService(typeof(IVsMonitorSelection)) is IVsMonitorSelection monSel)
            {
                // This listener is unadvised again in Dispose.
                monSel.AdviseSelectionEvents(this, out _dwMonSelCookie);
                Guid previewerListChanged = new Guid("{6D3CAD8E-9129-4ec0-929E-69B6F5D4400D}");
                monSel.GetCmdUIContextCookie(ref previewerListChanged, out _dwBrowseListChangedCookie);
            }
        }

        public virtual void Dispose()
        {
            // Only the selection-events subscription is released; zeroing the cookie makes a
            // second call do nothing.
            if (_dwMonSelCookie != 0)
            {
                if (((IServiceProvider)PWAPackage.Instance).GetService(typeof(IVsMonitorSelection)) is IVsMonitorSelection monSel)
                {
                    monSel.UnadviseSelectionEvents(_dwMonSelCookie);
                    _dwMonSelCookie = 0;
                }
            }
        }

        /// <summary>
        /// Picks the debug browser: one default is returned as is; with two, the one with a Path is
        /// returned when the other's Path is empty. Zero defaults, three or more, or two external
        /// ones give null.
        /// </summary>
        public IVsDocumentPreviewer GetBrowserForDebug()
        {
            List<IVsDocumentPreviewer> defaultBrowsers = GetDefaultBrowsers(true);

            if (defaultBrowsers.Count == 1)
            {
                return defaultBrowsers[0];
            }
            else if (defaultBrowsers.Count == 2)
            {
                if (string.IsNullOrEmpty(defaultBrowsers[0].Path))
                {
                    return defaultBrowsers[1];
                }
                else if (string.IsNullOrEmpty(defaultBrowsers[1].Path))
                {
                    return defaultBrowsers[0];
                }
            }

            return null;
        }

        public int SelectDefaultBrowser(out IVsDocumentPreviewer selectedPreviewer)
        {
            selectedPreviewer = GetBrowserForDebug();

            if (selectedPreviewer != null)
            {
                return VSConstants.S_OK;
            }

            // E_ABORT signals that no single browser could be chosen.
            return VSConstants.E_ABORT;
        }

        /// <summary>
        /// Creates a new enumerator on each call; with includeInternalBrowser false, defaults with
        /// an empty Path are skipped.
        /// </summary>
        public static List<IVsDocumentPreviewer> GetDefaultBrowsers(bool includeInternalBrowser)
        {
            List<IVsDocumentPreviewer> defaultBrowsers = new List<IVsDocumentPreviewer>();
            IVsEnumDocumentPreviewers enumPreviewers =
                (Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SVsUIShellOpenDocument)) as IVsUIShellOpenDocument3).DocumentPreviewersEnum;

            IVsDocumentPreviewer[] currentPreviewers = new IVsDocumentPreviewer[1];
            uint docPreviewerCount;

            while (enumPreviewers.Next(1, currentPreviewers, out docPreviewerCount) == VSConstants.S_OK && docPreviewerCount == 1)
            {
                IVsDocumentPreviewer currentPreviewer = currentPreviewers[0];

                if (currentPreviewer.IsDefault)
                {
                    if (includeInternalBrowser || !string.IsNullOrEmpty(currentPreviewer.Path))
                    {
                        defaultBrowsers.Add(currentPreviewer);
                    }
                }
            }
            return defaultBrowsers;
        }

        public int GetIVsProjectCfgDebugTargetSelection(out IVsProjectCfgDebugTargetSelection projectCfgDebugTargetSelection)
        {
            // This object itself serves as the per-configuration target selection.
            projectCfgDebugTargetSelection = this;
            return VSConstants.S_OK;
        }

        public int GetViewInBrowserMenuText(out string menuText)
        {
            // This implementation does not supply a menu text; callers get NotSupportedException.
            throw new NotSupportedException();
        }
    }
}
