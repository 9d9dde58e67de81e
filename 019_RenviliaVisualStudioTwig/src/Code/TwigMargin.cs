/*
 * Shows a bottom strip offering to install the twig/twig Composer package when the project has no
 * Twig framework, and collapses it otherwise. Visibility is recomputed from Enabled in three
 * places: a one-second timer that stops once the project has finished loading, every change to the
 * project's framework collection, and a visibility-changed handler. Those callbacks may run off
 * the UI thread, so showing and hiding go through the shell's UI-thread dispatcher. The strip is
 * collapsed by setting its height to 0 rather than being removed. The "don't show again" choice is
 * kept as a per-user registry value.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.VisualStudio.Shell;
using Renvilia.VisualStudio.Shell.Services;
using Renvilia.VisualStudio.Twig.Code;
using Microsoft.VisualStudio.Text.Editor;
using PHP.Project.Immutable;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.VisualStudio.Twig.Code
{
    /// <summary>
    /// Margin with hyperlink, containing suggestion to install Twig template.
    /// </summary>
    internal partial class TwigMargin : ContentControl, IWpfTextViewMargin
    {
        /// <summary>
        /// Typed view of the control's content as a DockPanel; the getter yields null if the
        /// content is anything else.
        /// </summary>
        private DockPanel Content
        {
            get { return base.Content as DockPanel; }
            set { base.Content = value; }
        }

        private IProject _project;

        private ICommonProjectContainer _completeProject;

        private Timer _timer;

        private Hyperlink _install;

        private Cursor _cursor;

        private bool TwigMarginRegistryExists;

        private const string TwigComposerName = "twig/twig";

        private const string TwigMarginMessage = "TwigMarginMessage";

        private const string TwigMarginInstall = "TwigMarginInstall";

        private const string TwigMarginDelimiter = "TwigMarginDelimiter";

        private const string TwigMarginDontShowAgain = "TwigMarginDontShowAgain";

        private const int MarginHeightShow = 26;

        private const int MarginHeightHide = 0;

        private const int GeneralPadding = 5;

        private const int CloseButtonMargin = 3;

        private const int ControlTimeout = 1000;

        private const string TwigMarginDontShowAgainFlag = "TwigMarginDontShowAgainFlag";

        private const int PositiveValue = 1;

        private const int NegativeValue = 0;

        public TwigMargin(IProject project)
        {
            _project = project;
            _completeProject = project as ICommonProjectContainer;

            // The first tick comes after ControlTimeout ms, and ticks then repeat at the same
            // interval until MarginTimer disposes the timer.
            _timer = new Timer(new TimerCallback(MarginTimer), null, ControlTimeout, ControlTimeout);

            _project.Frameworks.CollectionChanged += Frameworks_CollectionChanged;

            Content = ConstructContent();
        }

        private static bool IsTwigFramework(IPhpFramework fw) => fw is TwigFramework;

        public bool Enabled
        {
            get
            {
                // True only when three things hold: no framework is a TwigFramework, the project
                // is not a container that is still loading, and the per-user flag is either
                // missing or holds something other than 1. GetUserValue also writes
                // TwigMarginRegistryExists, so that field reflects the most recent evaluation.
                return _project.Frameworks.Any(IsTwigFramework) == false &&
                    (_completeProject is null || _completeProject.IsLoadPending == false) &&
                    (Registry.GetUserValue(TwigMarginDontShowAgainFlag, NegativeValue, out TwigMarginRegistryExists) != PositiveValue ||
                    TwigMarginRegistryExists == false);
            }
        }

        /// <summary>
        /// Reports 0; the visible size is driven through Height in Show and Hide instead.
        /// </summary>
        public double MarginSize => NegativeValue;

        public System.Windows.FrameworkElement VisualElement => this;

        public void Dispose()
        {
            _project.Frameworks.CollectionChanged -= Frameworks_CollectionChanged;
            _timer.Dispose();
        }

        public ITextViewMargin GetTextViewMargin(string marginName) => this;

        /// <summary>
        /// Restores the cursor saved by Install_Click and re-enables the install link; before any
        /// install click _cursor is null, which clears the content's cursor.
        /// </summary>
        private void Show()
        {
            Height = Content.Height = MarginHeightShow;
            _install.IsEnabled = true;
            Content.Cursor = _cursor;
        }

        private void Hide()
        {
            Height = Content.Height = MarginHeightHide;
        }

        private void SafeShow()
        {
            // Invoke runs Show on the UI thread, since timer and collection-changed callbacks can
            // arrive on other threads.
            ShellUtils.GetUIThread().Invoke(Show);
        }

        private void SafeHide()
        {
            ShellUtils.GetUIThread().Invoke(Hide);
        }

        private void ChangeVisibilitySafe()
        {
            if (Enabled)
            {
                SafeShow();
                // Tracked on every call that finds the margin enabled, not only the first.
                Telemetry.TrackEvent("Twig.MarginEnabled");
            }
            else
            {
                SafeHide();
            }
        }

        private void MarginTimer(object o)
        {
            ChangeVisibilitySafe();
            // Polling continues only while the project reports a pending load; after that,
            // framework changes and visibility changes alone drive the margin.
            if (_completeProject is null || _completeProject.IsLoadPending == false)
                _timer.Dispose();
        }

        private void Frameworks_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ChangeVisibilitySafe();
        }

        private void _textBlock_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ChangeVisibilitySafe();
        }

        private void Install_Click(object sender, RoutedEventArgs e)
        {
            // The install is started without awaiting it; the margin hides later, when the Twig
            // framework appears in Frameworks and Frameworks_CollectionChanged re-evaluates
            // Enabled.
            _project.GetService<IComposerEnabledProject>().InstallModuleAsync(TwigComposerName);
            _install.IsEnabled = false;
            // Saves the current cursor so Show can put it back in place of the wait cursor.
            _cursor = Content.Cursor;
            Content.Cursor = Cursors.Wait;
            Telemetry.TrackEvent("Twig.Install");
        }

        private void DontShowAgain_Click(object sender, RoutedEventArgs e)
        {
            // Writing 1 makes Enabled false from then on; Hide is called directly because click
            // handlers already run on the UI thread.
            Registry.SetUserValue(TwigMarginDontShowAgainFlag, PositiveValue);
            Hide();
            Telemetry.TrackEvent("Twig.DontShowAgain");
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Hides only for now; nothing is stored, so a later re-evaluation can show the margin
            // again.
            Hide();
            Telemetry.TrackEvent("Twig.Close");
        }
    }
}
