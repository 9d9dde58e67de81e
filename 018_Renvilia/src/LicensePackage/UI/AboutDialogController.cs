using Renvilia.VisualStudio.Licensing;
using Renvilia.VisualStudio.Shell;
using static Renvilia.VisualStudio.Shell.Services;
using System.Threading.Tasks;
using System.Windows;

namespace Renvilia.LicensePackage.UI
{
    /// <summary>
    /// In memory controller used to open one instance of the <see cref="AboutDialog"/>.
    /// </summary>
    internal sealed class AboutDialogController
    {
        /// <summary>
        /// Single shared controller, so there is at most one About dialog and one notify dialog at
        /// a time.
        /// </summary>
        public static AboutDialogController Instance = new AboutDialogController();
        AboutDialog _instance;
        NotifyWindow.NotifyDialog _notifyInstance;

        /// <summary>
        /// Work is moved onto the UI thread, because the dialog may only be created and touched
        /// there. The callback runs before ShowDialog because ShowDialog blocks until the window
        /// closes.
        /// </summary>
        void GetOrCreate(PackageInfo packageInfo, System.Action<AboutDialog> callback = null)
        {
            Task.Run(async () =>
            await ShellUtils.GetUIThread()
            .InvokeAsync(() =>
            {
                if (_instance == null)
                {
                    _instance = new AboutDialog(packageInfo);
                    // The field is cleared only if it still refers to the window that closed, so a
                    // newer instance is never wiped by an older window's Closed event.
                    _instance.Closed += (s, e) => { System.Threading.Interlocked.CompareExchange(ref _instance, null, (AboutDialog)s); };
                    callback?.Invoke(_instance);
                    _instance.ShowDialog(GetOwnerWindow());
                }
                else
                {
                    // An open window is reused: the callback switches its content and Activate
                    // brings it forward.
                    callback?.Invoke(_instance);
                    _instance.Activate();
                }
            }));
        }

        void GetOrCreateNotify(PackageInfo packageInfo, System.Action<NotifyWindow.NotifyDialog> callback)
        {
            Task.Run(async () =>
            await ShellUtils.GetUIThread()
            .InvokeAsync(() =>
            {
                if (_notifyInstance == null)
                {
                    _notifyInstance = new NotifyWindow.NotifyDialog(packageInfo);
                    // Same guarded clearing as for the About dialog.
                    _notifyInstance.Closed += (s, e) => { System.Threading.Interlocked.CompareExchange(ref _notifyInstance, null, (NotifyWindow.NotifyDialog)s); };
                    // Owner is set before Show, because WPF does not allow a window to be made its
                    // own owner or to gain an owner after it is shown modally.
                    _notifyInstance.Owner = GetOwnerWindow();
                    callback?.Invoke(_notifyInstance);
                    _notifyInstance.Show();
                }
                else
                {
                    // An open notify window only gets its title and text replaced; it is not
                    // activated.
                    callback?.Invoke(_notifyInstance);
                }
            }));
        }

        private static Window GetWindow(System.IntPtr hWnd)
        {
            // A zero handle, or one without a WPF root window, gives null, so the dialog opens
            // without an owner.
            return hWnd != System.IntPtr.Zero ? System.Windows.Interop.HwndSource.FromHwnd(hWnd)?.RootVisual as Window : null;
        }

        private static Window GetOwnerWindow()
        {
            return GetWindow(DTE.MainWindow.HWnd);
        }

        /// <summary>
        /// Check if the window is open.
        /// </summary>
        public bool IsOpened => _instance != null;

        /// <summary>
        /// Create new notify window and call format to set its text.
        /// </summary>
        /// <param name="packageInfo">package information to be used for create the window</param>
        /// <param name="title">Title of the window.</param>
        /// <param name="format">String format</param>
        /// <param name="formatArgs">Parameters to be formated</param>
        public void ShowNotifyWindow(PackageInfo packageInfo, string title, string format, params string[] formatArgs)
        {
            GetOrCreateNotify(packageInfo, window =>
            {
                window.Title = title;
                window.SetText(format, formatArgs);
            });
        }

        /// <summary>
        /// Create new About window or focus an existing one and show the <see cref="AboutContent"/> user control.
        /// </summary>
        public void ShowAbout(PackageInfo packageInfo)
        {
            GetOrCreate(packageInfo, x => x.SwitchToAbout());
        }

        /// <summary>
        /// Create new About window or focus an existing one and show the <see cref="WelcomeContent"/> user control.
        /// </summary>
        public void ShowWelcome(PackageInfo packageInfo, bool isRegistration = false)
        {
            // The welcome view is forced into registration mode whenever the license agreement has
            // not been accepted, even if the caller passed false.
            GetOrCreate(packageInfo, x => x.SwitchToWelcome(isRegistration || !LicenseHelper.IsLicenseAgreed));
        }

        /// <summary>
        /// Create new About window or focus an existing one and show the used features.
        /// </summary>
        public void ShowFeaturesUsed(PackageInfo packageInfo)
        {
            GetOrCreate(packageInfo, x => x.SwitchToFeaturesUsed());
        }

        /// <summary>
        /// Create new About window or focus an existing one and show the <see cref="ActivationContent"/> user control.
        /// </summary>
        /// <param name="packageInfo">package information</param>
        /// <param name="message">Specifies the text for a simple activation. If not set, the activation will be anonymously.</param>
        /// <param name="showState">Specifies if the trial state should be visible.</param>
        public void ShowActivation(PackageInfo packageInfo, string message = null, bool showState = false)
        {
            GetOrCreate(packageInfo, x => x.SwitchToActivation(message, showState));
        }

        /// <summary>
        /// Create new About window or focus an existing one and show the <see cref="ErrorContent"/> user control.
        /// </summary>
        /// <param name="packageInfo">package information</param>
        public void ShowError(PackageInfo packageInfo, PackageLicense.UnauthorizedActivationException.ResponseData data)
        {
            GetOrCreate(packageInfo, x => x.SwitchToError(data));
        }
    }
}
