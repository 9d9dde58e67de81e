/*
 * A wizard page that, on entry, prepares the local project folder and downloads a remote site into
 * it on a background task, reporting progress on the UI thread. The source page, reached through
 * the page manager, supplies the target folder, a temporary folder whose contents are copied in
 * first, and the publish profile. The publish service does the transfer and calls back into this
 * page for each folder and each file. Leaving the page or closing the form cancels the download,
 * and a new entry starts a fresh one that first waits for the old task. Finish is enabled only
 * after a download returns true.
 */
using Microsoft.VsWizards.ImportProjectFolderWizard;
using PHP.Publish;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Renvilia.VisualStudio.Wizards.ImportProjectWizard
{
    /// <summary>
    /// Downloads remote folder into a local folder and then adds into created solution.
    /// </summary>
    public class DownloadRemotePage : Microsoft.VSWizards.WizardPage, IPublishStatusCallback
    {
        /// <summary>
        /// The current download; its cancelled state and its Result decide whether entering the
        /// page restarts it and whether Finish is enabled.
        /// </summary>
        private Task<bool> _pendingTask = null;
        /// <summary>
        /// Belongs to the latest download only; BeginDownloadTask replaces it, and leaving the page
        /// or closing the form cancels it.
        /// </summary>
        private CancellationTokenSource _cancellation = null;
        /// <summary>
        /// Last status update queued on the UI thread, used by Progress to drop minor updates while
        /// one is still pending.
        /// </summary>
        private IAsyncResult _lastInvoke = null;
        /// <summary>
        /// Counters updated by the download callbacks through Interlocked and shown by Progress;
        /// reset for each new download.
        /// </summary>
        private long _totalBytes = 0, _totalFiles = 0;

        #region Properties

        private PageManager Manager { get; }

        /// <summary>
        /// Reference to the main dialog owning this page.
        /// </summary>
        public ImportFolderDialog ImportDialog => (ImportFolderDialog)Wizard;

        /// <summary>
        /// Publish service providing FTP reading logic.
        /// </summary>
        public IPublishService PublishService => Manager.PublishService;

        SourcePage SourcePage => Manager.SourcePage;

        /// <summary>
        /// Gets value representing target of download.
        /// </summary>
        string ProjectDir => SourcePage.ProjectDir;

        /// <summary>
        /// Gets value representing temp directory created by source page.
        /// </summary>
        string TempDir => SourcePage.PublishProject.ProjectFolder;

        /// <summary>
        /// Gets or sets whether this page is the current page of the wizard.
        /// </summary>
        public bool IsActive { get; set; }

        #endregion

        /// <summary>
        /// Initializes the form and starts download task if needed.
        /// </summary>
        public DownloadRemotePage(PageManager manager, ImportFolderDialog parentForm)
                : base(parentForm)
        {
            Manager = manager;
            InitializeComponent();

            // header
            base.Title = Resources.DownloadRemoteTitle;
            base.SubTitle = Resources.DownloadRemoteSubtitle;
            lblInfo.Text = Resources.downloadInfo;
            lblStatus.Font = WizardPageHelpers.GetFontBold();
            // The bar stays hidden until a download starts.
            progress.Visible = false;

            ((Form)Wizard).FormClosed += FormClosed;
        }

        /// <summary>
        /// This control can be used only within the parent wizard form.
        /// </summary>
        /// <param name="e">Arguments.</param>
        protected override void OnEnterPage(EventArgs e)
        {
            IsActive = true;
            UpdateNext();

            // A new download starts when none exists or the current one was cancelled, as happens
            // on leaving the page; a task that finished or failed without cancellation is kept, so
            // coming back does not download again.
            if (_pendingTask == null || _pendingTask.IsCanceled || _cancellation?.IsCancellationRequested == true)
            {                
                string profile;
                if (SourcePage.IsRemoteProjectCreation(out profile))
                {
                    BeginDownloadTask(profile);
                }
                else
                {
                    // This page needs a profile from the source page, so reaching it without
                    // remote project creation throws.
                    throw new InvalidOperationException();
                }
            }

            base.OnEnterPage(e);
        }

        /// <summary>
        /// See parent.
        /// </summary>
        protected override void OnEnteredPage(EventArgs e)
        {
            base.OnEnteredPage(e);
        }

        /// <summary>
        /// See parent.
        /// Cancels the pending download and deactivates the page.
        /// </summary>
        protected override void OnLeavePage(Microsoft.VSWizards.LeavePageEventArgs e)
        {
            // Cancel download if active.
            _cancellation?.Cancel();
            IsActive = false;

            base.OnLeavePage(e);
        }

        private void FormClosed(object sender, FormClosedEventArgs e)
        {
            _cancellation?.Cancel();
        }

        /// <summary>
        /// Cancels existing task if needed and creates and starts a new download task.
        /// </summary>
        /// <param name="profile">Website profile.</param>
        private void BeginDownloadTask(string profile)
        {
            // Cancel the current task if any is pending.
            _cancellation?.Cancel();

            // Reset UI state.
            _lastInvoke = null;
            _totalBytes = _totalFiles = 0;

            // Begin a new download task.
            _cancellation = new CancellationTokenSource();
            // Local copies let the task keep its own token source and wait for the task it
            // replaces, even after the fields move on to a newer download.
            var cancellation = _cancellation;
            var previous = _pendingTask;
            // Passing the token to Task.Run means a download cancelled before it starts never runs
            // and ends as cancelled.
            _pendingTask = Task.Run(async () =>
            {
                // WhenAny completes when the previous task ends in any state and does not rethrow
                // its failure or cancellation, so the wait cannot break the new download.
                try
                {
                    // The previous download must wind down before this one writes the same folder.
                    if (previous != null)
                        await Task.WhenAny(previous);

                    return await DownloadAsync(profile, cancellation.Token);
                }
                catch (Exception ex)
                {
                    // A cancelled download must not touch the UI of a download that replaced it.
                    if (cancellation.IsCancellationRequested)
                        return false;
                    // When a still-current download fails, the message is shown and the exception
                    // tracked; the task then returns false, so Finish stays disabled.
                    Progress("Failed.\n" + ex.Message, true);
                    Manager.TrackException(ex);

                    // The task runs on a pool thread, so the control change is marshalled to the
                    // UI thread.
                    this.BeginInvoke(new Action(() =>
                    {
                        progress.Visible = false;
                    }));

                    return false;
                }
            }, cancellation.Token);


            // Finish stays off until DownloadAsync turns it back on after success.
            ImportDialog.FinishEnabled = false;
            //Show progress bar in case of longer downloads.
            progress.Visible = true;

            Manager.TrackEvent("BeginDownloadTask");
        }

        private async Task<bool> DownloadAsync(string profile, CancellationToken cancellationToken)
        {
            // The target folder is created and filled from the temporary folder, so the temporary
            // folder's files are in place before the remote download starts.
            Progress("Preparing directory '" + ProjectDir + "' ...", true);
            Directory.CreateDirectory(ProjectDir);
            CopyDirectory(TempDir, ProjectDir);

            var localProject = new TempPublishableProject(ProjectDir);

            Progress("Connecting to '" + profile + "' ...", true);
            await PublishService.DownloadFolderAsync(localProject, "", profile, cancellationToken, this);

            Progress("Finished.", true);

            // On success Finish is enabled and made the accept button, so pressing Enter completes
            // the wizard.
            this.BeginInvoke(new Action(() =>
            {
                ImportDialog.FinishEnabled = true;
                ImportDialog.AcceptButton = ImportDialog.FinishButton;
                progress.Visible = false;
            }));

            return true;
        }

        /// <summary>
        /// Clones a directory and files.
        /// </summary>
        private void CopyDirectory(string source, string destination)
        {
            foreach (var file in Directory.GetFiles(source, "*.*", SearchOption.AllDirectories))
            {
                // For source C:\tmp\p and file C:\tmp\p\sub\a.php, the substring is \sub\a.php,
                // trimmed to sub\a.php, then joined to the destination.
                string relativePath = file.Substring(source.Length).Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string destinationPath = Path.Combine(destination, relativePath);

                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                // Existing files at the destination are overwritten.
                File.Copy(file, destinationPath, true);
            }
        }

        /// <summary>
        /// Updates Import Wizard navigation buttons.
        /// </summary>
        private void UpdateNext()
        {
            if (!IsActive)
                return;

            // Next is always off on this page; Finish depends only on a completed download that
            // returned true.
            ImportDialog.NextEnabled = false;
            // Result does not block here, because it is read only after the task ran to completion.
            ImportDialog.FinishEnabled = _pendingTask?.Status == TaskStatus.RanToCompletion && _pendingTask.Result;
        }

        /// <summary>
        /// Invokes a status updates on the main thread.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="important"></param>
        private void Progress(string status, bool important)
        {
            // Important messages always go through; minor ones are dropped while the previous
            // update is still waiting, so a fast stream of folder callbacks does not flood the UI
            // thread.
            if (important || _lastInvoke == null || _lastInvoke.IsCompleted)
            {
                _lastInvoke = this.BeginInvoke(new Action(() =>
                {
                    lblStatus.Text = status;
                    // Sizes show in whole kilobytes with a space between digit groups: 2,500,000
                    // bytes is 2441 kB and prints as 2 441.
                    lblProgress.Text = _totalBytes != 0 ? $"Files: {_totalFiles}, Downloaded: {(_totalBytes / 1024).ToString("# ###", CultureInfo.InvariantCulture)} kB" : string.Empty;
                }));
            }
        }

        #region IPublishStatusCallback

        void IPublishStatusCallback.OnFileDownloaded(IPublishService service, string remotePath, string localPath)
        {
            // The counters are written by these callbacks during the download and read in
            // Progress's UI-thread action, so updates go through Interlocked.
            Interlocked.Increment(ref _totalFiles);

            try
            {
                // If the downloaded file's size cannot be read, the file still counts but adds no
                // bytes.
                Interlocked.Add(ref _totalBytes, new FileInfo(localPath).Length);
            }
            catch { }
        }

        void IPublishStatusCallback.OnFolderBegin(IPublishService service, string relativePath)
        {
            // Marked minor, so this update can be skipped while an earlier one is pending.
            Progress("Getting '" + relativePath + "' ...", false);
        }

        #endregion

        #region Control Designer Code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label hr1;
        private System.Windows.Forms.ToolTip tooltipInfo;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.ProgressBar progress;
        private System.Windows.Forms.Label lblInfo;
        private System.Windows.Forms.Label lblProgress;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Builds the labels and the marquee progress bar, which shows activity rather than a
        /// percentage.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.hr1 = new System.Windows.Forms.Label();
            this.tooltipInfo = new System.Windows.Forms.ToolTip(this.components);
            this.lblStatus = new System.Windows.Forms.Label();
            this.progress = new System.Windows.Forms.ProgressBar();
            this.lblInfo = new System.Windows.Forms.Label();
            this.lblProgress = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // hr1
            // 
            this.hr1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.hr1.BackColor = System.Drawing.SystemColors.ControlDark;
            this.hr1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.hr1.Location = new System.Drawing.Point(16, 71);
            this.hr1.Margin = new System.Windows.Forms.Padding(4, 8, 4, 8);
            this.hr1.Name = "hr1";
            this.hr1.Size = new System.Drawing.Size(516, 1);
            this.hr1.TabIndex = 6;
            // 
            // tooltipInfo
            // 
            this.tooltipInfo.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(16, 102);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(37, 13);
            this.lblStatus.TabIndex = 7;
            this.lblStatus.Text = "Status";
            // 
            // progress
            // 
            this.progress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progress.Location = new System.Drawing.Point(19, 351);
            this.progress.MarqueeAnimationSpeed = 30;
            this.progress.Name = "progress";
            this.progress.Size = new System.Drawing.Size(513, 23);
            this.progress.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progress.TabIndex = 8;
            // 
            // lblInfo
            // 
            this.lblInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblInfo.Location = new System.Drawing.Point(16, 8);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new System.Drawing.Size(516, 55);
            this.lblInfo.TabIndex = 7;
            this.lblInfo.Text = "Please wait ...";
            this.lblInfo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblProgress
            // 
            this.lblProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblProgress.Location = new System.Drawing.Point(16, 142);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new System.Drawing.Size(516, 79);
            this.lblProgress.TabIndex = 7;
            this.lblProgress.Text = "Progress: ...";
            // 
            // DownloadRemotePage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = false;
            this.Controls.Add(this.progress);
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.lblProgress);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.hr1);
            this.Name = "DownloadRemotePage";
            this.Padding = new System.Windows.Forms.Padding(8);
            this.Size = new System.Drawing.Size(557, 385);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        #endregion
    }
}
