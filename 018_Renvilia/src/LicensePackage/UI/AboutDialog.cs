/*
 * Hosts the licensing dialog, whose body is swapped between content controls such as about,
 * features used, welcome, activation, error, offline activation and activated. It also exposes,
 * through IActivationService, the license operations those controls call back into. The SwitchTo
 * methods assign DialogContent on the UI thread, and the OnPropertyChanged override reacts to that
 * assignment by recomputing the subtitle, the action and buy button labels, and their visibility.
 * Key activation, trial and registration run the license calls on the thread pool; key activation
 * and trial raise LicensingService's license-changed notification on success. URLs from
 * hyperlinks, the buy button and content controls are opened through TryOpenUrl.
 */
using Renvilia.LicensePackage;
using Renvilia.LicensePackage.UI;
using Renvilia.LicensePackage.Utils;
using Renvilia.VisualStudio.Features;
using Renvilia.VisualStudio.Licensing;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudioTools;
using System;
using System.Diagnostics;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;


namespace Renvilia.LicensePackage.UI
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    internal partial class AboutDialog : DialogWindowVersioningWorkaround, IActivationService
    {
        /// <summary>
        /// Set once in the constructor and never null afterwards; OnPropertyChanged reads its
        /// license to choose the buy label, so it must be assigned before any content is shown.
        /// </summary>
        public Renvilia.LicensePackage.PackageInfo PackageInfo { get; }

        // Using a DependencyProperty as the backing store for WindowTitle.  This enables animation, styling, binding, etc...
        static readonly DependencyProperty WindowTitleProperty =
            DependencyProperty.Register("WindowTitle", typeof(string), typeof(AboutDialog));

        public string WindowTitle
        {
            get { return (string)GetValue(WindowTitleProperty); }
            set { SetValue(WindowTitleProperty, value); }
        }

        // Using a DependencyProperty as the backing store for SubTitle.  This enables animation, styling, binding, etc...
        static readonly DependencyProperty SubTitleProperty =
            DependencyProperty.Register("SubTitle", typeof(string), typeof(AboutDialog));

        public string SubTitle
        {
            get { return (string)GetValue(SubTitleProperty); }
            set { SetValue(SubTitleProperty, value); }
        }

        // Using a DependencyProperty as the backing store for BuyLabel.  This enables animation, styling, binding, etc...
        static readonly DependencyProperty BuyLabelProperty =
            DependencyProperty.Register("BuyLabel", typeof(string), typeof(AboutDialog));

        public string BuyLabel
        {
            get { return (string)GetValue(BuyLabelProperty); }
            set { SetValue(BuyLabelProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ActivateLabel.  This enables animation, styling, binding, etc...
        static readonly DependencyProperty ActivateLabelProperty =
            DependencyProperty.Register("ActivateLabel", typeof(string), typeof(AboutDialog));

        public string ActivateLabel
        {
            get { return (string)GetValue(ActivateLabelProperty); }
            set { SetValue(ActivateLabelProperty, value); }
        }

        // Using a DependencyProperty as the backing store for DialogContent.  This enables animation, styling, binding, etc...
        static readonly DependencyProperty DialogContentProperty =
            DependencyProperty.Register("DialogContent", typeof(IAboutDialogContent), typeof(AboutDialog));

        /// <summary>
        /// The content control currently shown in the dialog body; assigning it is what triggers
        /// the label and button refresh in OnPropertyChanged.
        /// </summary>
        public IAboutDialogContent DialogContent
        {
            get { return (IAboutDialogContent)GetValue(DialogContentProperty); }
            set { SetValue(DialogContentProperty, value); }
        }

        // Using a DependencyProperty as the backing store for CanClose.  This enables animation, styling, binding, etc...
        static readonly DependencyProperty CanCloseProperty =
            DependencyProperty.Register("CanClose", typeof(bool), typeof(AboutDialog), new PropertyMetadata(true));

        /// <summary>
        /// Defaults to true through the property metadata and is cleared only while a license key
        /// is being processed.
        /// </summary>
        public bool CanClose
        {
            get { return (bool)GetValue(CanCloseProperty); }
            set { SetValue(CanCloseProperty, value); }
        }

        /// <summary>
        /// Bound from the view so that a double click returns the dialog to the about content.
        /// </summary>
        public ICommand MouseDoubleClickCommand { get; }

        internal AboutDialog(Renvilia.LicensePackage.PackageInfo packageInfo)
        {
            // binding required for certain properties
            this.DataContext = this;

            this.PackageInfo = packageInfo ?? throw new ArgumentNullException(nameof(packageInfo));

            // simple content
            WindowTitle = packageInfo.PackageName;
            // The icon stays null when the package has no icon.
            this.Icon = packageInfo.PackageIcon?.ToBitmap().ToBitmapSource();

            CanClose = true;
            ActivateLabel = DefaultActionLabel;

            MouseDoubleClickCommand = new SwitchToAboutCommand(this);

            // InitializeComponent must run before any content is assigned, because the
            // DialogContent branch of OnPropertyChanged touches the named BuyButton and
            // ActionButton elements, which are created here.
            this.InitializeComponent();

            // Starts on the about content; the type check in SwitchToAbout passes because
            // DialogContent is still null at this point.
            SwitchToAbout();
        }

        /// <summary>
        /// Command wrapper around SwitchToAbout for the double-click binding; it can execute
        /// whenever it holds a dialog.
        /// </summary>
        private sealed class SwitchToAboutCommand : ICommand
        {
            public AboutDialog AboutDialog { get; }

            public SwitchToAboutCommand(AboutDialog aboutDialog)
            {
                this.AboutDialog = aboutDialog;
            }

            public event EventHandler CanExecuteChanged;

            public void FireCanExecuteChanged()
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }

            public bool CanExecute(object parameter)
            {
                return AboutDialog != null;
            }

            public void Execute(object parameter)
            {
                AboutDialog.SwitchToAbout();
            }
        }

        [Obsolete("Use ShowDialog(Window) instead to properly set parent Window.")]
        internal new bool? ShowDialog() => base.ShowDialog();

        /// <summary>
        /// Sets the owner and shows the dialog modally; a null parent gives an unowned dialog. When
        /// the owner is minimized, a StateChanged handler is attached so the dialog is activated as
        /// soon as the owner is restored.
        /// </summary>
        internal bool? ShowDialog(Window parent)
        {
            if (parent != null && parent.WindowState == WindowState.Minimized)
            {
                parent.StateChanged += Parent_StateChanged;
            }
            Owner = parent;
            return base.ShowDialog();
        }

        /// <summary>
        /// Detaches itself on the first state change that leaves the window not minimized, so
        /// activation happens once per ShowDialog call; changes that keep it minimized leave the
        /// handler attached.
        /// </summary>
        private void Parent_StateChanged(object sender, EventArgs e)
        {
            var parent = sender as Window;
            if (parent != null && parent.WindowState != WindowState.Minimized)
            {
                parent.StateChanged -= Parent_StateChanged;
                Activate();
            }
        }

        /// <summary>
        /// Fallback action label for content that offers no action of its own: the Activate
        /// resource text followed by an ellipsis.
        /// </summary>
        static string DefaultActionLabel => VisualStudio.Resources.WpfButtons.Activate + " ...";

        void DefaultAction()
        {
            SwitchToActivation();
        }

        /// <summary>
        /// Only DialogContent changes are handled here. The action label is the content's
        /// ActionTitle when it implements IAboutDialogAction, otherwise DefaultActionLabel. The buy
        /// and action buttons are collapsed together when that label is null or empty. The buy
        /// label depends on whether a key is activated and is recomputed on every content switch.
        /// For example, UnauthorizedContent with a non-empty ActionTitle shows both buttons and
        /// makes the action button the default, so Enter triggers it; content without an action
        /// shows both buttons under the default label with no default button.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == DialogContentProperty)
            {
                var dc = DialogContent;
                var action = (dc is IAboutDialogAction action_ ? action_.ActionTitle : DefaultActionLabel);

                //
                SubTitle = dc?.Title;
                ActivateLabel = action;

                //
                BuyLabel = PackageInfo.PackageLicense.IsKeyActivated()
                    ? VisualStudio.Resources.WpfButtons.BuyRenew
                    : VisualStudio.Resources.WpfButtons.BuyNow;

                BuyButton.Visibility =
                ActionButton.Visibility =
                    string.IsNullOrEmpty(action) ? Visibility.Collapsed : Visibility.Visible;

                ActionButton.IsDefault = (dc is IAboutDialogAction) && ActionButton.Visibility == Visibility.Visible;
            }

            base.OnPropertyChanged(e);
        }

        void Cancel_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private async void Cancel_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                this.Close();
            }
            catch (Exception ex)
            {
                TrackHelpers.TrackException(ex);
            }
        }

        void Dialog_Closed(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// DragMove works only while the left button is pressed, so other buttons are ignored.
        /// </summary>
        void Draggable_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Runs the content's own action when it provides one, otherwise falls back to
        /// DefaultAction, which opens the activation content.
        /// </summary>
        private async void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            if (DialogContent is IAboutDialogAction action)
            {
                await action.DoActionAsync();
            }
            else
            {
                DefaultAction();
            }
        }

        /// <summary>
        /// Shared with the content controls through IActivationService. Only absolute URIs are
        /// opened and marked handled, and a relative URI leaves the event unhandled. The sender is
        /// cast to Hyperlink.
        /// </summary>
        public void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            var sndr = (Hyperlink)sender;
            if (sndr.NavigateUri.IsAbsoluteUri && !string.IsNullOrEmpty(sndr.NavigateUri.AbsoluteUri))
            {
                e.Handled = true;
                TryOpenUrl(sndr.NavigateUri.AbsoluteUri);
            }
        }

        private void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            // Records the purchase event before trying to open the buy URL.
            LicensingTrackHelpers.TrackActivation("ActivationBox.Purchase", null, null);
            TryOpenUrl(PackageInfo.PackageLicense.BuyUrl);
        }

        /// <summary>
        /// First tries the shell's default handling of the URL, then launching iexplore.exe with
        /// it. If both fail, the second exception goes to GuardedOperations and a warning box
        /// titled with the package name is shown. The method then returns false, so callers such as
        /// UnauthorizedContent can show their own fallback.
        /// </summary>
        public bool TryOpenUrl(string url)
        {
            try
            {
                Process.Start(url);
                return true;
            }
            catch
            {
                try
                {
                    Process.Start("iexplore.exe", url);
                    return true;
                }
                catch (Exception ex)
                {
                    Renvilia.VisualStudio.Shell.GuardedOperations.Singleton.HandleException(this, ex);
                    System.Windows.Forms.MessageBox.Show(Renvilia.LicensePackage.Resources.openBuyUrlFailMessage, PackageInfo.PackageName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
            }

            //
            return false;
        }

        /// <summary>
        /// Rejects a null or empty key before touching the UI. While the trimmed key is processed
        /// on the thread pool, the action button is disabled and CanClose is cleared. The finally
        /// block restores both whether processing succeeds, returns false or throws. A false result
        /// raises the same ArgumentException and message as an empty key, so callers get one
        /// exception type for a rejected key; other exceptions from ProcessActivationKey propagate
        /// unchanged.
        /// </summary>
        public async Task ActivateLicenseKey(string licenseKey)
        {
            if (string.IsNullOrEmpty(licenseKey))
            {
                throw new ArgumentException(Renvilia.LicensePackage.Resources.invalidLicenseKey);
            }

            //
            ActionButton.IsEnabled = false;
            CanClose = false;

            try
            {
                // process the key
                bool success = await Task.Run(() => PackageInfo.PackageLicense.ProcessActivationKey(licenseKey.Trim()));
                if (success)
                {
                    // Listeners are notified only after the license has accepted the key.
                    LicensingService.Instance.InvokeLicenseChanged();
                    return;
                }
                else
                {
                    throw new ArgumentException(Renvilia.LicensePackage.Resources.invalidLicenseKey);
                }
            }
            finally
            {
                ActionButton.IsEnabled = true;
                CanClose = true;
            }
        }

        /// <summary>
        /// Requests a trial on the thread pool and returns whether it was granted; any exception is
        /// tracked and reported as false.
        /// </summary>
        public async Task<bool> ActivateTrial()
        {
            bool success = false;
            try
            {
                if (success = await Task.Run(() => PackageInfo.PackageLicense.QueryTrial()))
                {
                    LicensingService.Instance.InvokeLicenseChanged();
                }
            }
            catch (Exception ex)
            {
                TrackHelpers.TrackException(ex);
            }
            finally
            {
                // The subtitle is re-read after every attempt because a content's Title can depend
                // on license state, as WelcomeContent's depends on the trial state.
                SubTitle = DialogContent?.Title;
            }

            return success;
        }

        /// <summary>
        /// The agreement flag is stored before the registration call and stays set even when
        /// registration fails. Only a result equal to true counts as success; exceptions are
        /// tracked and give false.
        /// </summary>
        public async Task<bool> ProcessRegistration(bool agree, bool subscribe, string email)
        {
            VisualStudio.Licensing.LicenseHelper.IsLicenseAgreed = agree;

            try
            {
                if (await Task.Run(() => PackageInfo.PackageLicense.ProcessRegistration(agree, subscribe, email)) == true)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                TrackHelpers.TrackException(ex);
            }

            //
            return false;
        }

        /// <summary>
        /// Assigning DialogContent fires OnPropertyChanged, which updates the labels and buttons
        /// for the new content; the same instance is returned typed as T.
        /// </summary>
        T SwitchTo<T>(T content)
            where T : IAboutDialogContent
        {
            this.DialogContent = content;
            return content;
        }

        /// <summary>
        /// Shows about text of the product.
        /// </summary>
        public void SwitchToAbout()
        {
            // Dispatcher.Invoke runs the switch synchronously on the dialog's thread, so these
            // methods can be called from any thread. An AboutContent that is already shown is kept
            // rather than replaced.
            this.Dispatcher.Invoke(() =>
            {
                if (typeof(AboutContent) != DialogContent?.GetType())    // reused
                {
                    SwitchTo(new AboutContent(this));
                }
            });
        }

        public void SwitchToFeaturesUsed()
        {
            // The tracking event is recorded on every call, even when the features content is
            // already shown.
            LicensingTrackHelpers.TrackActivation("ActivationBox.UsedFeatures", null, null);

            this.Dispatcher.Invoke(() =>
            {
                if (typeof(YourFeaturesContent) != DialogContent?.GetType())    // reused
                {
                    SwitchTo(new YourFeaturesContent(this, VisualStudio.Shell.Services.FeatureTracking));
                }
            });
        }

        public void SwitchToWelcome(bool isRegistration)
        {
            this.Dispatcher.Invoke(() =>
            {
                // An existing WelcomeContent is kept, so a later call with a different
                // isRegistration value has no effect while it is shown.
                if (typeof(WelcomeContent) != DialogContent?.GetType())    // reused
                {
                    SwitchTo(new WelcomeContent(this, isRegistration));
                }
            });
        }

        /// <summary>
        /// Unlike the about, features and welcome switches, this and the switches below always
        /// build new content, so new arguments take effect even when the same kind of content is
        /// already shown.
        /// </summary>
        public void SwitchToActivation(string message = null, bool showState = false)
        {
            this.Dispatcher.Invoke(() => SwitchTo(new ActivateContent(this, message, showState)));
        }

        public void SwitchToError(PackageLicense.UnauthorizedActivationException.ResponseData data)
        {
            this.Dispatcher.Invoke(() => SwitchTo(new UnauthorizedContent(this, data)));
        }

        public void SwitchToOfflineActivation(string url)
        {
            this.Dispatcher.Invoke(() => SwitchTo(new OfflineActivateContent(this, url)));
        }

        public void SwitchToActivated()
        {
            this.Dispatcher.Invoke(() => SwitchTo(new Activated(this)));
        }
    }
}
