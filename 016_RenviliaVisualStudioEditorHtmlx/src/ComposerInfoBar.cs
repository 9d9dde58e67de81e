/*
 * Shows a bar in the text view that offers to install a module through the project's composer
 * service while none of the project's frameworks match the supplied selector. The constructor
 * subscribes to the project's framework collection and starts the bar hidden. Visibility is
 * decided in DelayChangeVisibility, which evaluates Enabled on a timer thread after one second and
 * posts Show or Hide to the UI thread. The install, don't-show-again and close handlers change the
 * bar directly, and the don't-show-again choice is kept as a per-user registry value that Enabled
 * reads.
 */
namespace Renvilia.VisualStudio.Editor.Htmlx
{
    using System;
    using System.Linq;
    using System.Resources;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using Renvilia.PHP.Nodes.Frameworks;
    using Renvilia.PHP.Nodes.Project;
    using Renvilia.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Text.Editor;
    using global::PHP.Project.Immutable;
    using global::PHP.VisualStudio.Language.Nodes.Project;
    using Registry = Renvilia.VisualStudio.Shell.Registry;

    public partial class ComposerInfoBar : ContentControl, IWpfTextViewMargin
    {
        const string SmartyMarginMessage = "MarginMessage";
        const string SmartyMarginInstall = "MarginInstall";
        const string SmartyMarginDelimiter = "MarginDelimiter";
        const string SmartyMarginDontShowAgain = "MarginDontShowAgain";

        /// <summary>
        /// Heights are applied both to this control and to its DockPanel content; zero collapses
        /// the bar.
        /// </summary>
        const int MarginHeightShow = 26;
        const int MarginHeightHide = 0;
        const int GeneralPadding = 5;
        const int CloseButtonMargin = 3;
        const int ControlTimeout = 1000;
        /// <summary>
        /// These are the values stored under the registry key: 1 records don't-show-again, and 0 is
        /// the default passed to the read. NegativeValue is also the reported margin size.
        /// </summary>
        const int PositiveValue = 1;
        const int NegativeValue = 0;

        readonly IProject _project;
        readonly ResourceManager _resourceManager;
        readonly string _composerName;
        readonly string _registerKey;
        readonly ICommonProjectContainer _completeProject;
        Timer _timer;
        readonly Func<IPhpFramework, bool> _frameworkSelector;

        Hyperlink _install;
        Cursor _cursor;
        /// <summary>
        /// Set as a side effect each time Enabled reads the registry.
        /// </summary>
        bool SmartyMarginRegistryExists;
        bool _hasFramework;

        new DockPanel Content => base.Content as DockPanel;

        /// <summary>
        /// Creates information bar and specified its behavior.
        /// </summary>
        /// <param name="project">The project for which bar is created.</param>
        /// <param name="resource">Localization of information bar.</param>
        /// <param name="composer">Module for installation.</param>
        /// <param name="registerKey">Used for storing that user has clicked "Do not show again".</param>
        /// <param name="frameworkSelector">Function for detecting specific framework.</param>
        public ComposerInfoBar(IProject project, ResourceManager resource, string composer,
            string registerKey, Func<IPhpFramework, bool> frameworkSelector)
        {
            _project = project;
            _frameworkSelector = frameworkSelector;
            _completeProject = project as ICommonProjectContainer;
            _resourceManager = resource;
            _composerName = composer;
            _registerKey = registerKey;
            base.Content = ConstructContent();

            // The handler subscribed here is removed in Dispose. The initial match result seeds
            // _hasFramework so that Enabled is correct before any change event arrives.
            var frameworks = _project.Frameworks;
            frameworks.CollectionChanged += Frameworks_CollectionChanged;
            _hasFramework = frameworks.Any(_frameworkSelector);

            // Starts collapsed; the first real decision is made by the timer one second later.
            Hide();
            DelayChangeVisibility();
        }

        /// <summary>
        /// Because info bar should be visible only in specific cases, here we set if information bar should be showed.
        /// </summary>
        public bool Enabled => !_hasFramework &&
                               (_completeProject == null || !_completeProject.IsLoadPending) &&
                                (Registry.GetUserValue(_registerKey, NegativeValue, out SmartyMarginRegistryExists) != PositiveValue || !SmartyMarginRegistryExists);

        #region IWpfTextViewMargin Implementation

        /// <summary>
        /// Specific size of info bar.
        /// </summary>
        public double MarginSize => NegativeValue;

        /// <summary>
        /// FrameworkElement of info bar.
        /// </summary>
        public FrameworkElement VisualElement => this;

        public void Dispose()
        {
            _project.Frameworks.CollectionChanged -= Frameworks_CollectionChanged;
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>
        /// Returns itself for any margin name.
        /// </summary>
        public ITextViewMargin GetTextViewMargin(string marginName)
        {
            return this;
        }
        #endregion

        private void Show()
        {
            // Re-enables the link disabled in Install_Click and restores the cursor saved there.
            Height = Content.Height = MarginHeightShow;
            _install.IsEnabled = true;
            Content.Cursor = _cursor;
        }

        private void Hide()
        {
            // Content is an as-cast of base.Content and may be null, so it is checked here.
            if (Content != null)
            {
                Content.Height = MarginHeightHide;
            }
            Height = MarginHeightHide;
        }

        private void DelayChangeVisibility()
        {
            // The timer is due after ControlTimeout (1000 ms) and has an infinite period, so the
            // callback runs once on a thread-pool thread. Enabled, including its registry read, is
            // evaluated there, and only Show or Hide is posted to the UI thread without being
            // awaited.
            _timer = new Timer(async _ =>
                  {

                      if (Enabled)
                      {
                          _ = ShellUtils.GetUIThread().InvokeAsync(Show);

                          Services.Telemetry.TrackEvent("Smarty.MarginEnabled");

                      }
                      else
                      {
                          _ = ShellUtils.GetUIThread().InvokeAsync(Hide);
                      }
                  }, null, ControlTimeout, Timeout.Infinite);
        }

        private void Frameworks_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Senders that are not lists leave _hasFramework unchanged. A new check is scheduled
            // only when the match result flips; for example, when a matching framework appears,
            // Enabled becomes false and the bar hides.
            if (sender is System.Collections.Generic.IList<IPhpFramework> source)
            {
                bool newValue = source.Any(_frameworkSelector);

                if (newValue != _hasFramework)
                {
                    _hasFramework = newValue;
                    DelayChangeVisibility();
                }
            }
        }

        private void _textBlock_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            DelayChangeVisibility();
        }

        private void Install_Click(object sender, RoutedEventArgs e)
        {
            // The install task is started but not awaited. The link is disabled and a wait cursor
            // is shown, and the previous cursor is kept so that Show can restore it.
            _project.GetService<IComposerEnabledProject>().InstallModuleAsync(_composerName);
            _install.IsEnabled = false;
            _cursor = Content.Cursor;
            Content.Cursor = Cursors.Wait;
            Services.Telemetry.TrackEvent("Smarty.Install");
        }

        private void DontShowAgain_Click(object sender, RoutedEventArgs e)
        {
            // Writing 1 makes Enabled false for this key in every later check.
            Registry.SetUserValue<int>(_registerKey, PositiveValue);
            Hide();
            Services.Telemetry.TrackEvent("Smarty.DontShowAgain");
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Only collapses the bar. Nothing is stored, so any later visibility check can show it
            // again.
            Hide();
            Services.Telemetry.TrackEvent("Smarty.Close");
        }

    }
}
