/*
 * Creates a project from code on a remote host, reached through a publish profile. Its pages
 * collect the remote source, the local location and the project properties, and the constructor
 * keeps the page that implements IRemoteSourceModel. PrepareProjectNodeAsync lets the base class
 * set up the node first. It then writes the publish settings chosen on that page and finally
 * downloads the files. The publish service reports the download's progress back through the two
 * IPublishStatusCallback methods, which update the status text.
 */
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell;
using PHP.Project.GUI.Resources;
using PHP.Publish;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PHP.Project.GUI.CreateProjectWizard
{
    class FromRemoteWizard : FromExistingCodeWizard, IPublishStatusCallback
    {
        protected override string TelemetryEventName => "FromRemoteCode";

        IRemoteSourceModel RemoteSourceModel { get; }

        string ProjectDir => Model.ProjectDir;

        string TempDir => RemoteSourceModel.PublishProject.ProjectFolder;

        DateTime _lastProgressUpdate = DateTime.UtcNow;
        /// <summary>
        /// Running totals for the current download. They are reset when it starts and updated from
        /// callbacks with Interlocked, so counts stay exact even if callbacks overlap.
        /// </summary>
        long _totalFiles, _totalBytes;

        IPublishService PublishService { get; } = Services.GetService<IPublishService>();

        public FromRemoteWizard(NewProjectModel model)
            : base(model, WizardDialogResources.FromRemoteTitle)
        {
            // Single throws unless exactly one page in PageSequence implements IRemoteSourceModel;
            // SelectRemoteSourcePage is such a page.
            RemoteSourceModel = PageSequence.OfType<IRemoteSourceModel>().Single();
        }

        public override IEnumerable<Page> CreatePages()
        {
            yield return new SelectRemoteSourcePage(PublishService, Model);
            yield return new SourcePage(Model, WizardDialogResources.RemoteLocalPageTitle, WizardDialogResources.RemoteLocationHelpText);
            yield return new ProjectPropertiesPage(Model);
        }

        protected override async Task<PhpEnvironmentId> PrepareProjectNodeAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var envid = await base.PrepareProjectNodeAsync(cancellationToken);

            // Setup publish
            SetProperty(ProjectProperties.PublishBeforeDebugProfile, RemoteSourceModel.ProfileName);

            if (RemoteSourceModel.PublishOnSave)
            {
                SetProperty(ProjectProperties.PublishEvent, ProjectProperties.PublishEventEnum.AfterSave);
            }

            if (RemoteSourceModel.PublicUrl != null)
            {
                SetProperty(ProjectProperties.CustomServerUrl, RemoteSourceModel.PublicUrl);
            }

            // Run remotely
            if (RemoteSourceModel.RunRemotely)
            {
                // Selects the custom host as the environment. The page only reports RunRemotely as
                // true when a valid public URL was entered.
                SetProperty(ProjectProperties.EnvironmentName, (string)ProjectProperties.KnownHost.Custom);
            }

            // Download files
            await DownloadAsync(RemoteSourceModel.ProfileName, cancellationToken);

            return envid;
        }

        async Task<bool> DownloadAsync(string profile, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            UpdateStatusText(null, "Preparing directory '" + ProjectDir + "' ...");
            Directory.CreateDirectory(ProjectDir);
            // Copies everything in the remote-source page's temporary publish folder into the
            // project directory before a publishable project is made over that directory.
            CopyDirectory(TempDir, ProjectDir);

            var project = new TempPublishableProject(ProjectDir);
            UpdateStatusText("Downloading from remote host ...", "Connecting to '" + profile + "' ...");
            _totalFiles = _totalBytes = 0;
            // Task.Run keeps the service's synchronous work off the calling thread. The result is
            // awaited, so "Finished." only appears after the download completes.
            await Task.Run(() => PublishService.DownloadFolderAsync(project, "", profile, cancellationToken, this));

            UpdateStatusText(null, "Finished.");
            return true;
        }

        void CopyDirectory(string source, string destination)
        {
            foreach (var file in Directory.GetFiles(source, "*.*", SearchOption.AllDirectories))
            {
                // Strips the source prefix and the separators around the rest. Source "C:\tmp\p"
                // and file "C:\tmp\p\a\b.php" give "a\b.php", which is copied to
                // destination\a\b.php and overwrites any existing file.
                var relativefile = file.Substring(source.Length).Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var destinationfile = Path.Combine(destination, relativefile);
                Directory.CreateDirectory(Path.GetDirectoryName(destinationfile));
                File.Copy(file, destinationfile, true);
            }
        }

        void IPublishStatusCallback.OnFileDownloaded(IPublishService service, string remotePath, string localPath)
        {
            Interlocked.Increment(ref _totalFiles);
            try
            {
                // If the size lookup fails, the byte total is left unchanged but the file is still
                // counted.
                Interlocked.Add(ref _totalBytes, new FileInfo(localPath).Length);
            }
            catch
            {
                // nevermind
            }

            DateTime now = DateTime.UtcNow;
            // Limits status updates to at most one per second. The timestamp is first set when the
            // wizard is constructed, not when the download starts.
            if (_lastProgressUpdate.AddSeconds(1.0) < now)
            {
                _lastProgressUpdate = now;
                // Shows whole kB with a space before the last three digits: 2,048,000 bytes become
                // 2000 kB, shown as "2 000". While no bytes have been counted, the detail text is
                // cleared.
                UpdateStatusText(null, _totalBytes != 0 ? string.Format("Files: {0}, Downloaded: {1} kB", _totalFiles, (_totalBytes / 1024).ToString("# ###", CultureInfo.InvariantCulture)) : string.Empty);
            }
        }

        void IPublishStatusCallback.OnFolderBegin(IPublishService service, string relativePath)
        {
            UpdateStatusText(null, "Getting '" + relativePath + "' ...");
        }
    }
}
