/*
 * A Visual Studio tool window that launches PHP profiling runs and lists their results. The pane
 * builds the control in OnCreate from composed services (session service, output pane,
 * launch-profile providers, navigation service) and disposes it on close. The constructor fills
 * the executable list, restores saved sessions from the storage directory, and sets the running
 * flags. Starting a run calls LaunchProfiling with a profile built from the text fields and puts
 * the new session at the top. A thread-pool loop then polls every 500 ms and marshals
 * UpdateCurrentSession to the UI thread until the session stops. IsRunning, IsNotRunning and
 * RunningVisibility are the state the XAML binds to. Launch progress messages reach the output
 * pane through IProgress<string>.
 */
using PHP.Project.Immutable.Profiler;
using Renvilia.VisualStudio.Profiler.Presentation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Input;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Renvilia.VisualStudio.Shell;
using static Renvilia.VisualStudio.Shell.Services;
using Renvilia.VisualStudio.Shell.OutputWindow;
using Renvilia.VisualStudio.Resources;
using Renvilia.VisualStudio.Profiler.ViewWindow;
using System.IO;
using System.Runtime.InteropServices;
using Renvilia.VisualStudio.Features;
using Renvilia.PHP.Nodes.Providers;

namespace Renvilia.VisualStudio.Profiler.ToolWindow
{
    /// <summary>
    /// Interaction logic for ProfilerToolWindow.xaml
    /// </summary>
    [Guid("BE7148D2-11AF-107F-AF5D-FCE1A35FF0C0")]
    public class ProfilerToolWindowPane : ToolWindowPane
    {
        /// <summary>
        /// Gets the control shown in the window.
        /// </summary>
        ProfilerToolWindow Control { get; set; }

        /// <summary>
        /// Forwards unchanged to the base implementation.
        /// </summary>
        public override object Content
        {
            get { return base.Content; }
            set { base.Content = value; }
        }

        /// <summary>
        /// No service provider is passed to the base pane.
        /// </summary>
        public ProfilerToolWindowPane()
            : base(null)
        {
            this.Caption = Resources.Profiler.ProfilerPaneTitle;
        }

        protected override void OnCreate()
        {
            // The same instance is kept in Control so OnClose can dispose it.
            this.Content = this.Control = new ProfilerToolWindow(
                Shell.Services.ComponentModel.GetService<IPhpProfilerSessionService>(),
                OutputPane.ProfilerOutputPane.GetOrCreatePane(),
                Shell.Services.ComponentModel.GetExtensions<IPhpProfilerLaunchProfileProvider>(),
                Shell.Services.ComponentModel.GetService<IPhpProfilerNavigationService>());
            TrackHelpers.TrackFeature(KnownPhpFeatures.Profiler, null);

            base.OnCreate();
        }

        protected override void OnClose()
        {
            // Control is null if the window is closed without OnCreate having run.
            if (Control != null)
                Control.Dispose();

            base.OnClose();
        }
    }

    /// <summary>
    /// Shell window for profiling.
    /// </summary>
    public partial class ProfilerToolWindow : UserControl, IProgress<string>, IDisposable
    {
        #region Properties

        /// <summary>
        /// Php profiler session service.
        /// </summary>
        IPhpProfilerSessionService Session { get; }

        /// <summary>
        /// Output pane associated with this tool window. Cannot be <c>null</c>.
        /// </summary>
        IOutputPane Output { get; }

        /// <summary>
        /// Profile launch configuration providers.
        /// </summary>
        IEnumerable<IPhpProfilerLaunchProfileProvider> LaunchProviders { get; }

        /// <summary>
        /// Provides navigation for edit locations.
        /// </summary>
        IPhpProfilerNavigationService Navigation { get; }

        /// <summary>
        /// Bound to ComboProfiles and rebuilt each time its drop-down opens.
        /// </summary>
        ObservableCollection<PhpProfilerLaunchProfile> Profiles { get; } = new ObservableCollection<PhpProfilerLaunchProfile>();
        /// <summary>
        /// Launched sessions are inserted at index 0; restored ones are appended in name order.
        /// </summary>
        ObservableCollection<SessionModel> Sessions { get; } = new ObservableCollection<SessionModel>();

        /// <summary>
        /// Value indicating whether the window has been disposed.
        /// </summary>
        bool _disposed = false;

        #endregion

        #region Dependency Properties

        /// <summary>
        /// These three mirror one running state and are set together only in UpdateCurrentSession.
        /// </summary>
        private static readonly DependencyProperty RunningVisibilityProperty = DependencyProperty.Register("RunningVisibility", typeof(Visibility), typeof(ProfilerToolWindow));
        private static readonly DependencyProperty IsRunningProperty = DependencyProperty.Register("IsRunning", typeof(bool), typeof(ProfilerToolWindow));
        private static readonly DependencyProperty IsNotRunningProperty = DependencyProperty.Register("IsNotRunning", typeof(bool), typeof(ProfilerToolWindow));

        public Visibility RunningVisibility
        {
            get { return (Visibility)GetValue(RunningVisibilityProperty); }
            set { SetValue(RunningVisibilityProperty, value); }
        }
        public bool IsRunning
        {
            get { return (bool)GetValue(IsRunningProperty); }
            set { SetValue(IsRunningProperty, value); }
        }
        public bool IsNotRunning
        {
            get { return (bool)GetValue(IsNotRunningProperty); }
            set { SetValue(IsNotRunningProperty, value); }
        }

        #endregion

        #region Initialization

        public ProfilerToolWindow(IPhpProfilerSessionService session, IOutputPane output, IEnumerable<IPhpProfilerLaunchProfileProvider> launchProviders, IPhpProfilerNavigationService navigation)
        {
            // Output is not validated here; Report checks it for null before writing.
            if (session == null)
                throw new ArgumentNullException("session");

            this.Session = session;
            this.Output = output;
            this.LaunchProviders = launchProviders ?? throw new ArgumentNullException("launchProviders");
            this.Navigation = navigation ?? throw new ArgumentNullException("navigation");

            // Must run before the assignments below, because the named controls are created by it.
            this.InitializeComponent();

            ComboProfiles.ItemsSource = Profiles;
            this.SessionsControl.ItemsSource = Sessions;

            // Sessions are restored after InitializeComponent because each SessionModel receives
            // SessionsControl.
            this.PopulatePhpExecutables();
            this.RestoreExistingSessions();
            this.UpdateCurrentSession();
        }

        #endregion

        void Output_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Brings the output tool window forward, then activates this window's own pane in it.
            OutputPaneProvider.ShowOutputPane();
            Output.Show();
        }

        /// <summary>
        /// Initializes list of available PHP executables in <see cref="ComboPhpExecutable"/>.
        /// </summary>
        void PopulatePhpExecutables()
        {
            // Only executables whose Exists is true are listed. The same path from two providers
            // is added twice.
            foreach (var provider in Shell.Services.ComponentModel.GetExtensions<IPhpExecutableProvider>())
            {
                foreach (var php in provider.GetExecutables())
                {
                    if (php.Exists)
                    {
                        ComboPhpExecutable.Items.Add(php.ExecutablePath);
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the UI;
        /// </summary>
        void UpdateCurrentSession()
        {
            var current = Session.CurrentSession;

            // No current session counts as not running.
            var run = current != null && current.IsRunning;
            this.IsRunning = run;
            this.IsNotRunning = !run;
            this.RunningVisibility = run ? Visibility.Visible : Visibility.Collapsed;
        }

        void RestoreExistingSessions()
        {
            var list = new List<IPhpProfilerSession>();

            var dir = Session.StorageDirectory;
            // A null or missing storage directory leaves the list empty.
            if (dir != null && System.IO.Directory.Exists(dir))
            {
                foreach (var session_dir in System.IO.Directory.EnumerateDirectories(dir))
                {
                    try
                    {
                        // Each subdirectory is tried as a saved session. An exception is swallowed
                        // so that one unreadable directory does not stop the rest, and null
                        // results are skipped.
                        var session = Session.RestoreSession(session_dir);
                        if (session != null)
                        {
                            list.Add(session);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // sort list by name
            list.Sort((a, b) => a.Name.CompareTo(b.Name));

            // Restored sessions start collapsed; only a freshly launched one is expanded.
            foreach (var session in list)
            {
                Sessions.Add(new SessionModel(session, this.Dispatcher, this.SessionsControl, this) { IsExpanded = false });
            }
        }

        void ComboProfiles_DropDownOpened(object sender, EventArgs e)
        {
            // Collects the profiles seen in this pass, using whatever equality
            // PhpProfilerLaunchProfile defines. Example: the list holds A and B and the providers
            // now return B and C. B is replaced in place, C is appended, and A is removed by the
            // loop below.
            var set = new HashSet<PhpProfilerLaunchProfile>();

            foreach (var provider in LaunchProviders)
            {
                foreach (var profile in provider.GetLaunchProfiles())
                {
                    // A profile already returned by an earlier provider is ignored, so the first
                    // one wins.
                    if (set.Add(profile))
                    {
                        var i = Profiles.IndexOf(profile);
                        if (i >= 0)
                        {
                            // updates if already added on the list
                            Profiles[i] = profile;
                        }
                        else
                        {
                            Profiles.Add(profile);
                        }
                    }
                }
            }

            // remove profiles that no longer exist on the list 
            for (int i = Profiles.Count - 1; i >= 0; i--)
            {
                // Walking backwards keeps RemoveAt from shifting indices that have not been
                // visited yet.
                if (!set.Contains(Profiles[i]))
                {
                    Profiles.RemoveAt(i);
                }
            }
        }

        void ComboProfiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Copies the selected profile into the editable fields. A read-only profile hides the
            // parameter panel.
            if (ComboProfiles.SelectedItem is PhpProfilerLaunchProfile profile)
            {
                ComboPhpExecutable.Text = profile.PhpExecutable;
                TextCWD.Text = profile.WorkingPath;
                TextPhpArguments.Text = profile.PhpArguments;

                PanelParameters.Visibility = profile.IsReadOnly ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        async void LinkStart_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            IPhpProfilerSession session;
            try
            {
                // A fresh GUID names the result container. ConfigureAwait(true) keeps the
                // continuation on the UI thread, which the Sessions changes and dependency
                // properties below require.
                session = await Session.LaunchProfiling(
                    new PhpProfilerLaunchProfile()
                    {
                        IsReadOnly = true,
                        Name = Guid.NewGuid().ToString(), // result container name
                        WorkingPath = TextCWD.Text,
                        PhpExecutable = ComboPhpExecutable.Text,
                        PhpArguments = TextPhpArguments.Text
                    },
                    this).ConfigureAwait(true); // continue on UI thread
            }
            catch (Exception ex)
            {
                // A failed launch is reported and returns before any monitoring is queued.
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Other sessions collapse so that only the new one is expanded. The monitor below is
            // queued even for a null session, and UpdateSession then returns at once.
            if (session != null)
            {
                foreach (var m in Sessions) m.IsExpanded = false;
                Sessions.Insert(0, new SessionModel(session, this.Dispatcher, this.SessionsControl, this) { IsExpanded = true });
            }

            // monitorize for finish
            ThreadPool.QueueUserWorkItem(UpdateSession, session);
        }

        void LinkStop_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Stops the session if there is one, then refreshes the running flags.
            Session.CurrentSession?.Stop();

            UpdateCurrentSession();
        }

        void View_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The clicked element's DataContext is cast directly to RequestModel. A view opens
            // only once the request's cachegrind model is loaded.
            var m = (RequestModel)((FrameworkContentElement)e.Source).DataContext;
            if (m.Model != null)
            {
                ProfilerViewWindowPane.OpenProfilingView(m.Model, m.Title);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and sleeps 500 ms before each check, so the UI is refreshed
        /// at least once after launch. Dispatcher.Invoke blocks until UpdateCurrentSession runs on
        /// the UI thread, and its exceptions are ignored. After Dispose, each iteration stops the
        /// session instead, and the loop ends once IsRunning turns false.
        /// </summary>
        void UpdateSession(object sessionObj)
        {
            var current = sessionObj as IPhpProfilerSession;
            if (current != null)
            {
                do
                {
                    Thread.Sleep(500);

                    if (!_disposed)
                    {
                        try
                        {
                            Dispatcher.Invoke(() => UpdateCurrentSession());
                        }
                        catch { }
                    }
                    else
                    {
                        // force stop the session, this will terminate its threads
                        current.Stop();
                    }

                } while (current.IsRunning);
            }
        }

        /// <summary>
        /// Explicit implementation used as the progress sink passed to LaunchProfiling.
        /// </summary>
        void IProgress<string>.Report(string value)
        {
            if (Output != null)
            {
                Output.WriteLine(value);
            }
        }

        /// <summary>
        /// The wheel is handled here and the offset is moved by the raw delta. Example: a wheel-up
        /// delta of 120 lowers VerticalOffset by 120, so the content scrolls up.
        /// </summary>
        void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;

            var sv = (ScrollViewer)sender;
            sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta);
        }

        /// <summary>
        /// The flag makes the polling loop stop its session instead of touching the UI.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            Session.CurrentSession?.Stop();
        }

        void BrowsePhpExe_Click(object sender, RoutedEventArgs e)
        {
            // The filter only lets a file named php.exe be chosen.
            var d = new System.Windows.Forms.OpenFileDialog()
            {
                AddExtension = true,
                CheckFileExists = true,
                DefaultExt = ".exe",
                Filter = "php.exe|php.exe",
                Multiselect = false,
                InitialDirectory = "c:\\",
                Title = "Browse for php.exe"
            };
            // The dialog is owned by the IDE main window.
            if (d.ShowDialog(MainWinWrapper.DTEWindow) == System.Windows.Forms.DialogResult.OK)
            {
                ComboPhpExecutable.Text = d.FileName;
            }
        }

        void BrowseWorkingDir_Click(object sender, RoutedEventArgs e)
        {
            // The folder browser opens at the current working directory text.
            var d = new System.Windows.Forms.FolderBrowserDialog()
            {
                SelectedPath = TextCWD.Text,
                ShowNewFolderButton = false,
            };
            if (d.ShowDialog(MainWinWrapper.DTEWindow) == System.Windows.Forms.DialogResult.OK)
            {
                TextCWD.Text = d.SelectedPath;
            }
        }

        void UserControl_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;

            // Drags that carry no file list give null and are ignored.
            var data = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (data != null)
            {
                foreach (var file in data)
                {
                    // Each dropped path is opened with its file name minus the extension as title.
                    // For example, results.cachegrind becomes results.
                    if (!string.IsNullOrEmpty(file))
                    {
                        // try to open the file as profiling results or session directory
                        Session.OpenProfilingView(file, System.IO.Path.GetFileNameWithoutExtension(file));
                    }
                }
            }
        }

        void UserControl_DragEnter(object sender, DragEventArgs e)
        {
            // Copy signals that file drops are accepted; anything else is refused.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Deletes the session directory.
        /// </summary>
        void SessionDelete_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The sender may be a content element such as a Hyperlink or an ordinary framework
            // element, so both DataContext sources are tried.
            var model = (sender as System.Windows.FrameworkContentElement)?.DataContext ?? (sender as FrameworkElement)?.DataContext;

            var m = model as SessionModel;
            if (m != null && MessageBox.Show("Delete profiling results '" + m.Title + "'?", "Delete results", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Deletes the session's OutputPath recursively through GuardedOperations.Call,
                // then removes the model from the list.
                GuardedOperations.Call(this, () =>
                {
                    // delete rquest dir
                    System.IO.Directory.Delete(m.Session.OutputPath, true);
                });

                Sessions.Remove(m);
            }
        }
    }
}
