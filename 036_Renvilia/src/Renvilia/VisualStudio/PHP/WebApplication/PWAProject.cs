/*
 * Adds PHP web-application behaviour on top of an inner Visual Studio project through project
 * flavoring: the constructor leaves it empty, Init supplies the package and factory,
 * SetInnerProject caches the inner project's interfaces, and OnAggregationComplete subscribes to
 * selection events and registers menu commands. Most IVsProject and IVsProject2 calls are passed
 * straight to the inner project. Document lookup first turns file and browser URLs into disk
 * paths. Property-page lists and project capabilities are rewritten in GetProperty. The Set as
 * Start Page and publish commands are shown or enabled from the current selection, and QueryStatus
 * hides commands from several command groups. Dispose, called by Close and the finalizer, releases
 * the selection subscription and the solution-event object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Runtime.InteropServices;
using EnvDTE80;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.ProjectSystem;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell.Flavor;
using Microsoft.VisualStudioTools;
using PHP.Project;
using PHP.Project.Immutable;
using IServiceProvider = System.IServiceProvider;
using IOldServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using PHP.Publish;
using Project = Renvilia.PHP.Nodes.Project.IProject;


namespace Renvilia.VisualStudio.PHP.WebApplication
{
    /// <summary>
    /// A COM-visible flavor wrapper around the inner project. The interface fields below are filled
    /// by SetInnerProject and are null for interfaces the inner object does not implement, so calls
    /// that use them directly depend on the inner project providing that interface.
    /// </summary>
    [Guid("A9AFFA62-24B1-4C2F-B35E-B37DAECC27EB")]
    public sealed class PWAProject : FlavoredProjectBase, IVsProjectFlavorCfgProvider, IVsProject, IVsProject2, IPWAInterface, IVsSelectionEvents, IVsProjectSpecialFiles, IOleCommandTarget, IVsFilterAddProjectItemDlg, IPhpProjectHolder
    {
        #region Fields

        private PWAPackage _package;
        private PWAProjectFactory _factory;
        private Project _project;
        private IVsProject _innerProject;
        private IVsProject2 _innerProject2;
        private IVsProject3 _innerProject3;
        private IVsProjectFlavorCfgProvider _innerVsProjectFlavorCfgProvider;
        /// <summary>
        /// Resolved PHP project object. It is set in SetInnerProject, or loaded lazily by
        /// PhpBaseProject if it is still null.
        /// </summary>
        private IPhpProject _phpProject;
        /// <summary>
        /// Cached by the PublishableProject getter. It stays null while no publish service is
        /// available.
        /// </summary>
        private IPhpPublishableProject _publishableProject;
        private IVsProjectSpecialFiles _innerVsProjectSpecialFiles;

        // property page CLSIDs
        internal static string[] PropertyPagesToRemove = new[] { 
			"{92845F3F-1424-46AE-9B08-B45C5D997820}", // Local Host property page; required by built-in Web site project system
			"{8C0201FE-8ECA-403C-92A3-1BC55F031979}", // Start Options (web) property page; required by built-in Web site project system
            "{ED3B544C-26D8-4348-877B-A1F7BD505ED9}", // Silverlight project property page
            "{909D16B3-C8E8-43D1-A2B8-26EA0D4B6B57}", // Silverlight project property page
            "{379354F2-BBB3-4BA9-AA71-FBE7B0E5EA94}"  // Silverlight project property page
		};

        /// <summary>
        /// Page CLSIDs stripped from the configuration-level property page list in GetProperty.
        /// </summary>
        internal static string[] CfgSpecificPropertyPagesToRemove = new[] {
            "{A553AD0B-2F9E-4BCE-95B3-9A1F7074BC27}", // Options.js pages
            "{9AB2347D-948D-4CD2-8DBE-F15F0EF78ED3}"  // Intellisense.js pages
        };

        /// <summary>
        /// Obtained at the end of SetInnerProject. QueryStatus falls back to it for every command
        /// it does not handle itself.
        /// </summary>
        private IMenuCommandService _menuService;

        /// <summary>
        /// Last single selection as an IUnknown address and item id. SelectionHasChanged compares
        /// these values only for identity and never dereferences the address.
        /// </summary>
        IntPtr _lastSelectHier;
        uint _lastSelectItemid;

        /// <summary>
        /// Cookie of the debugging UI context, compared in OnCmdUIContextChanged so that only
        /// entering or leaving debug mode refreshes the commands.
        /// </summary>
        private uint _dwDebugContextCookie = VSConstants.VSCOOKIE_NIL;
        /// <summary>
        /// Selection-events subscription cookie. Dispose resets it to VSCOOKIE_NIL after
        /// unadvising, so repeated Dispose calls do nothing more.
        /// </summary>
        private uint _dwMonSelCookie;

        /// <summary>
        /// Guards DoProjectLoadInitialization so that both the open and the load callbacks run it
        /// at most once.
        /// </summary>
        private bool _projectLoadInitComplete = false;

        private ProjectSolutionEvents _projectSolutionEvents;

        #endregion


        #region Properties

        /// <summary>
        ///             Gets an instance of the PWAPackage hosting this project.
        ///         </summary>
        public PWAPackage Package
        {
            get { return _package; }
        }

        /// <summary>
        /// Gets an instance of the PublishProjectManager that enables VS web publishing to Azure or source control
        /// </summary>
        /// <value>The publish project manager.</value>
        internal IPhpPublishableProject PublishableProject
        {
            get 
            {
                // Lazily asks the package's publish service for the publishable wrapper. If the
                // service is null the field stays null and the lookup is tried again on the next
                // access.
                if (_publishableProject == null)
                {
                    _publishableProject = Package.PublishService?.GetOrCreatePublishableProject(Project);
                }
                return _publishableProject; 
            }
        }

        internal Project Project
        {
            get
            {
                // Resolved on first use from the component-model project manager using the inner
                // PHP hierarchy. On failure the error is logged and null is returned. The field
                // stays null, so the next access tries again.
                if (_project == null)
                {
                    var projMgr = Shell.Services.ComponentModel.GetService<Renvilia.PHP.Nodes.Providers.IProjectManagerService>();
                    _project = projMgr.TryGetProjectFromObject((IVsHierarchy)this.PhpBaseProject);

                    if (_project == null)
                    {
                        Shell.Services.IFeedbackService.LogEntry(
                            true, "PWAProject",
                            "TryGetProjectFromObject failed.");
                    }
                }
                return _project;
            }
        }
        #endregion


        #region Ctor & Dtor

        /// <summary>
        /// Construction leaves every field empty. Init and then SetInnerProject must run before the
        /// members that use the package or the inner interfaces.
        /// </summary>
        public PWAProject()
        {
        }

        /// <summary>
        /// Dispose releases the selection and solution event subscriptions; the finalizer and Close call it.
        /// </summary>
        ~PWAProject()
        {
            Dispose();
        }
        #endregion


        #region Initialization

        /// <summary>
        /// Initializes the PWAProject with project factory and package service handles.
        /// 
        /// This initialization function is called by PWAProjectFactory 
        /// which have access to Package and Project Factory services.
        /// </summary>
        internal void Init(PWAPackage pWAPackage, PWAProjectFactory pWAProjectFactory)
        {
            // Package is later read by PublishableProject and CmdPublish, and is used as the
            // fallback service provider in SetInnerProject.
            _package = pWAPackage;
            _factory = pWAProjectFactory;
        }

        public void Dispose()
        {
            // Unadvises only when a subscription exists, then resets the cookie, so Dispose is
            // safe to call twice (from Close and again from the finalizer).
            if (_dwMonSelCookie != VSConstants.VSCOOKIE_NIL)
            {
                IVsMonitorSelection monSel = Shell.Services.IVsMonitorSelection;
                if (monSel != null)
                {
                    monSel.UnadviseSelectionEvents(_dwMonSelCookie);
                }
                _dwMonSelCookie = VSConstants.VSCOOKIE_NIL;
            }

            (_projectSolutionEvents as IDisposable)?.Dispose();
            // Clearing the reference lets a second Dispose call skip the event object.
            _projectSolutionEvents = null;
        }

        #endregion


        protected override void Close()
        {
            // Releases the event subscriptions before the base class tears down the aggregation.
            Dispose();
            base.Close();
        }

        protected override void SetInnerProject(IntPtr innerIUnknown)
        {
            // The inner object is cast once to each interface; a failed cast leaves that field
            // null.
            object inner = Marshal.GetObjectForIUnknown(innerIUnknown);
            _innerProject = inner as IVsProject;
            _innerProject2 = inner as IVsProject2;
            _innerProject3 = inner as IVsProject3;
            _innerVsProjectFlavorCfgProvider = inner as IVsProjectFlavorCfgProvider;
            // Prefers the object exposed by a PHP project holder and falls back to the inner
            // object itself. The result is kept only if it implements IPhpProject.
            _phpProject = ((inner as IPhpProjectHolder)?.PhpProjectObj ?? inner) as IPhpProject;
            // Update the inner to the real one if the IPhpProject is settable, similarly to PWAProject.PhpProject
            _phpProject = _phpProject != null ? (IPhpProject)((PhpProjectHolder)_phpProject.GetPhpProjectHolder()).PhpProjectObj : _phpProject;
            _innerVsProjectSpecialFiles = inner as IVsProjectSpecialFiles;

            // The package becomes the service provider only when the base class has none yet, and
            // this is set before the base call runs.
            if (serviceProvider == null)
                serviceProvider = _package;
            base.SetInnerProject(innerIUnknown);

            // Fetched after base.SetInnerProject so the lookup runs against the completed
            // aggregate.
            _menuService = Shell.Services.GetService<OleMenuCommandService, IMenuCommandService>(this);
        }

        #region IVsProjectFlavorCfgProvider Members

        // We need to implement IVsProjectFlavorCfgProvider because the CommonProject does not forward this call to the base implementation.
        // This will cause an error when the user right clicks on the Intellisense.js, click on properties and then will try to open the
        // VS Property Pages.
        public int CreateProjectFlavorCfg(IVsCfg pBaseProjectCfg, out IVsProjectFlavorCfg ppFlavorCfg)
        {
            // Without an inner provider the inner configuration stays null, and PWAProjectCfg
            // wraps the base configuration alone. S_OK is returned whatever the inner call
            // reported.
            IVsProjectFlavorCfg flavorCfg = null;
            if (_innerVsProjectFlavorCfgProvider != null)
                _innerVsProjectFlavorCfgProvider.CreateProjectFlavorCfg(pBaseProjectCfg, out flavorCfg);
            PWAProjectCfg cfg = new PWAProjectCfg(this, pBaseProjectCfg, flavorCfg);

            ppFlavorCfg = cfg;
            return VSConstants.S_OK;
        }

        #endregion


        #region IVsProject Members

        /// <summary>
        ///             This must be IVsProject (not 2) to avoid enabling project
        ///             references, but some code may be using IVsProject2
        ///             methods, so forwarding is complete.
        /// </summary>
        int IVsProject.AddItem(uint itemidLoc, VSADDITEMOPERATION dwAddItemOperation, string pszItemName, uint cFilesToOpen, string[] rgpszFilesToOpen, IntPtr hwndDlgOwner, VSADDRESULT[] pResult)
        {
            return _innerProject.AddItem(itemidLoc, dwAddItemOperation, pszItemName, cFilesToOpen, rgpszFilesToOpen, hwndDlgOwner, pResult);
        }

        int IVsProject.GenerateUniqueItemName(uint itemidLoc, string pszExt, string pszSuggestedRoot, out string pbstrItemName)
        {
            return _innerProject.GenerateUniqueItemName(itemidLoc, pszExt, pszSuggestedRoot, out pbstrItemName);
        }

        int IVsProject.GetItemContext(uint itemid, out Microsoft.VisualStudio.OLE.Interop.IServiceProvider ppSP)
        {
            return _innerProject.GetItemContext(itemid, out ppSP);
        }

        int IVsProject.GetMkDocument(uint itemid, out string pbstrMkDocument)
        {
            return _innerProject.GetMkDocument(itemid, out pbstrMkDocument);
        }

        int IVsProject.IsDocumentInProject(string pszMkDocument, out int pfFound, VSDOCUMENTPRIORITY[] pdwPriority, out uint pitemid)
        {
            // Unlike the other members, this goes through the private IsDocumentInProject, which
            // turns URLs into file paths before asking the inner project.
            return IsDocumentInProject(pszMkDocument, out pfFound, pdwPriority, out pitemid);
        }

        int IVsProject.OpenItem(uint itemid, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, out IVsWindowFrame ppWindowFrame)
        {
            return _innerProject.OpenItem(itemid, ref rguidLogicalView, punkDocDataExisting, out ppWindowFrame);
        }

        /// <summary>
        /// Exposes the resolved PHP project through IPhpProjectHolder, which SetInnerProject also
        /// uses to unwrap holders.
        /// </summary>
        public object PhpProjectObj
        {
            get { return PhpBaseProject; }
        }

        internal IPhpProject PhpBaseProject
        {
            get
            {
                // Falls back to the inner hierarchy's PHP project when SetInnerProject did not
                // find one. The result is cached.
                if (_phpProject == null)
                {
                    _phpProject = _innerVsHierarchy.GetPhpProjectInner();
                }
                return _phpProject;
            }
        }

        /// <summary>
        /// Throws if PhpBaseProject resolves to null.
        /// </summary>
        public string ProjectHome => PhpBaseProject.ProjectHome;

        internal bool NodeExists(string normalizedPath)
        {
            // Zero means not found: if ParseCanonicalName does not resolve the path, uiid keeps
            // its initial 0. The returned HRESULT is not used.
            uint uiid = 0;
            ParseCanonicalName(normalizedPath, out uiid);  // will also update the hierarchy

            return uiid != 0;
        }

        protected override int GetProperty(uint itemId, int propId, out object property)
        {
            // The first switch reads propId as a __VSHPROPID2 value. Ids that match neither case
            // fall through to the second switch, and then to the base class.
            switch ((__VSHPROPID2)propId)
            {
                case __VSHPROPID2.VSHPROPID_CfgPropertyPagesCLSIDList:
                    var result = base.GetProperty(itemId, propId, out property);
                    // Drops the configuration-specific pages listed in
                    // CfgSpecificPropertyPagesToRemove and returns the base HRESULT unchanged.
                    property = RemovePropertyPagesFromList((string)property, CfgSpecificPropertyPagesToRemove);
                    return result;

                case __VSHPROPID2.VSHPROPID_PropertyPagesCLSIDList:
                    var result2 = base.GetProperty(itemId, propId, out property);

                    // Remove property pages from previous versions of the .NET Flavor
                    string val = RemovePropertyPagesFromList((string)property, PropertyPagesToRemove).ToUpperInvariant()
                        // Replace the property pages to not collide with SideWaffle pages
                        .Replace("4F60C6A0-F5A8-4442-8C95-3A0A30CFF4B2", "4F60C6A0-F5A8-4442-8C95-3A0A30CFF4C2");
                    // The cleaned list is upper-cased before the single GUID replacement, so the
                    // replacement matches whatever case the base class returned.
                    property = val;
                    return result2;
            }

            switch (propId)
            {
                case (int)__VSHPROPID8.VSHPROPID_SupportsIconMonikers:
                    // Always reports icon-moniker support, without asking the base class.
                    property = true;
                    return VSConstants.S_OK;

                case (int)__VSHPROPID5.VSHPROPID_ProjectCapabilities:
                    // The base HRESULT is ignored and S_OK is returned. An empty or non-string
                    // capability value is passed through unchanged.
                    base.GetProperty(itemId, propId, out property);
                    // Add DotNetCoreWeb capability for all applications which are not WAP
                    if (!string.IsNullOrEmpty(property as string) && !IsWapProject(this))
                    {
                        // For example, "A B" becomes "A B DotNetCoreWeb" for a project that is not
                        // a WAP.
                        property = $"{property} DotNetCoreWeb";
                    }
                    return VSConstants.S_OK;
            }

            return base.GetProperty(itemId, propId, out property);
        }

        /// <summary>
        /// Removes each listed CLSID together with one adjacent ';', matching case-insensitively,
        /// and only its first occurrence. With pages to remove, propertyPagesList must be non-null
        /// because IndexOf is called on it. A null or empty pagesToRemove returns the list
        /// unchanged.
        /// </summary>
        internal string RemovePropertyPagesFromList(string propertyPagesList, string[] pagesToRemove)
        {
            if (pagesToRemove != null && pagesToRemove.Length > 0)
            {
                foreach (var pageToRemove in pagesToRemove)
                {
                    int indexOfPageToRemove = propertyPagesList.IndexOf(pageToRemove,
                        StringComparison.OrdinalIgnoreCase);
                    if (indexOfPageToRemove != -1)
                    {
                        // start skips the CLSID and the character after it, normally its trailing
                        // ';'. For "{A};{B};{C}" without "{B}" this joins "{A};" and "{C}" into
                        // "{A};{C}". Removing "{A}" from "{A};{B}" leaves "{B}".
                        var start = indexOfPageToRemove + pageToRemove.Length + 1;
                        // strip the ';' that starts or ends the sting (".." or "..;")
                        if (start >= propertyPagesList.Length)
                        {
                            // Strip ';' from the semicolon at the index 'indexOfPageToRemove'
                            propertyPagesList = propertyPagesList.Substring(0, indexOfPageToRemove)
                                .TrimEnd(';');
                        }
                        else
                        {
                            propertyPagesList = propertyPagesList.Substring(0, indexOfPageToRemove) +
                                propertyPagesList.Substring(start);
                        }
                    }
                }
            }

            return propertyPagesList;
        }
        #endregion


        #region IVsProject2 Members

        int IVsProject2.AddItem(uint itemidLoc, VSADDITEMOPERATION dwAddItemOperation, string pszItemName, uint cFilesToOpen, string[] rgpszFilesToOpen, IntPtr hwndDlgOwner, VSADDRESULT[] pResult)
        {
            // Each IVsProject2 member forwards to _innerProject2 except IsDocumentInProject, which
            // shares the URL-to-path translation used by the IVsProject member.
            return _innerProject2.AddItem(itemidLoc, dwAddItemOperation, pszItemName, cFilesToOpen, rgpszFilesToOpen, hwndDlgOwner, pResult);
        }

        int IVsProject2.GenerateUniqueItemName(uint itemidLoc, string pszExt, string pszSuggestedRoot, out string pbstrItemName)
        {
            return _innerProject2.GenerateUniqueItemName(itemidLoc, pszExt, pszSuggestedRoot, out pbstrItemName);
        }

        int IVsProject2.GetItemContext(uint itemid, out Microsoft.VisualStudio.OLE.Interop.IServiceProvider ppSP)
        {
            return _innerProject2.GetItemContext(itemid, out ppSP);
        }

        int IVsProject2.GetMkDocument(uint itemid, out string pbstrMkDocument)
        {
            return _innerProject2.GetMkDocument(itemid, out pbstrMkDocument);
        }

        int IVsProject2.IsDocumentInProject(string pszMkDocument, out int pfFound, VSDOCUMENTPRIORITY[] pdwPriority, out uint pitemid)
        {
            return IsDocumentInProject(pszMkDocument, out pfFound, pdwPriority, out pitemid);
        }

        int IVsProject2.OpenItem(uint itemid, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, out IVsWindowFrame ppWindowFrame)
        {
            return _innerProject2.OpenItem(itemid, ref rguidLogicalView, punkDocDataExisting, out ppWindowFrame);
        }

        int IVsProject2.RemoveItem(uint dwReserved, uint itemid, out int pfResult)
        {
            return _innerProject2.RemoveItem(dwReserved, itemid, out pfResult);
        }

        int IVsProject2.ReopenItem(uint itemid, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, out IVsWindowFrame ppWindowFrame)
        {
            return _innerProject2.ReopenItem(itemid, ref rguidEditorType, pszPhysicalView, ref rguidLogicalView, punkDocDataExisting, out ppWindowFrame);
        }
        #endregion


        #region IPWAInterface Members

        /// <summary>
        ///             Given an IVsHierarchy, attempt to extract the PWAProject from it.
        ///             If the IVsHierarchy does not identity with a PWAProject, null is returned.
        /// 
        /// </summary>
        internal static PWAProject GetProjectFromIVsHierarchy(IVsHierarchy vsHierarchy)
        {
            // Works only on hierarchies that expose IPWAInterface, meaning a PWAProject or an
            // aggregate containing one. Any other hierarchy, including null, yields null. Callers
            // compare the result with this to limit work to their own project.
            IPWAInterface i = vsHierarchy as IPWAInterface;

            if (i != null)
            {
                // can't access internals because we're in a different project
                return ((PWAProjectHolder)i.GetPWAProject()).Project;
            }

            return null;
        }

        public object GetPWAProject()
        {
            // A new holder is created on each call, so callers compare the holder's Project rather
            // than the holder itself.
            return new PWAProjectHolder(this);
        }
        #endregion


        #region Component Initialization / IVsSelectionEvents

        /// <summary>
        ///             Called after project aggregation is complete.
        /// </summary>
        protected override void OnAggregationComplete()
        {
            // Event handlers are wired once aggregation is complete, because the menu service and
            // the selection monitor are looked up through this project.
            InitializeEventHandlers();
            base.OnAggregationComplete();
        }

        #region FlavoredProjectBase Overrides

        protected override void InitializeForOuter(string fileName, string location, string name, uint flags, ref Guid guidProject, out bool cancel)
        {
            base.InitializeForOuter(fileName, location, name, flags, ref guidProject, out cancel);

            // After the base initialization, the web-application extender is asked to stop
            // starting its own web server when debugging begins.
            EnvDTE.Project envDTEProject = _innerVsHierarchy.GetProject();

            if (envDTEProject != null)
            {
                try
                {
                    dynamic DteWebApplication = envDTEProject.Extender["WebApplication"];

                    // The dynamic call fails at run time if the extender lacks that property. Only
                    // COMException is caught here, which covers projects without the extender.
                    if (DteWebApplication != null) DteWebApplication.StartWebServerOnDebug = false;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // Project doesn't support this extender
                }
            }
        }
        #endregion


        private void InitializeEventHandlers()
        {
            IVsMonitorSelection monSel = Shell.Services.IVsMonitorSelection;

            if (monSel != null)
            {
                // Subscribes this object to OnSelectionChanged and OnCmdUIContextChanged. The
                // cookie is kept for Dispose.
                monSel.AdviseSelectionEvents(this, out _dwMonSelCookie);

                // advise when the debugging UI context is set or cleared
                uint cpuiid;
                // The UI context keyed by this class's GUID attribute is switched on while the
                // project is loaded.
                Guid command = typeof(PWAProject).GUID;

                if (ErrorHandler.Succeeded(monSel.GetCmdUIContextCookie(ref command, out cpuiid)))
                {
                    monSel.SetCmdUIContext(cpuiid, 1);
                }

                Guid uicontextDebugging = VSConstants.UICONTEXT_Debugging;
                // Only the debugging context's cookie is stored. It is not activated here, just
                // watched in OnCmdUIContextChanged.
                monSel.GetCmdUIContextCookie(ref uicontextDebugging, out _dwDebugContextCookie);
            }

            // Registration follows the selection setup. The solution-event object is created last,
            // after the commands exist.
            AddMenuCommandHandlers();

            _projectSolutionEvents = new ProjectSolutionEvents(this);
        }

        private void AddMenuCommandHandlers()
        {
            // add handlers for our commands so vssipci.dll doesn't do the work for us.
            OleMenuCommandService oleService = Shell.Services.GetService<IMenuCommandService>(this) as OleMenuCommandService;

            if (oleService != null)
            {
                // add command only as placeholder, overriden below by handler
                oleService.AddCommand(new OleMenuCommand(null, Commands.SetAsStartupFile) { Supported = true, Visible = false, Enabled = false });

                CommandID cmd = new CommandID(VSConstants.VSStd2K, (int)VSConstants.VSStd2KCmdID.SETASSTARTPAGE);
                // This is the only command registered visible and enabled from the start.
                // UpdateIDECommands adjusts it later on each selection change.
                oleService.AddCommand(new OleMenuCommand(new EventHandler(this.CmdSetAsStartPage), cmd) { Supported = true, Visible = true, Enabled = true });

                // publish commands only when PWA
                if (!IsWapProject(this))
                {
                    // add command only as placeholder, overriden below by handler
                    cmd = new CommandID(VSConstants.VSStd2K, (int)VSConstants.VSStd2KCmdID.PUBLISHCTX);
                    // Starts hidden and disabled. UpdateIDECommands shows it once a node of this
                    // project is selected.
                    oleService.AddCommand(new OleMenuCommand(new EventHandler(this.CmdPublish), cmd) { Supported = true, Visible = false, Enabled = false });

                    // add command only as placeholder, overriden below by handler
                    cmd = new CommandID(VSConstants.VSStd2K, (int)VSConstants.VSStd2KCmdID.PUBLISH);
                    oleService.AddCommand(new OleMenuCommand(new EventHandler(this.CmdPublish), cmd) { Supported = true, Visible = false, Enabled = false });
                }
            }
        }

        /// <summary>
        /// Determines whether current hierarchy or itemid is different from the last selection.
        /// </summary>
        /// <param name="pHierNew">The most current hierarchy.</param>
        /// <param name="itemidNew">The most current itemid.</param>
        /// <param name="pMISNew">The most current multi item select.</param>
        /// <returns></returns>
        private bool SelectionHasChanged(IVsHierarchy pHierNew, uint itemidNew, IVsMultiItemSelect pMISNew)
        {
            // Returns true when the selection differs from the one recorded last, and records the
            // new one as the last selection.
            bool selectionChanged = false;

            if (pMISNew != null)
            {
                // Always return true in multiple selection case
                // because we do not want to create a list of the items selected currently.
                selectionChanged = true;

                if (_lastSelectHier != IntPtr.Zero)
                {
                    _lastSelectHier = IntPtr.Zero;
                }

                _lastSelectItemid = (uint)VSConstants.VSITEMID.Nil;
            }
            else
            {
                IntPtr hierNewPtr = IntPtr.Zero;
                try
                {
                    if (pHierNew != null)
                    {
                        // COM identity is compared through the IUnknown address.
                        // GetIUnknownForObject adds a reference, which the finally block releases.
                        hierNewPtr = Marshal.GetIUnknownForObject(pHierNew);
                    }

                    // Either a new item id or a different hierarchy counts as a change. A null
                    // hierarchy is recorded as IntPtr.Zero.
                    if (itemidNew != _lastSelectItemid || hierNewPtr != _lastSelectHier)
                    {
                        selectionChanged = true;

                        _lastSelectItemid = itemidNew;
                        _lastSelectHier = hierNewPtr;
                    }
                }
                finally
                {
                    if (hierNewPtr != IntPtr.Zero)
                    {
                        Marshal.Release(hierNewPtr);
                    }
                }
            }
            return selectionChanged;
        }

        int IVsSelectionEvents.OnElementValueChanged(uint elementid, object varValueOld, object varValueNew)
        {
            return VSConstants.S_OK;
        }

        int IVsSelectionEvents.OnCmdUIContextChanged(uint dwCmdUICookie, int fActive)
        {
            IVsHierarchy hier;
            uint itemid;
            IVsMultiItemSelect mis;

            // Reacts only to the debugging context, whether it turns on or off. The commands are
            // recomputed for the current selection so that publish follows the build state.
            if (dwCmdUICookie == _dwDebugContextCookie && ErrorHandler.Succeeded(SelectionUtils.GetCurrentSelectionInfo(out hier, out itemid, out mis)))
            {
                UpdateIDECommands(null, (uint)VSConstants.VSITEMID.Nil, hier, itemid, mis);
            }

            return VSConstants.S_OK;
        }

        int IVsSelectionEvents.OnSelectionChanged(IVsHierarchy pHierOld, uint itemidOld, IVsMultiItemSelect pMISOld, ISelectionContainer pSCOld, IVsHierarchy pHierNew, uint itemidNew, IVsMultiItemSelect pMISNew, ISelectionContainer pSCNew)
        {
            // Repeated notifications for the same single selection are ignored. Multi-item
            // selections always pass through.
            if (!SelectionHasChanged(pHierNew, itemidNew, pMISNew))
            {
                return VSConstants.S_OK;
            }

            return UpdateIDECommands(pHierOld, itemidOld, pHierNew, itemidNew, pMISNew);
        }

        /// <summary>
        /// Shows and enables commands for the new selection. pHierOld, itemidOld and pMISNew do not
        /// affect the result.
        /// </summary>
        private int UpdateIDECommands(IVsHierarchy pHierOld, uint itemidOld, IVsHierarchy pHierNew, uint itemidNew, IVsMultiItemSelect pMISNew)
        {
            OleMenuCommandService oleService = Shell.Services.GetService<IMenuCommandService>(this) as OleMenuCommandService;

            if (oleService == null)
            {
                return VSConstants.S_OK;
            }
            
            // The full update runs only for a single real item (not Nil, not the multi-item
            // Selection marker) whose hierarchy resolves to this very project.
            if (itemidNew != (uint)VSConstants.VSITEMID.Nil && pHierNew != null && itemidNew != (uint)VSConstants.VSITEMID.Selection && GetProjectFromIVsHierarchy(pHierNew) == this)
            {
                bool isSolutionBuilding = Utils.IsSolutionBuilding();

                // enable 'Set as Startup Page' or disable in other cases
                CommandID cmd = new CommandID(VSConstants.VSStd2K, (int)VSConstants.VSStd2KCmdID.SETASSTARTPAGE);
                OleMenuCommand menuCmd = (OleMenuCommand)oleService.FindCommand(cmd);
                if (menuCmd != null)
                {
                    bool enabled = true;
                    // don't enable on other files than the webroot
                    string webroot = Project.GetWebRoot();
                    // With no web root every file qualifies. Otherwise the selected file must lie
                    // under the web root inside the project directory. For example, with
                    // ProjectDir "C:\p" and web root "www", "C:\p\www\a.php" is enabled and
                    // "C:\p\lib\b.php" is not.
                    if (!string.IsNullOrEmpty(webroot))
                    {
                        webroot = Path.Combine(Project.ProjectDir, webroot);

                        string selectedFile;
                        this.GetCanonicalName(itemidNew, out selectedFile);
                        if (string.IsNullOrEmpty(selectedFile) ||
                            !CommonUtils.IsSubpathOf(webroot, selectedFile))
                        {
                            enabled = false;
                        }
                    }

                    menuCmd.Visible = true;  // command available
                    menuCmd.Enabled = enabled;
                }
                
                // Enable or Disable Publish Commands
                cmd = new CommandID(VSConstants.VSStd2K, (int)VSConstants.VSStd2KCmdID.PUBLISHCTX);
                menuCmd = (OleMenuCommand)oleService.FindCommand(cmd);
                if (menuCmd != null)
                {
                    menuCmd.Visible = true;
                    // Publish is visible for any selected item of this project but is disabled
                    // while a solution build runs.
                    menuCmd.Enabled = !isSolutionBuilding;
                }

                cmd = new CommandID(VSConstants.VSStd2K, (int)VSConstants.VSStd2KCmdID.PUBLISH);
                menuCmd = (OleMenuCommand)oleService.FindCommand(cmd);
                if (menuCmd != null)
                {
                    menuCmd.Visible = true;
                    menuCmd.Enabled = !isSolutionBuilding;
                }
            }
            else
            {
                // enable 'Set as Startup Page' or disable in other cases
                CommandID cmd = new CommandID(VSConstants.VSStd2K, (int)VSConstants.VSStd2KCmdID.SETASSTARTPAGE);
                // In the other cases Set as Start Page stays visible but disabled. The publish
                // commands keep the state they had last.
                OleMenuCommand menuCmd = (OleMenuCommand)oleService.FindCommand(cmd);
                if (menuCmd != null)
                {
                    menuCmd.Visible = true;  // command available but disabled
                    menuCmd.Enabled = false;
                }
            }

            return VSConstants.S_OK;
        }
        #endregion


        #region Overridden methods of MenuCommandHandler
        private void CmdSetAsStartPage(object sender, EventArgs e)
        {
            ArrayList selectedItemList = new ArrayList();

            // Only the first selected node is used, so in a multi-selection the start page is the
            // first item returned by the shell.
            this.GetSelectedNodes(ref selectedItemList);

            if (selectedItemList.Count > 0)
            {
                VsHierarchyItem vsItem = (VsHierarchyItem)selectedItemList[0];

                // ProjRelativeUrl is relative to the project directory. The start page must be
                // relative to the web root, so the web-root prefix is removed.
                string fileRelativeUrl = vsItem.ProjRelativeUrl;    // this is relative to project dir
                // the selected filename has to be relative to the web root
                string webroot = Project.GetWebRoot();
                if (!string.IsNullOrEmpty(webroot))
                {
                    if (fileRelativeUrl.StartsWith(webroot, StringComparison.OrdinalIgnoreCase))
                    {
                        // The match ignores case and removes only the prefix characters. With web
                        // root "www", "www/index.php" becomes "/index.php", keeping the separator.
                        fileRelativeUrl = fileRelativeUrl.Remove(0, webroot.Length);
                    }
                    else
                    {
                        // A selected file outside the web root throws and leaves the settings
                        // unchanged.
                        throw new InvalidOperationException(Resources.StartWebHasToBeInWebRoot);
                    }
                }

                // The page is written before StartAction is switched to SpecificPage, so the
                // action never points at an old page.
                Project.Settings.SetProperty<string>(ProjectProperties.SpecificPage, fileRelativeUrl, false);
                Project.Settings.SetProperty<ProjectProperties.StartActionEnum>(ProjectProperties.StartAction, ProjectProperties.StartActionEnum.SpecificPage, false);
            }
        }


        private void CmdPublish(object sender, EventArgs e)
        {
            // Opens the remote explorer on the project's last-used publish profile.
            // PublishableProject is resolved first because it is read before the call.
            var publish = PublishableProject;
            Package.PublishService?.ShowRemoteExplorer(publish, publish.LastUsedProfileName, true);
        }

        /// <include file='doc\ProjectNode.uex' path='docs/doc[@for="ProjectNode.GetSelectedNodes"]/*' />
        /// <devdoc>
        /// Retrieve the selected nodes as HierarchyNode objects.
        /// </devdoc>
        /// <param name="nodeList">List of HierarchyNodes objects of selected nodes</param>
        public int GetSelectedNodes(ref ArrayList nodeList)
        {
            int hr = VSConstants.S_OK;

            IVsHierarchy pIVsHierarchy;
            uint itemid;
            IVsMultiItemSelect pIVsMultiItemSelect;

            // A failing HRESULT from the selection lookup is returned as is, leaving nodeList
            // untouched.
            hr = SelectionUtils.GetCurrentSelectionInfo(out pIVsHierarchy, out itemid, out pIVsMultiItemSelect);
            if (hr < 0)
            {
                return hr;
            }

            return AppendSelectedItemsToArray(ref nodeList, pIVsHierarchy, itemid, pIVsMultiItemSelect);
        }

        /// <include file='doc\ProjectNode.uex' path='docs/doc[@for="ProjectNode.GetSelectedNodes"]/*' />
        /// <devdoc>
        /// Retrieve the current selected node as a HierarchyNode object.
        /// </devdoc>
        /// <param name="selectedNode">Selected node</param>
        private int AppendSelectedItemsToArray(ref ArrayList nodeList, IVsHierarchy pIVsHierarchy, uint itemid, IVsMultiItemSelect pIVsMultiItemSelect)
        {
            int hr = VSConstants.S_OK;
            if ((uint)VSConstants.VSITEMID.Nil == itemid)
            {
                // We dont want to support this, but instead do like in the CommonProject.ProjectSelection :
                // This means that the shell was shoing the project selection context menu and not a context menu for the selected item in the item.
                return VSConstants.S_FALSE;
            }
            else if ((uint)VSConstants.VSITEMID.Selection != itemid)
            {
                // A single selection is added only when its hierarchy resolves to this project.
                // Otherwise the list is left unchanged and S_OK is returned.
                if (GetProjectFromIVsHierarchy(pIVsHierarchy) == this)
                {
                    nodeList.Add(new VsHierarchyItem(itemid, pIVsHierarchy));
                }
            }
            else if (pIVsMultiItemSelect != null)
            {
                uint numberOfSelectedItems = 0;
                int isSingleHierarchyInt = 1;
                hr = pIVsMultiItemSelect.GetSelectionInfo(out numberOfSelectedItems, out isSingleHierarchyInt);
                if (hr < 0)
                {
                    return hr;
                }

                if (numberOfSelectedItems > 0)
                {
                    bool isSingleHierarchy = (isSingleHierarchyInt != 0);

                    // If the selection spans multiple hierachies, only look at ones
                    // related to us.
                    if (this == GetProjectFromIVsHierarchy(pIVsHierarchy) || !isSingleHierarchy)
                    {
                        VSITEMSELECTION[] vsItemSelections = new VSITEMSELECTION[numberOfSelectedItems];
                        if (vsItemSelections != null)
                        {
                            for (int i = 0; i < numberOfSelectedItems; ++i)
                            {
                                // Each slot is preset to Nil and null before GetSelectedItems
                                // fills it.
                                vsItemSelections[i].itemid = (uint)VSConstants.VSITEMID.Nil;
                                vsItemSelections[i].pHier = null;
                            }

                            uint flags = 0;
                            hr = pIVsMultiItemSelect.GetSelectedItems(flags, numberOfSelectedItems, vsItemSelections);
                            if (ErrorHandler.Failed(hr))
                            {
                                return hr;
                            }
                            for (int i = 0; i < numberOfSelectedItems; ++i)
                            {
                                // Add only if this hierarchy belongs to us.
                                if (isSingleHierarchy || GetProjectFromIVsHierarchy(vsItemSelections[i].pHier) == this)
                                {
                                    nodeList.Add(new VsHierarchyItem(vsItemSelections[i].itemid, vsItemSelections[i].pHier));
                                }
                            }
                        }
                        else
                        {
                            hr = VSConstants.E_OUTOFMEMORY;
                        }
                    }
                }
            }
            else
            {
                hr = VSConstants.E_UNEXPECTED;
            }

            return hr;
        }

        internal string GetPublishBeforeDebugProfile()
        {
            // A missing setting throws with a resource message. An empty string is returned as is.
            string profileName = Project.Settings.GetProperty<string>(ProjectProperties.PublishBeforeDebugProfile);
            if (profileName == null)
            {
                throw new InvalidOperationException(Resources.NoPublishProfileDefinedError);
            }

            return profileName;
        }
        #endregion


        #region Project callbacks

        internal int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            // The notification covers every project in the solution. Only the one whose hierarchy
            // resolves to this instance runs the load initialization.
            if (GetProjectFromIVsHierarchy(pHierarchy) == this)
            {
                DoProjectLoadInitialization();
            }

            return VSConstants.S_OK;
        }

        internal int OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            // The load event can report a null real hierarchy, which is checked before the lookup.
            if (pRealHierarchy != null && GetProjectFromIVsHierarchy(pRealHierarchy) == this)
            {
                DoProjectLoadInitialization();
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Do initialization that must be only be performed once as soon as the project is loaded.
        /// </summary>
        private void DoProjectLoadInitialization()
        {
            // The flag makes this run once even though both the open and the load callbacks reach
            // it. Nothing else is done after the flag is set.
            if (_projectLoadInitComplete)
            {
                return;
            }

            _projectLoadInitComplete = true;
        }

        #endregion


        #region Helper functions

        /// <summary>
        /// Turns an absolute URL into a path relative to the project's server root. It returns null
        /// for non-absolute input, for a root URL that cannot be computed, or for a URL outside the
        /// root.
        /// </summary>
        private string MakeRelativeToBrowserUrl(string url)
        {
            // Anything without "://" is treated as not a URL. IsDocumentInProject then uses the
            // input unchanged.
            if (url.IndexOf(Uri.SchemeDelimiter, StringComparison.Ordinal) < 0)
            {
                // not an absolute URL
                return null;
            }

            string serverRootUrl;
            try
            {
                serverRootUrl = GetServerRootUrl();
            }
            catch
            {
                return null;
            }

            if (!string.IsNullOrEmpty(serverRootUrl))
            {
                string relativeToUrl;
                if (Utils.MakeRelativeToUrl(url, serverRootUrl, out relativeToUrl))
                {
                    return relativeToUrl;
                }

                if (url.StartsWith("http://localhost/", StringComparison.OrdinalIgnoreCase) &&
                    serverRootUrl.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase))
                {
                    return url.Substring("http://localhost/".Length);
                }
            }

            return null;
        }

        private int IsDocumentInProject(string pszMkDocument, out int pfFound, VSDOCUMENTPRIORITY[] pdwPriority, out uint pitemid)
        {
            // The out values are set first, so every early return reports "not found" with a Nil
            // item id.
            pfFound = 0;
            pitemid = (uint)VSConstants.VSITEMID.Nil;

            if (pszMkDocument == null)
            {
                return VSConstants.E_INVALIDARG;
            }

            if (_innerProject == null)
            {
                return VSConstants.E_NOTIMPL;
            }

            string fileName;
            if (pszMkDocument.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
            {
                fileName = pszMkDocument.Substring("file:///".Length);
            }
            else
            {
                string relativeUrl = MakeRelativeToBrowserUrl(pszMkDocument);
                if (relativeUrl != null)
                {
                    // This should be correct
                    fileName = Path.Combine(ProjectHome, relativeUrl);
                }
                else
                {
                    // This should not normally happen
                    fileName = pszMkDocument;
                }
            }

            // Forward slashes from URLs become the platform separator so that the inner project
            // compares native paths.
            fileName = fileName.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

            return _innerProject.IsDocumentInProject(fileName, out pfFound, pdwPriority, out pitemid);
        }

        /// <summary>
        /// Calculates the server root URL of the project using its launch settings.
        /// </summary>
        private string GetServerRootUrl()
        {
            // The launcher may be null when no web launcher is active. It is passed on as it is,
            // and any exception is caught by MakeRelativeToBrowserUrl.
            var project = this.Project;
            var launcher = GetActiveEnvironmentLauncher();
            var launch = new LaunchSettings(project.ProjectDir, project.Settings, launcher);
            return launch.ServerRootUrlTS;
        }
        #endregion

        #region IVsProjectSpecialFiles


        int IVsProjectSpecialFiles.GetFile(int fileID, uint grfFlags, out uint pitemid, out string pbstrFilename)
        {
            // Forwarded unchanged to the inner project's special-files provider.
            return _innerVsProjectSpecialFiles.GetFile(fileID, grfFlags, out pitemid, out pbstrFilename);
        }

        #endregion

        /// <summary>
        /// Overriden to "pretend" we support commands that we don't: they are added by IDE for any project type that targets ASP.NET MVC 2
        /// Visibility is disabled and text set to the correct string.
        /// If we don't do that they end up being KO.
        /// </summary>
        /// <param name="pguidCmdGroup">Command group</param>
        /// <param name="cCmds"> number of commands</param>
        /// <param name="prgCmds">array of commands</param>
        /// <param name="pCmdText">optional name</param>
        /// <returns></returns>
        int IOleCommandTarget.QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            // Each branch below marks a known command as supported, enabled and invisible, and
            // returns at the first command in prgCmds that matches. When a group is known but none
            // of its commands match, the chain ends and the call drops to the menu service at the
            // bottom.
            if (pguidCmdGroup == Constants.guidAspNetMvc)
            {
                for (int i = 0; i < prgCmds.Length; i++)
                {
                    switch (prgCmds[i].cmdID)
                    {
                        case 256:
                        case 768:
                        case 1024:
                        case 1280:
                            prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_INVISIBLE);
                            return VSConstants.S_OK;
                    }
                }
            }
            else if (pguidCmdGroup == Constants.guidConnectedServicesCmdSet)
            {
                for (int i = 0; i < prgCmds.Length; i++)
                {
                    switch (prgCmds[i].cmdID)
                    {
                        case 17:
                            prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_INVISIBLE);
                            return VSConstants.S_OK;
                    }
                }
            }
            else if (pguidCmdGroup == Constants.guidAzureWebJobCmdSet)
            {
                for (int i = 0; i < prgCmds.Length; i++)
                {
                    switch (prgCmds[i].cmdID)
                    {
                        case 257:
                        case 258:
                            prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_INVISIBLE);
                            return VSConstants.S_OK;
                    }
                }
            }
            else if (pguidCmdGroup == Constants.guidEureka)
            {
                for (int i = 0; i < prgCmds.Length; i++)
                {
                    switch (prgCmds[i].cmdID)
                    {
                        case 258:
                        case 268:
                            prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_INVISIBLE);
                            return VSConstants.S_OK;
                    }
                }
            }
            else if (pguidCmdGroup == Constants.guidVenusCmdId)
            {
                for (int i = 0; i < prgCmds.Length; i++)
                {
                    switch (prgCmds[i].cmdID)
                    {
                        case 52:
                        case 53:
                        case 54:
                        case 55:
                        case 56:
                        case 57:
                        case 64:
                        case 65:
                        case 84:
                        case 85:
                            prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_INVISIBLE);
                            return VSConstants.S_OK;
                    }
                }
            }
            else if (pguidCmdGroup == Constants.guidWebAppCmdId)
            {
                for (int i = 0; i < prgCmds.Length; i++)
                {
                    switch (prgCmds[i].cmdID)
                    {
                        case 104:
                        case 106:
                            // These two commands also get the hide-on-context-menu flag, unlike
                            // those of the groups above.
                            prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_INVISIBLE | OLECMDF.OLECMDF_DEFHIDEONCTXTMENU);
                            return VSConstants.S_OK;
                    }
                }
            }
            else if (pguidCmdGroup == VSConstants.VSStd2K)
            {
                for (int i = 0; i < prgCmds.Length; i++)
                {
                    switch (prgCmds[i].cmdID)
                    {
                        case 331:
                            prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_INVISIBLE | OLECMDF.OLECMDF_DEFHIDEONCTXTMENU);
                            return VSConstants.S_OK;
                    }
                }
            }
            else if (pguidCmdGroup == VSConstants.GUID_VSStandardCommandSet97)
            {
                for (int i = 0; i < prgCmds.Length; i++)
                {
                    // Command ids of the standard 97 set are compared as VSStd97CmdID values. Only
                    // these two are hidden here.
                    VSConstants.VSStd97CmdID command = (VSConstants.VSStd97CmdID)prgCmds[i].cmdID;
                    switch (command)
                    {
                        case VSConstants.VSStd97CmdID.ShowStartPage:
                        case VSConstants.VSStd97CmdID.ViewForm:
                            prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_INVISIBLE | OLECMDF.OLECMDF_DEFHIDEONCTXTMENU);
                            return VSConstants.S_OK;
                    }
                }
            }
            else if (pguidCmdGroup == Constants.guidAppInsight)
            {
                for (int i = 0; i < prgCmds.Length; i++)
                {
                    switch (prgCmds[i].cmdID)
                    {
                        case 256:
                            prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_INVISIBLE | OLECMDF.OLECMDF_DEFHIDEONCTXTMENU);
                            return VSConstants.S_OK;
                    }
                }
            }
            else if (pguidCmdGroup == Constants.guidOfficeSharePointCmdSet)
            {
                for (int i = 0; i < prgCmds.Length; i++)
                {
                    // Every command of this group is hidden, whatever its id, and S_OK is returned
                    // without consulting the menu service.
                    prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_INVISIBLE | OLECMDF.OLECMDF_DEFHIDEONCTXTMENU);
                }
                return VSConstants.S_OK;
            }
            // Everything else goes to this project's menu service, which holds the commands added
            // in AddMenuCommandHandlers.
            return ((IOleCommandTarget)this._menuService).QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
        }
        #region IVsFilterAddProjectItemDlg Members

        int IVsFilterAddProjectItemDlg.FilterListItemByLocalizedName(ref Guid rguidProjectItemTemplates, string pszLocalizedName, out int pfFilter)
        {
            // Add Item only enabled for web app
            pfFilter = 0;
            return VSConstants.S_OK;
        }

        int IVsFilterAddProjectItemDlg.FilterListItemByTemplateFile(ref Guid rguidProjectItemTemplates, string pszTemplateFile, out int pfFilter)
        {
            // Add Item only enabled for web app
            pfFilter = 0;
            return VSConstants.S_OK;
        }

        int IVsFilterAddProjectItemDlg.FilterTreeItemByLocalizedName(ref Guid rguidProjectItemTemplates, string pszLocalizedName, out int pfFilter)
        {
            // Add Item only enabled for web app
            pfFilter = 0;
            return VSConstants.S_OK;
        }

        int IVsFilterAddProjectItemDlg.FilterTreeItemByTemplateDir(ref Guid rguidProjectItemTemplates, string pszTemplateDir, out int pfFilter)
        {
            // Add Item only enabled for web app
            pfFilter = 0;
            return VSConstants.S_OK;
        }

        #endregion

        internal Guid GetProjectGuid()
        {
            Guid result;
            try
            {
                // Reads the project GUID from the root item of this aggregate's hierarchy. Any
                // exception along the way yields Guid.Empty.
                IVsHierarchy hierarchy = this.GetComInterface<IVsHierarchy>();
                hierarchy.GetGuidProperty((uint)VSConstants.VSITEMID.Root, (int)__VSHPROPID.VSHPROPID_ProjectIDGuid, out result);
            }
            catch (Exception)
            {
                result = Guid.Empty;
            }

            return result;
        }

        internal IWebEnvironmentLauncher GetActiveEnvironmentLauncher()
        {
            var p = Project;

            // Reading the launcher through the guarded call gives null as the fallback value. Both
            // failure cases below are logged and return null, so callers must handle a missing web
            // launcher.
            var launcher = GuardedOperations.Call(p, () => p.Environment.Launcher, null);
            if (launcher == null)
            {
                Shell.Services.IFeedbackService.LogEntry(true, "PWAProject", " p.Environment.Launcher failed.");
                return null;
            }

            // A launcher that exists but is not a web launcher counts as a failure, just like a
            // missing one.
            var webLaunch = launcher as IWebEnvironmentLauncher;
            if (webLaunch == null)
            {
                Shell.Services.IFeedbackService.LogEntry(true, "PWAProject", " p.Environment.Launcher is not an instance of IWebEnvironmentLauncher.");
                return null;
            }
            return webLaunch;
        }

        /// <summary>
        /// Tells if a project is a real WAP or PWA
        /// </summary>
        /// <remarks>We may encounter COM exceptions where the flavor was badly unloaded</remarks>
        public static bool IsWapProject(IVsHierarchy hierarchy)
        {
            // True only for hierarchies of the web-application project kind. Such projects get no
            // DotNetCoreWeb capability and no publish commands.
            return hierarchy.IsProjectOfKind(Constants.guidWAProject);
        }
    }
}
