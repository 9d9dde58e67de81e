using System;
using System.Windows;
using System.Windows.Controls;

namespace PHP.Project.GUI.CreateProjectWizard
{
    partial class CreatingPage : Page, IWizardPageInternal
    {
        /// <summary>
        /// A number of updates of Status. We need to remember last one only, nondecorated!
        /// </summary>
        private int _statusorder = 0;

        /// <summary>
        /// Reports valid at all times because the page only shows progress and takes no input.
        /// </summary>
        bool IWizardPageInternal.IsValid => true; // always valid, this is informational page, no user input

        bool IWizardPageInternal.IsFinishPage => true;

        /// <summary>
        /// Creates new instance of <see cref="CreatingPage"/> page.
        /// </summary>
        public CreatingPage(NewProjectModel model)
        {
            this.DataContext = model ?? throw new ArgumentNullException(nameof(model));
            InitializeComponent();
        }

        public void ShowErrorText(string message)
        {
            // Each call takes a sequence number; the queued update writes the text only if no
            // newer call came after it, so a late callback cannot overwrite a fresher message.
            var myorder = ++_statusorder;

            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                // The progress bar is hidden even when a newer message wins, since an error ends
                // the progress.
                this.Progress.Visibility = Visibility.Hidden;

                if (myorder == _statusorder)
                {
                    this.StatusTitle.Text = "Error!";
                    this.StatusText.Text = message;
                }
            }));
        }

        /// <summary>
        /// Updates the status line.
        /// </summary>
        public void UpdateStatusText(string title = null, string message = "")
        {
            // The title is always applied, but the message only for the latest call, so a stale
            // message is dropped while its title still shows.
            var myorder = ++_statusorder;

            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (title != null)
                {
                    this.StatusTitle.Text = title;
                }

                if (myorder == _statusorder)
                {
                    this.StatusText.Text = message;
                }
            }));
        }
    }
}
