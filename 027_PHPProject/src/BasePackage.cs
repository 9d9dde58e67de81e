/*
 * Provides the shared base for this extension's async Visual Studio packages. During
 * initialization the package registers itself with the OLE component manager for idle time, and
 * each idle callback is passed on to OnIdle handlers. Menu commands are added to the menu command
 * service and also recorded in one static dictionary, guarded by a lock, that every package
 * instance shares. DTE command event objects that get handlers are kept in a list. Dispose revokes
 * the component registration that InitializeAsync created.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Renvilia.VisualStudio.Shell;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudioTools;
using Microsoft.VisualStudioTools.Project;
using Command = Microsoft.VisualStudioTools.Command;

namespace PHP.Project
{
    public abstract class BasePackage : AsyncPackage, IOleComponent
    {
        /// <summary>
        /// Static, so one lock covers the command map for every BasePackage instance; code outside
        /// this class should take CommandsLock before it reads or changes Commands.
        /// </summary>
        private static readonly object _commandsLock = new object();
        private static readonly Dictionary<Command, MenuCommand> _commands = new Dictionary<Command, MenuCommand>();
        /// <summary>
        /// Zero means not registered; FRegisterComponent sets it in InitializeAsync and Dispose
        /// resets it.
        /// </summary>
        private uint _componentID;

        /// <summary>
        /// Each CommandEvents object that got a handler is kept here, so the package holds a
        /// reference to it for its lifetime.
        /// </summary>
        private List<CommandEvents> _subscribedCommandEvents = new List<CommandEvents>();

        /// <summary>
        /// Stays null until InitializeAsync runs, so FDoIdle passes null to OnIdle handlers if it
        /// is called earlier.
        /// </summary>
        private IOleComponentManager _compMgr;

        internal BasePackage()
        {
        }

        internal static Dictionary<Command, MenuCommand> Commands
        {
            get { return _commands; }
        }

        internal static object CommandsLock
        {
            get { return _commandsLock; }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // Revoking happens only after a successful registration; resetting the ID
                // afterwards stops a second Dispose from revoking again.
                if (_componentID != 0)
                {
                    IOleComponentManager mgr = GetService(typeof(SOleComponentManager)) as IOleComponentManager;
                    if (mgr != null)
                    {
                        mgr.FRevokeComponent(_componentID);
                    }

                    _componentID = 0;
                }
            }
            finally
            {
                // The finally block makes the base dispose run even when revoking throws.
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Does nothing if the service is not an OleMenuCommandService. Each command gets the ID
        /// cmdSet plus its CommandId, for example cmdSet with CommandId 0x100.
        /// </summary>
        internal void RegisterCommands(IEnumerable<Command> commands, Guid cmdSet)
        {
            OleMenuCommandService mcs = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;

            if (mcs != null)
            {
                lock (_commandsLock)
                {
                    foreach (var command in commands)
                    {
                        var beforeQueryStatus = command.BeforeQueryStatus;
                        var beforeCmdId = new CommandID(cmdSet, command.CommandId);
                        var beforeOleCmd = new OleMenuCommand(command.DoCommand, beforeCmdId);

                        if (beforeQueryStatus != null)
                        {
                            beforeOleCmd.BeforeQueryStatus += beforeQueryStatus;
                        }

                        mcs.AddCommand(beforeOleCmd);
                        // The indexer overwrites any earlier entry for the same command instead of
                        // throwing.
                        _commands[command] = beforeOleCmd;
                    }
                }
            }
        }

        internal async Task SubscribeToVsCommandEventsAsync(int eventId, _dispCommandEvents_BeforeExecuteEventHandler beforeExecute = null, _dispCommandEvents_AfterExecuteEventHandler afterExecute = null)
        {
            // Does nothing when both handlers are null; the event object is looked up in the
            // standard 97 command set, with its GUID formatted in braces.
            if (beforeExecute != null || afterExecute != null)
            {
                var events = Services.DTE.Events.CommandEvents[VSConstants.GUID_VSStandardCommandSet97.ToString("B"), eventId];

                if (beforeExecute != null)
                {
                    events.BeforeExecute += beforeExecute;
                }
                if (afterExecute != null)
                {
                    events.AfterExecute += afterExecute;
                }

                this._subscribedCommandEvents.Add(events);
            }
        }

        internal static CommonProjectNode GetStartupProject(System.IServiceProvider serviceProvider)
        {
            var buildMgr = (IVsSolutionBuildManager)serviceProvider.GetService(typeof(IVsSolutionBuildManager));
            if (buildMgr != null)
            {
                IVsHierarchy hierarchy;
                // Returns null when the build manager is missing, the call fails, or no startup
                // project is set.
                if (ErrorHandler.Succeeded(buildMgr.get_StartupProject(out hierarchy)) && hierarchy != null)
                {
                    return hierarchy.GetProject().GetCommonProject();
                }
            }
            return null;
        }

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // inconsistency between IVsPackage,  IOleComponent and Package classes
            // Package.SetSite should register the component not vice versa!!!

            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            // FRegisterComponent takes an array, so a single-element array carries the info;
            // olecrfNeedIdleTime asks for FDoIdle callbacks.
            var crinfo = new OLECRINFO[1];
            crinfo[0].cbSize = (uint)Marshal.SizeOf(typeof(OLECRINFO));
            crinfo[0].grfcrf = (uint)_OLECRF.olecrfNeedIdleTime;
            crinfo[0].grfcadvf = (uint)_OLECADVF.olecadvfModal | (uint)_OLECADVF.olecadvfRedrawOff | (uint)_OLECADVF.olecadvfWarningsOff;
            crinfo[0].uIdleTimeInterval = 0;

            _compMgr = (IOleComponentManager)GetService(typeof(SOleComponentManager));
            // If registration fails, this throws and base initialization is skipped.
            ErrorHandler.ThrowOnFailure(_compMgr.FRegisterComponent(this, crinfo, out _componentID));

            await base.InitializeAsync(cancellationToken, progress);
        }

        /// <summary>
        /// These wrappers cast to IServiceContainer; promote passes the service on to the parent
        /// container.
        /// </summary>
        protected void AddService<T>(object service, bool promote) { ((IServiceContainer)this).AddService(typeof(T), service, promote); }
        protected void AddService<T>(ServiceCreatorCallback callback, bool promote) { ((IServiceContainer)this).AddService(typeof(T), callback, promote); }
        protected void AddService(Type serviceType, ServiceCreatorCallback callback, bool promote) { ((IServiceContainer)this).AddService(serviceType, callback, promote); }

        #region IOleComponent Members

        public int FContinueMessageLoop(uint uReason, IntPtr pvLoopData, MSG[] pMsgPeeked)
        {
            // Returning 1 lets the message loop keep running.
            return 1;
        }

        public virtual int FDoIdle(uint grfidlef)
        {
            // Copying the delegate first keeps it from turning null between the check and the
            // call.
            EventHandler<ComponentManagerEventArgs> onIdle = OnIdle;
            if (onIdle != null)
            {
                onIdle(this, new ComponentManagerEventArgs(_compMgr));
            }
            // Returning 0 tells the manager no further idle time is needed for now.
            return 0;
        }

        internal event EventHandler<ComponentManagerEventArgs> OnIdle;

        public int FPreTranslateMessage(MSG[] pMsg)
        {
            return 0;
        }

        public int FQueryTerminate(int fPromptUser)
        {
            // Returning 1 allows the host to terminate.
            return 1;
        }

        public int FReserved1(uint dwReserved, uint message, IntPtr wParam, IntPtr lParam)
        {
            return 1;
        }

        public IntPtr HwndGetWindow(uint dwWhich, uint dwReserved)
        {
            return IntPtr.Zero;
        }

        public void OnActivationChange(IOleComponent pic, int fSameComponent, OLECRINFO[] pcrinfo, int fHostIsActivating, OLECHOSTINFO[] pchostinfo, uint dwReserved)
        {
        }

        public void OnAppActivate(int fActive, uint dwOtherThreadID)
        {
        }

        public void OnEnterState(uint uStateID, int fEnter)
        {
        }

        public void OnLoseActivation()
        {
        }

        public void Terminate()
        {
        }

        #endregion

        public DTE DTE
        {
            // Passes the call on to Services.DTE.
            get
            {
                return Services.DTE;
            }
        }

        internal T GetDialogPage<T>() where T : DialogPage
        {
            // Wraps the Type-based lookup with a typed cast.
            return (T)GetDialogPage(typeof(T));
        }
    }
}
