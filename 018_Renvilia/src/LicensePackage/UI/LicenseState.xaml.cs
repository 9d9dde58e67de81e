/*
 * Shows the package's license status by collapsing every status panel and then making one visible,
 * chosen by whether the license is key-activated, its subscription end date, or its trial state.
 * Setting ActivationService starts a refresh through OnPropertyChanged, which calls
 * UpdateLicenseProperties with online activation allowed. That pass may queue a dispatcher
 * callback that renews a key near expiry or requests a trial, then reruns UpdateLicenseProperties
 * with online activation off so it cannot queue again. Dates, remaining days and the icon are
 * dependency properties bound by the XAML, and icon changes are also raised as an event.
 */
namespace Renvilia.LicensePackage.UI
{
    using System;
    using System.Globalization;
    using System.Security.Permissions;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using Renvilia.VisualStudio.Licensing;
    using Renvilia.VisualStudio.Resources;
    using static Renvilia.VisualStudio.Shell.Services;
    partial class LicenseState : UserControl, IAboutDialogContent, IAboutDialogAction
    {
        public string BuyUrl
        {
            get => (string)GetValue(BuyUrlProperty);
            set => SetValue(BuyUrlProperty, value);
        }

        public int TrialDaysRemain
        {
            get => (int)GetValue(TrialDaysRemainProperty);
            set => SetValue(TrialDaysRemainProperty, value);
        }

        public LicenseIcon LicenseIcon
        {
            get => (LicenseIcon)GetValue(LicenseIconProperty);
            set => SetValue(LicenseIconProperty, value);
        }

        /// <summary>
        /// Occurs when LicenseIcon property has changed its value.
        /// </summary>
        public event EventHandler LicenseIconChanged;

        /// <summary>
        /// Registered as the change callback in LicenseIconProperty's metadata; it forwards WPF's
        /// notification to the instance event and ignores objects of any other type.
        /// </summary>
        internal static void OnLicenseIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is LicenseState instance)
            {
                instance.LicenseIconChanged?.Invoke(instance, EventArgs.Empty);
            }
        }

        public string ExpirationDate
        {
            get => (string)GetValue(ExpirationDateProperty);
            set => SetValue(ExpirationDateProperty, value);
        }

        public string FallbackDate
        {
            get => (string)GetValue(FallbackDateProperty);
            set => SetValue(FallbackDateProperty, value);
        }

        public IActivationService ActivationService
        {
            get => (IActivationService)GetValue(ActivationServiceProperty);
            set => SetValue(ActivationServiceProperty, value);
        }

        /// <summary>
        /// Both accessors yield null while no service is set, which is how OnPropertyChanged skips
        /// the refresh.
        /// </summary>
        PackageInfo PackageInfo => ActivationService?.PackageInfo;

        PackageLicense PackageLicense => PackageInfo?.PackageLicense;

        /// <summary>
        /// A key-activated license, or any trial state other than TrialExpired, gets the welcome
        /// title; only an expired trial without a key gets the expired title.
        /// </summary>
        public string Title => (PackageLicense.IsKeyActivated() || PackageLicense.TrialLicenseState != TrialState.TrialExpired)
            ? Licensing.WelcomeTitle
            : Licensing.TrialExpiredTitle;

        /// <summary>
        /// Long date pattern without the weekday, e.g. "dddd, MMMM d, yyyy" becomes "MMMM d, yyyy";
        /// the three replacements cover the weekday followed by a comma, followed by a space, or
        /// preceded by a comma.
        /// </summary>
        static string LongDateFormatString => CultureInfo.CurrentCulture.DateTimeFormat.LongDatePattern.Replace("dddd, ", "").Replace("dddd ", "").Replace(",dddd", "");

        public string ActionTitle => null;

        /// <summary>
        /// The XAML binds to this control's own properties; the null-license update must follow
        /// InitializeComponent because it touches the named panels, and it leaves every panel
        /// collapsed with the icon None.
        /// </summary>
        public LicenseState()
        {
            DataContext = this;
            InitializeComponent();
            UpdateLicenseProperties(null, false);
        }

        public LicenseState(IActivationService service)
            : this()
        {
            // Assigning the dependency property triggers OnPropertyChanged, which performs the
            // real refresh.
            ActivationService = service ?? throw new ArgumentNullException(nameof(service));
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // Only a change of the service starts a refresh, and only once it exposes a license;
            // this is the one caller that allows online activation.
            if (e.Property == ActivationServiceProperty && PackageLicense != null)
                UpdateLicenseProperties(PackageLicense, tryOnlineActivation: true);

            base.OnPropertyChanged(e);
        }

        /// <summary>
        /// Reprocesses the stored key on a worker thread and reports any exception as false. When
        /// started from the dispatcher callback, the code after the await resumes on the UI thread,
        /// where hiding the panel is allowed.
        /// </summary>
        async Task<bool> TryUpdateLicense(PackageLicense license)
        {
            bool updateSuccess = await Task.Run(() =>
            {
                try
                {
                    if (license.ProcessActivationKey(license.LicenseKey))
                    {
                        // Listeners hear about a change only when the key was processed
                        // successfully.
                        LicensingService.Instance.InvokeLicenseChanged();
                        return true;
                    }
                }
                catch { }

                return false;
            });

            UpdatingLicensePanel.Visibility = Visibility.Collapsed;

            return updateSuccess;
        }

        /// <summary>
        /// When tryOnlineActivation is true this may queue an async attempt that calls back here
        /// with false, so each attempt refreshes at most once more.
        /// </summary>
        void UpdateLicenseProperties(PackageLicense license, bool tryOnlineActivation)
        {
            /// hide all panels
            QueryingTrialPanel.Visibility =
                PendingTrialPanel.Visibility =
                LicenseExpiredPanel.Visibility =
                LicenseValidPanel.Visibility =
                TrialExpiredPanel.Visibility =
                NoLicensePanel.Visibility =
                TrialQueryErrorPanel.Visibility =
                UpdatingLicensePanel.Visibility = Visibility.Collapsed;

            BuyUrl = license?.BuyUrl;

            if (license == null)
            {
                LicenseIcon = LicenseIcon.None;
            }
            else if (license.IsKeyActivated())
            {
                // Key-activated: Unlocked when the license is enabled, otherwise Alert; if
                // SubscriptionValidTo has no value, every panel stays collapsed.
                LicenseIcon = license.LicenseEnabled() ? LicenseIcon.Unlocked : LicenseIcon.Alert;

                if (license.SubscriptionValidTo is DateTime validTo)
                {
                    // An unparsable fallback string shows the subscription end date instead.
                    bool validFallbackDate = DateTime.TryParse(license.FallbackDate, out var fallbackDate);
                    FallbackDate = (validFallbackDate ? fallbackDate : validTo).ToString(LongDateFormatString);

                    ExpirationDate = validTo.ToString(LongDateFormatString, CultureInfo.CurrentCulture);
                    // Compared against UtcNow; an end date equal to now still counts as valid.
                    if (validTo >= DateTime.UtcNow)
                    {
                        LicenseValidPanel.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        LicenseExpiredPanel.Visibility = Visibility.Visible;
                    }

                    // Fewer than 7 days left qualifies, including an already-expired subscription
                    // whose difference is negative; e.g. 3.5 days qualifies, 7.0 does not.
                    // BeginInvoke defers the attempt until this pass has finished.
                    if ((validTo - DateTime.UtcNow).TotalDays < 7 && tryOnlineActivation && !string.IsNullOrEmpty(license.LicenseKey))
                    {
                        Dispatcher.BeginInvoke(new Action(async () =>
                        {
                            if (await TryUpdateLicense(license))
                            {
                                // Refreshing with false keeps a success from queuing another
                                // renewal; on failure the panels keep their current state.
                                UpdateLicenseProperties(license, false);
                            }
                        }));
                    }

                }
            }
            else
            {
                switch (license.TrialLicenseState)
                {
                    case TrialState.Valid:
                        TrialDaysRemain = license.TrialDaysRemain;
                        PendingTrialPanel.Visibility = Visibility.Visible;
                        LicenseIcon = LicenseIcon.Trial;
                        break;

                    case TrialState.TrialExpired:
                        TrialExpiredPanel.Visibility = Visibility.Visible;
                        ExpirationDate = license.TrialValidTo.ToString(LongDateFormatString, CultureInfo.CurrentCulture);
                        LicenseIcon = LicenseIcon.Alert;
                        break;

                    // Because of the when guard, a not-yet-queried trial during a pass without
                    // online activation falls to the default branch and shows the no-license
                    // panel.
                    case TrialState.TrialNotQueried when tryOnlineActivation:
                        LicenseIcon = LicenseIcon.None;
                        QueryingTrialPanel.Visibility = Visibility.Visible;
                        this.Dispatcher.BeginInvoke(new Action(async () =>
                        {
                            // Success redraws from the now-queried license; failure swaps the
                            // querying panel for the error panel.
                            if (await ActivationService.ActivateTrial())
                            {
                                UpdateLicenseProperties(license, false);
                                return;
                            }
                            else
                            {
                                QueryingTrialPanel.Visibility = Visibility.Collapsed;
                                TrialQueryErrorPanel.Visibility = Visibility.Visible;
                                LicenseIcon = LicenseIcon.Trial;
                            }
                        }));
                        break;

                    // Any other trial state, plus TrialNotQueried when online activation is off.
                    default:
                        LicenseIcon = LicenseIcon.Locked;
                        NoLicensePanel.Visibility = Visibility.Visible;
                        break;
                }
            }
        }

        void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            ActivationService.Hyperlink_RequestNavigate(sender, e);
        }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        void OpenFeedback(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Marking the event handled stops the hyperlink's own navigation, so only the feedback
            // dialog opens.
            e.Handled = true;
            IFeedbackService.ShowFeedbackDialog();
        }

        /// <summary>
        /// Returns an already completed task; this content performs no action.
        /// </summary>
        public Task DoActionAsync() => Task.Delay(0);

        void OpenFeaturesUsed(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            ActivationService.SwitchToFeaturesUsed();
        }

        void OpenQueryTrialOffline(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // The offline view receives the URL the license builds for querying a trial.
            ActivationService.SwitchToOfflineActivation(PackageLicense.QueryTrialOfflineUrl());
        }

        /// <summary>
        /// Registered without metadata, so these properties start at type defaults: 0 for the int
        /// and null for the strings and the service.
        /// </summary>
        static readonly DependencyProperty TrialDaysRemainProperty = DependencyProperty.Register(
            "TrialDaysRemain",
            typeof(int),
            typeof(LicenseState));

        static readonly DependencyProperty ExpirationDateProperty = DependencyProperty.Register(
            "ExpirationDate",
            typeof(string),
            typeof(LicenseState));

        static readonly DependencyProperty FallbackDateProperty = DependencyProperty.Register(
            "FallbackDate",
            typeof(string),
            typeof(LicenseState));

        static readonly DependencyProperty BuyUrlProperty = DependencyProperty.Register(
            "BuyUrl",
            typeof(string),
            typeof(LicenseState));

        /// <summary>
        /// The only public registration, and the only one carrying a change callback.
        /// </summary>
        public static readonly DependencyProperty LicenseIconProperty = DependencyProperty.Register(
            "LicenseIcon",
            typeof(LicenseIcon),
            typeof(LicenseState),
            new PropertyMetadata(OnLicenseIconChanged));

        static readonly DependencyProperty ActivationServiceProperty = DependencyProperty.Register(
            "ActivationService",
            typeof(IActivationService),
            typeof(LicenseState));

    }
}
