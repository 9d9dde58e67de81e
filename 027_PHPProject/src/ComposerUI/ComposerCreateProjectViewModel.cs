/*
 * Backs the create-project dialog by loading a Composer package repository, searching it as the
 * user types, and queuing a create-project command for the chosen package. Assigning
 * ComposerController starts the first load and subscribes to the controller's refresh event. Both
 * a finished load and a finished refresh restart a one-shot 300 ms timer, so a burst of keystrokes
 * becomes a single search. The timer callback runs off the UI thread: it queries the repository
 * and then hands the result to the dispatcher, which publishes it only if the filter text has not
 * changed in the meantime. Loading, filtering and result state are exposed as visibility and state
 * properties that raise change notifications for the bound view.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Renvilia.PHP.Composer;
using Renvilia.PHP.Composer.Commands;
using Renvilia.PHP.Composer.Repositories;

namespace PHP.Project.ComposerUI
{
    /// <summary>
    /// Property setters can run on the dispatcher or on the timer's thread-pool thread, so
    /// notifications may be raised from either.
    /// </summary>
    internal class ComposerCreateProjectViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        #region Commands

        /// <summary>
        /// These routed commands are handled in the window's code-behind, which forwards them to
        /// Install, OpenHomepage and RefreshRepository.
        /// </summary>
        public static readonly ICommand InstallCommand = new RoutedCommand();
        public static readonly ICommand OpenHomepageCommand = new RoutedCommand();
        public static readonly ICommand RefreshCatalogCommand = new RoutedCommand();

        #endregion

        private IComposerController _composerController;

        public ComposerCreateProjectViewModel(ComposerOutputViewModel executeViewModel, string targetPath, Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            _targetPath = targetPath;
            _executeViewModel = executeViewModel;

            // The timer is created stopped, with infinite due time and period. StartFilter arms it
            // for one shot, and its callback runs on a thread-pool thread, not on the dispatcher.
            _filterTimer = new System.Threading.Timer(FilterTimer_Elapsed, null, Timeout.Infinite, Timeout.Infinite);
        }

        #region INotifyPropertyChanged implementation

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The compiler fills propertyName with the calling member's name, so setters can call this
        /// without arguments. The handler is copied to a local so that an unsubscribe between the
        /// null check and the call cannot leave a null delegate to invoke.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region ComposerController

        public IComposerController ComposerController
        {
            get { return _composerController; }
            // The old controller is unhooked before the swap so it can no longer restart
            // filtering. A non-null new value starts a repository load at once; null, as passed by
            // the window's Dispose, only detaches.
            set
            {
                if (_composerController != null)
                {
                    _composerController.FinishedRefresh -= ComposerController_FinishedRefresh;
                }

                _composerController = value;
                OnPropertyChanged();

                if (_composerController != null)
                {
                    LoadRepository();
                    _composerController.FinishedRefresh += ComposerController_FinishedRefresh;
                }
            }
        }

        /// <summary>
        /// Each finished refresh re-arms the debounce timer, so the current filter text is searched
        /// again against the refreshed data.
        /// </summary>
        private void ComposerController_FinishedRefresh(object sender, EventArgs e)
        {
            // refresh package list
            StartFilter();
        }

        public ComposerOutputViewModel ExecuteViewModel
        {
            get { return _executeViewModel; }
        }

        #endregion

        #region CatalogControl

        private bool _isFiltering;
        private bool _isLoadingRepository;

        /// <summary>
        /// This also raises CanRefreshRepository, because that value is derived from this one.
        /// </summary>
        public bool IsLoadingRepository
        {
            get { return _isLoadingRepository; }
            private set
            {
                _isLoadingRepository = value;
                OnPropertyChanged();
                OnPropertyChanged("CanRefreshRepository");
            }
        }

        /// <summary>
        /// The window uses this as the CanExecute result for RefreshCatalogCommand, so refresh is
        /// disabled while a load is running.
        /// </summary>
        public bool CanRefreshRepository
        {
            get { return !IsLoadingRepository; }
        }

        private bool _isRepositoryEmpty;

        public bool IsRepositoryEmpty
        {
            get { return _isRepositoryEmpty; }
            private set
            {
                _isRepositoryEmpty = value;
                OnPropertyChanged();
            }
        }

        public string LoadingRepositoryMessage
        {
            get { return _repositoryLoadingMessage; }
            private set
            {
                _repositoryLoadingMessage = value;
                OnPropertyChanged();
            }
        }

        public string LoadingRepositoryProgressMessage
        {
            get { return _catalogLoadingProgressMessage; }
            private set
            {
                _catalogLoadingProgressMessage = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// This also raises FilterControlsVisibility, because that property is computed from this
        /// value.
        /// </summary>
        public Visibility LoadingRepositoryControlVisibility
        {
            get { return _loadingRepositoryControlVisibility; }
            set
            {
                _loadingRepositoryControlVisibility = value;
                OnPropertyChanged();
                OnPropertyChanged("FilterControlsVisibility");
            }
        }

        private Visibility _catalogRepositoryVisibility = Visibility.Collapsed;
        private string _repositoryLoadingMessage = string.Empty;
        private string _catalogLoadingProgressMessage = string.Empty;
        private Visibility _loadingRepositoryControlVisibility = Visibility.Collapsed;

        public Visibility FilteredRepositoryListVisibility
        {
            get { return _filteredRepositoryListVisibility; }
            set
            {
                _filteredRepositoryListVisibility = value;
                OnPropertyChanged();
            }
        }
        private Visibility _filteredRepositoryListVisibility;

        /// <summary>
        /// Runs on the UI thread. It hides the list, shows the loading panel, and routes the
        /// controller's log events into the output view model while the repository is fetched, then
        /// restores the panels. Because it is async void, a rethrown critical exception goes to the
        /// dispatcher rather than to a caller.
        /// </summary>
        private async void LoadRepository(bool forceRefresh)
        {
            IsLoadingRepository = true;
            FilteredRepositoryListVisibility = Visibility.Collapsed;
            RepositoryControlVisibility = Visibility.Collapsed;

            LoadingRepositoryControlVisibility = Visibility.Visible;
            LoadingRepositoryMessage = Resources.ComposerRepositoryLoading;

            // The controller is captured in a local so the same instance is unsubscribed in
            // finally, even if ComposerController is replaced during the await.
            var commander = _composerController;
            commander.ErrorLogged += _executeViewModel.commander_ErrorLogged;
            commander.ExceptionLogged += _executeViewModel.commander_ExceptionLogged;
            commander.OutputLogged += _executeViewModel.commander_OutputLogged;
            // This is switched to false for the fetch and back to true in finally, whatever the
            // outcome.
            _executeViewModel.SetCancellableSafe(false);

            // When Composer could not run, filtering is skipped at the end. Otherwise the timer
            // callback would find _repository null and overwrite the PhpNotFound message with
            // RefreshFailed.
            var phpNotFound = false;
            try
            {
                using (var executor = commander.CreateComposerCommander())
                {
                    _repository = await executor.GetRepositoryAsync();

                }
                IsRepositoryEmpty = false;
            }
            catch (ComposerCouldNotExecuteException)
            {
                // PHP was not found, most likely
                LastMessage = LastMessageProvider.PhpNotFound;
                phpNotFound = true;
            }
            catch (Exception ex)
            {
                // Exceptions that signal a broken process propagate. Anything else becomes a
                // RefreshFailed message, with the repository marked empty.
                if (IsCriticalException(ex))
                    throw;

                LastMessage = LastMessageProvider.RefreshFailed;
                IsRepositoryEmpty = true;
            }
            finally
            {
                IsLoadingRepository = false;
                commander.ErrorLogged -= _executeViewModel.commander_ErrorLogged;
                commander.ExceptionLogged -= _executeViewModel.commander_ExceptionLogged;
                commander.OutputLogged -= _executeViewModel.commander_OutputLogged;

                _executeViewModel.SetCancellableSafe(true);
            }

            // After success or any handled failure, the loading panel is hidden and the list area
            // shown. Only a rethrown critical exception skips these lines.
            LoadingRepositoryControlVisibility = Visibility.Collapsed;
            FilteredRepositoryListVisibility = Visibility.Visible;

            if (!phpNotFound)
                StartFilter();
        }

        /// <summary>
        /// Returns true for exception types that indicate the process state can't be relied on; the
        /// catch blocks rethrow these instead of reporting a failed refresh.
        /// </summary>
        private static bool IsCriticalException(Exception ex)
        {
            return ex is StackOverflowException
                   || ex is OutOfMemoryException
                   || ex is System.Threading.ThreadAbortException
                   || ex is AccessViolationException;
        }


        /// <summary>
        /// Called by the ComposerController setter; RefreshRepository is the command-driven entry
        /// into the same loader.
        /// </summary>
        public void LoadRepository()
        {
            LoadRepository(false);
        }

        public void RefreshRepository()
        {
            LoadRepository(true);
        }

        public Visibility RepositoryControlVisibility
        {
            get { return _catalogRepositoryVisibility; }
            set { _catalogRepositoryVisibility = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The values are returned by PackageFilterState, which checks them in a fixed order of
        /// precedence.
        /// </summary>
        internal enum FilterState
        {
            NoFilterText,
            Filtering,
            ResultsAvailable,
            NoResults
        }

        /// <summary>
        /// A running search wins first, then empty text, then an empty result. Example: FilterText
        /// "log", IsFiltering false and no filtered items gives NoResults.
        /// </summary>
        public FilterState PackageFilterState
        {
            get
            {
                if (IsFiltering) return FilterState.Filtering;
                if (String.IsNullOrEmpty(FilterText)) return FilterState.NoFilterText;
                if (!FilteredPackages.Any()) return FilterState.NoResults;
                return FilterState.ResultsAvailable;
            }
        }

        /// <summary>
        /// This also raises PackageFilterState, because the first check there reads this flag.
        /// </summary>
        private bool IsFiltering
        {
            get
            {
                return this._isFiltering;
            }
            set
            {
                this._isFiltering = value;
                OnPropertyChanged();
                OnPropertyChanged("PackageFilterState");
            }
        }

        private PackageViewModelVirtualizingCollection _filteredPackages;
        /// <summary>
        /// The lock guards only reads and writes of the collection reference, not the collection's
        /// contents.
        /// </summary>
        private readonly object _filteredPackagesLock = new object();

        public PackageViewModelVirtualizingCollection FilteredPackages
        {
            get
            {
                lock (_filteredPackagesLock)
                {
                    return _filteredPackages;
                }
            }
            set
            {
                lock (_filteredPackagesLock)
                {
                    _filteredPackages = value;
                }
                OnPropertyChanged("PackageFilterState");
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The debounce timer is re-armed only when the text differs from the last published filter
        /// (_currentFilter), and filtering is marked active only for non-blank text. Example: with
        /// results for "mono" published, typing "monol" restarts the search.
        /// </summary>
        public string FilterText
        {
            get
            {
                return this._filterText;
            }
            set
            {
                this._filterText = value;
                if (_currentFilter != this._filterText)
                {
                    StartFilter();
                    IsFiltering = !string.IsNullOrWhiteSpace(_filterText);
                }
                OnPropertyChanged();
                OnPropertyChanged("PackageFilterState");
            }
        }


        /// <summary>
        /// Change resets the one-shot due time, so each call within 300 ms postpones the search
        /// again; the infinite period keeps it from repeating.
        /// </summary>
        private void StartFilter()
        {
            _filterTimer.Change(300, Timeout.Infinite); // 300 miliseconds
        }

        /// <summary>
        /// Runs on a thread-pool thread. It snapshots the filter text, queries the repository with
        /// the trimmed text, builds the view collection, and marshals publication to the
        /// dispatcher.
        /// </summary>
        private async void FilterTimer_Elapsed(object state)
        {
            if (this._repository == null)
            {
                LastMessage = LastMessageProvider.RefreshFailed;
                return;
            }

            // The text is read once so that later comparisons can detect anything typed during the
            // awaits.
            var filterText = this._filterText;
            var filter = filterText.Trim();

            IPackagesProvider packages = null;
            // Empty text skips the query, so packages stays null and the method returns without
            // touching the list or IsFiltering.
            if (!string.IsNullOrEmpty(this._filterText))
            {
                try
                {
                    packages = await _repository.GetPackageInfosAsync(filter);
                }
                catch (Exception ex)
                {
                    LastMessage = LastMessageProvider.RefreshFailed;

                    if (IsCriticalException(ex))
                        throw;

                    // After a non-critical failure the timer is re-armed. The search then retries
                    // every 300 ms with the current text until a query succeeds.
                    StartFilter();

                    return;
                }
            }

            if (packages == null)
                return;

            // The root package is passed to the collection when a controller is present; otherwise
            // null is passed.
            var commander = this._composerController;
            var rootPackage = commander != null ? commander.RootPackage : null;
            var catalogItems = new PackageViewModelVirtualizingCollection(packages, rootPackage);

            // continue only if the filter value is the same
            if (filterText != this._filterText)
                return;

            // The stale-text check is repeated inside the dispatcher callback, because the text
            // can change between queuing and running. Only there are FilteredPackages and
            // _currentFilter updated together.
            await _dispatcher.BeginInvoke(new Action(() =>
            {
                // continue only if the filter value is the same
                if (filterText != this._filterText)
                    return;

                this.FilteredPackages = catalogItems;
                // Recording the published text lets the FilterText setter skip a restart when the
                // same text is set again.
                this._currentFilter = filterText;

                // The first hit has its full metadata loaded in the background; a failure there is
                // only logged.
                var package = FilteredPackages.FirstOrDefault();
                if (package != null)
                {
                    // load 'description', 'full versions', ...
                    SelectFullPackageAsync(package.Name)
                        .ContinueWith(t =>
                        {
                            var ex = t.Exception;
                            if (ex != null)
                                Renvilia.VisualStudio.Shell.Services.IFeedbackService.LogEntry(true, "SelectFullPackageAsync", ex.ToString() + ex.StackTrace);
                        });
                }

                this.LastMessage = LastMessageProvider.Empty;

                this.RepositoryControlVisibility = Visibility.Visible;
            }));

            // This is cleared after the dispatcher work completes, even when the inner check
            // dropped stale results.
            IsFiltering = false;
        }

        private LastMessageProvider _lastMessage;
        public LastMessageProvider LastMessage
        {
            get
            {
                return this._lastMessage;
            }
            set
            {
                this._lastMessage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The filter controls are shown exactly when the loading panel is not Visible; both
        /// Collapsed and Hidden count as not visible.
        /// </summary>
        public Visibility FilterControlsVisibility
        {
            get
            {
                if (this.LoadingRepositoryControlVisibility != Visibility.Visible)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        #endregion

        #region InstallOptions

        private PackageViewModel _selectedPackage;
        private PackageViewModel _selectedFullPackage;

        /// <summary>
        /// These are the values of SelectedDependencyTypeIndex; only IndexGlobal is read here, by
        /// GlobalWarningVisibility.
        /// </summary>
        internal enum Indices
        {
            IndexStandard = 0,
            IndexDev = 1,
            IndexOptional = 2,
            IndexGlobal = 3,
        }

        /// <summary>
        /// This also raises GlobalWarningVisibility, because that value is derived from this index.
        /// </summary>
        public int SelectedDependencyTypeIndex
        {
            get { return _selectedDependencyTypeIndex; }

            set
            {
                _selectedDependencyTypeIndex = value;
                OnPropertyChanged();
                OnPropertyChanged("GlobalWarningVisibility");
            }
        }

        /// <summary>
        /// Install uses this value only when it is a SemverVersion; any other value, including
        /// null, installs with an empty version.
        /// </summary>
        public object SelectedVersion
        {
            get { return _selectedVersion; }
            set
            {
                _selectedVersion = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Example: index 3 (IndexGlobal) gives Visible, while 0, 1 or 2 give Collapsed.
        /// </summary>
        public Visibility GlobalWarningVisibility
        {
            get
            {
                if ((int)Indices.IndexGlobal != SelectedDependencyTypeIndex)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        private IRepository _repository;
        private int _selectedDependencyTypeIndex;
        private readonly System.Threading.Timer _filterTimer;
        private object _selectedVersion;
        private readonly Dispatcher _dispatcher;
        private readonly ComposerOutputViewModel _executeViewModel;
        private readonly string _targetPath;
        /// <summary>
        /// Holds the filter text whose results are currently published in FilteredPackages.
        /// </summary>
        private string _currentFilter = string.Empty;
        private string _filterText = string.Empty;

        /// <summary>
        /// The only requirement is a non-null package.
        /// </summary>
        internal bool CanInstall(PackageViewModel package)
        {
            return package != null;
        }

        /// <summary>
        /// Closes the dialog through CloseAction first, so CloseAction must already be set. It then
        /// queues create-project for the package; an empty name queues nothing. Example: Arguments
        /// "--prefer-dist" with a SemverVersion selected passes the name, that version's text, the
        /// target path and "--prefer-dist --no-interaction". The --no-interaction flag keeps
        /// Composer from waiting for input.
        /// </summary>
        internal void Install(PackageViewModel package)
        {
            this.CloseAction();
            if (!string.IsNullOrEmpty(package.Name))
            {
                var version = this.SelectedVersion is SemverVersion ? this.SelectedVersion.ToString() : string.Empty;

                _executeViewModel.QueueCommand(ComposerArgumentBuilder.GetCreateProjectArguments(package.Name, version, _targetPath, Arguments + " --no-interaction"));
            }
        }

        public Action CloseAction { get; set; }

        internal bool CanOpenHomepage(string homepage)
        {
            return !string.IsNullOrEmpty(homepage);
        }

        /// <summary>
        /// Only absolute http or https URIs are passed to Process.Start; any other value is ignored
        /// without a message.
        /// </summary>
        internal void OpenHomepage(string homepage)
        {
            Uri uri;
            if (!string.IsNullOrEmpty(homepage)
                && Uri.TryCreate(homepage, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                Process.Start(uri.AbsoluteUri);
            }
        }

        private string _arguments = string.Empty;
        private bool _saveToPackageJson = true;

        public string Arguments
        {
            get
            {
                return this._arguments;
            }
            set
            {
                this._arguments = value;
                OnPropertyChanged();
            }
        }

        public bool SaveToPackageJson
        {
            get
            {
                return _saveToPackageJson;
            }
            set
            {
                _saveToPackageJson = value;
                OnPropertyChanged();
            }
        }

        public PackageViewModel SelectedPackage
        {
            get
            {
                return _selectedPackage;
            }
            set
            {
                this._selectedPackage = value;
                OnPropertyChanged();
            }
        }

        public PackageViewModel SelectedFullPackage
        {
            get { return _selectedFullPackage; }

            set
            {
                _selectedFullPackage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Depends on _repository having been set by a successful load.
        /// </summary>
        internal async Task<IPackage> GetFullPackageAsync(string name)
        {
            return await _repository.GetPackageAsync(name);
        }

        /// <summary>
        /// Wraps the fetched metadata in a read-only view model; a null result leaves the previous
        /// SelectedFullPackage in place. Both the filter callback and the window's selection
        /// handler call this, so whichever call finishes last sets the property.
        /// </summary>
        internal async Task SelectFullPackageAsync(string name)
        {
            var metadata = await GetFullPackageAsync(name);
            if (metadata != null)
            {
                this.SelectedFullPackage = new ReadOnlyPackageViewModel(metadata, (metadata as IPackageMetadata), null);
            }
        }

        #endregion
    }
}
