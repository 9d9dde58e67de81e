/*
 * Delivers IDE idle time to subscribers, both globally and per text view. The public constructor
 * registers the instance with the OLE component manager for normal and periodic idle callbacks.
 * FDoIdle calls InvokeOnIdle, which raises OnIdleHighPriority and then OnIdle with the focused
 * view, forwards the same call to that view's own service, and finally runs the queued one-time
 * actions. Per-view services come from GetIdleForView; they share the creating instance's
 * ViewIdles registry and are not registered with the component manager themselves, so they only
 * run when forwarded to. ViewIdles tracks which registered view has aggregate focus and drops
 * views when they close. Dispose revokes the registration.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using IServiceProvider = System.IServiceProvider;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// View holds the focused view, or null when no registered view is active; IsPeriodic tells
    /// whether the idle call came from the periodic timer.
    /// </summary>
    internal class IdleEventArgs : EventArgs
    {
        public ITextView View { get; set; }

        public bool IsPeriodic { get; set; }
    }

    /// <summary>
    /// Provides an instance of IIdleHandlerService that can be used to hook on idle event per view.
    /// </summary>
    internal class IdleHandlerService : IIdleHandlerService, IOleComponent, IDisposable
    {
        /// <summary>
        /// One registry shared by a global service and every per-view service created through it;
        /// it maps each open view to its service and remembers the view that last got focus.
        /// </summary>
        private class ViewIdles
        {
            /// <summary>
            /// The last focused view paired with its service; it is reset to the default pair when
            /// that view closes.
            /// </summary>
            private KeyValuePair<ITextView, IdleHandlerService> _activeView;

            private void View_Closed(object sender, EventArgs e)
            {
                var view = (ITextView)sender;
                // Unhooks the focus handler and removes the entry, so a closed view and its
                // service are no longer reachable from the registry.
                view.GotAggregateFocus -= View_GotAggregateFocus;

                lock (_viewIdles)
                {
                    _viewIdles.Remove(view);
                }

                // Only cleared when the closing view is the active one; closing a background view
                // leaves the active pair alone.
                if (_activeView.Key == view)
                {
                    _activeView = default(KeyValuePair<ITextView, IdleHandlerService>);
                }
            }

            private void View_GotAggregateFocus(object sender, EventArgs e)
            {
                var view = (ITextView)sender;
                lock (_viewIdles)
                {
                    // If the view is not in the map, idles stays null, and GetActiveIdles then
                    // reports no active view.
                    _viewIdles.TryGetValue(view, out var idles);
                    _activeView = new KeyValuePair<ITextView, IdleHandlerService>(view, idles);
                }
            }

            readonly Dictionary<ITextView, IdleHandlerService> _viewIdles = new Dictionary<ITextView, IdleHandlerService>();

            public IIdleHandlerService GetIdleForView(ITextView view)
            {
                // A null view throws.
                ExceptionUtils.ThrowIfNull(view);

                IdleHandlerService idle;
                lock (_viewIdles)
                {
                    if (!_viewIdles.TryGetValue(view, out idle))
                    {
                        // A closed view gets a new service that is neither stored nor hooked, so
                        // forwarded idle calls never reach it.
                        if (view.IsClosed)
                        {
                            // return unregistered
                            return new IdleHandlerService(this);
                        }

                        // register
                        view.Closed += View_Closed;
                        // The handlers added here are undone in View_Closed, which also removes
                        // the map entry.
                        view.GotAggregateFocus += View_GotAggregateFocus;

                        // One service per view: later calls for the same open view return this
                        // same instance.
                        _viewIdles[view] = idle = new IdleHandlerService(this);

                        // A view that already has focus raises no GotAggregateFocus, so it is
                        // marked active here.
                        if (view.HasAggregateFocus)
                        {
                            _activeView = new KeyValuePair<ITextView, IdleHandlerService>(view, idle);
                        }
                    }
                }

                return idle;
            }

            public KeyValuePair<ITextView, IdleHandlerService> GetActiveIdles()
            {
                var active = _activeView;
                var view = active.Key;
                // The pair counts only if the view is still open, still focused and has a service;
                // otherwise the default pair comes back and the events report View = null.
                if (view != null && !view.IsClosed && view.HasAggregateFocus && active.Value != null)
                {
                    return active;
                }
                else
                {
                    return default(KeyValuePair<ITextView, IdleHandlerService>);
                }
            }
        }

        public event EventHandler<IdleEventArgs> OnIdleHighPriority;

        public event EventHandler<IdleEventArgs> OnIdle;

        readonly ViewIdles _viewIdles;

        /// <summary>
        /// The global instance: it gets its own new registry and registers for idle time.
        /// </summary>
        public IdleHandlerService(IServiceProvider site)
            : this(new ViewIdles())
        {
            RegisterForIdleTime(site);
        }
        private readonly List<Action> _onetimeActions = new List<Action>();

        /// <summary>
        /// Used directly for per-view services; a zero _componentId marks them as unregistered, so
        /// their Dispose revokes nothing.
        /// </summary>
        private IdleHandlerService(ViewIdles viewIdles)
        {
            _viewIdles = viewIdles;
            _componentId = 0;
        }

        private void RegisterForIdleTime(IServiceProvider site)
        {
            ExceptionUtils.ThrowIfNull(site);

            // Registration happens at most once; a nonzero id means it already succeeded.
            if (_componentId == 0)
            {
                var mgr = site.GetService(typeof(SOleComponentManager)) as IOleComponentManager;
                if (mgr != null)
                {
                    var crinfo = new OLECRINFO[1];
                    crinfo[0].cbSize = (uint)Marshal.SizeOf(typeof(OLECRINFO));
                    // Asks for both normal and periodic idle time; uIdleTimeInterval sets the
                    // periodic interval to 1000 ms.
                    crinfo[0].grfcrf = (uint)_OLECRF.olecrfNeedIdleTime | (uint)_OLECRF.olecrfNeedPeriodicIdleTime;
                    crinfo[0].grfcadvf = (uint)_OLECADVF.olecadvfModal | (uint)_OLECADVF.olecadvfRedrawOff | (uint)_OLECADVF.olecadvfWarningsOff;
                    crinfo[0].uIdleTimeInterval = 1000;
                    var hr = mgr.FRegisterComponent(this, crinfo, out _componentId);
                    if (ErrorHandler.Failed(hr))
                    {
                        // A failed registration is only logged, so this instance then gets no idle
                        // calls and nothing is thrown.
                        ExceptionUtils.LogEntry(true, "IOleComponentManager.FRegisterComponent() failed! Code: " + hr);
                    }
                }
            }
        }

        private void FireEvent(EventHandler<IdleEventArgs> handler, bool periodic, ITextView view)
        {
            GuardedOperations.RaiseEvent(this, handler, new IdleEventArgs { IsPeriodic = periodic, View = view });
        }

        private uint _componentId;

        internal static IIdleHandlerService _service;

        /// <summary>
        /// Only a non-null service is cached; when the lookup returns null, each call tries again
        /// and logs again.
        /// </summary>
        internal static IIdleHandlerService GetService()
        {
            if (_service == null)
            {
                _service = (IIdleHandlerService)Package.GetGlobalService(typeof(IIdleHandlerService));
                if (_service == null)
                {
                    ExceptionUtils.LogEntry(true, "IIdleHandlerService == null");
                }
            }

            return _service;
        }

        internal void InvokeOnIdle(bool periodic)
        {
            InvokeOnIdle(periodic, true);
        }

        /// <summary>
        /// The forwarded call passes invokeActiveView = false. Because the per-view service shares
        /// this registry, GetActiveIdles would hand it back itself, and without the flag it would
        /// keep forwarding to itself without end.
        /// </summary>
        private void InvokeOnIdle(bool periodic, bool invokeActiveView)
        {
            // get active idles
            var idles = _viewIdles.GetActiveIdles();
            // High-priority subscribers are raised before ordinary ones, and both get the same
            // view.
            FireEvent(OnIdleHighPriority, periodic, idles.Key);
            FireEvent(OnIdle, periodic, idles.Key);

            // hook on the service of the global idle too for code sharing
            if (invokeActiveView && idles.Value != null)
            {
                idles.Value.InvokeOnIdle(periodic, false);
            }

            // A per-view service's one-time actions run only on an idle call while its view is the
            // active one.
            if (_onetimeActions.Count != 0)
            {
                InvokeOneTimeActions(_onetimeActions);
            }
        }

        private static void InvokeOneTimeActions(List<Action> list)
        {
            Action[] actions;

            // The list is copied and cleared under the lock, and the actions run outside it. Each
            // action therefore runs at most once, and an action can queue another one for the next
            // idle without deadlocking.
            lock (list)
            {
                actions = list.ToArray();
                list.Clear();
            }

            actions.ForEach(InvokeChecked);
        }

        private static void InvokeChecked(Action action)
        {
            GuardedOperations.Call(typeof(IdleHandlerService), action);
        }

        public IIdleHandlerService GetIdleForView(ITextView view)
        {
            return _viewIdles.GetIdleForView(view);
        }

        /// <summary>
        /// A null action throws.
        /// </summary>
        public void InvokeOnceOnIdle(Action action)
        {
            ExceptionUtils.ThrowIfNull(action);

            lock (_onetimeActions)
            {
                _onetimeActions.Add(action);
            }
        }

        public int FContinueMessageLoop(uint uReason, IntPtr pvLoopData, MSG[] pMsgPeeked)
        {
            // Returning 1 (TRUE) lets a modal message loop keep running.
            return 1;
        }

        public int FDoIdle(uint grfidlef)
        {
            // Only the periodic bit of the idle flags is passed on; every other flag is ignored.
            InvokeOnIdle((grfidlef & (uint)_OLEIDLEF.oleidlefPeriodic) != 0);
            // Returning 0 reports that no further idle time is needed for this call.
            return 0;
        }

        public int FPreTranslateMessage(MSG[] pMsg)
        {
            // 0 means the message was not handled here and is processed normally.
            return 0;
        }

        public int FQueryTerminate(int fPromptUser)
        {
            // Returning 1 never blocks the IDE from shutting down.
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

        public void Dispose()
        {
            // Only a registered instance has a nonzero id; resetting it to 0 makes a second
            // Dispose do nothing.
            if (_componentId != 0)
            {
                var mgr = Package.GetGlobalService(typeof(SOleComponentManager)) as IOleComponentManager;
                if (mgr != null)
                {
                    mgr.FRevokeComponent(_componentId);
                }
                _componentId = 0;
            }
        }
    }
}
