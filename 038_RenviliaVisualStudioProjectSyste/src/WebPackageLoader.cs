/*
 * Loads web tools packages on demand, currently a single Task Runner Explorer entry, when a web
 * project's root or the solution folder or its ancestors hold a file named by an imported task
 * runner. Checks run on an explicit EnsureRequiredPackagesAsync call and when a web project is
 * loaded, saved or created. A change to a watched file also starts a check. Packages not yet
 * loaded stay in _webToolsPackages, and their per-project file paths are kept in _filesToWatch and
 * registered with the document event service. Each successful load drops the package and its
 * paths, and after the last one the listeners are unregistered.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.WebTools.Shared.VS;
using Microsoft.WebTools.Shared.VS.Helpers;
using Microsoft.WebTools.Shared.VS.Services;
using Microsoft.WebTools.Shared.VS.VisualStudio;
using Renvilia.VisualStudio.ProjectSystem.Wrappers;

namespace Renvilia.VisualStudio.ProjectSystem
{
	[Export(typeof(IWebPackageLoader))]
	internal sealed class WebPackageLoader : IWebPackageLoader, IDisposable, IDocumentEventListener
	{
		/// <summary>
		/// Contract under which task runners are imported; only their metadata is read, so the
		/// runners themselves are never created here.
		/// </summary>
		private const string TaskRunnerContractName = "Microsoft.VisualStudio.TaskRunnerExplorer.ITaskRunner";
		private readonly IVsWrappersFactory _vsWrappersFactory;
		private readonly IDocumentEventServices _documentEventServices;
		private readonly IEnumerable<Lazy<object, ITaskRunnerMetadata>> _lazyTaskRunners;
		private readonly IVsShellWrapper _shellWrapper;
		private readonly IVsSolutionWrapper _solution;
		/// <summary>
		/// File names declared by all imported task runners; they become the SupportedFiles of the
		/// Task Runner Explorer entry.
		/// </summary>
		private readonly IList<string> _taskRunnerExtensionsFiles;
		/// <summary>
		/// Packages still pending; successful loads remove entries, and an empty list means there
		/// is nothing left to do.
		/// </summary>
		private readonly IList<PackageType> _webToolsPackages;
		/// <summary>
		/// Absolute file URIs in each project mapped to the package that a change to that file
		/// should load.
		/// </summary>
		private IDictionary<Uri, PackageType> _filesToWatch;

		public const string PackageManagerPackageGuidString = "cb03d63d-47be-437d-b26b-1ad8aa7ff394";
		public const string TaskRunnerExplorerPackageGuidString = "B483C4E7-43A6-4F7B-A9A1-79E2C5D12148";

		private bool AllPackagesLoaded => _webToolsPackages.Count == 0;

        [ImportingConstructor]
		public WebPackageLoader(IVsWrappersFactory vsWrappersFactory, IDocumentEventServices documentEventServices, [ImportMany(TaskRunnerContractName)] IEnumerable<Lazy<object, ITaskRunnerMetadata>> lazyTaskRunners, [Import(typeof(SAsyncServiceProvider))] IAsyncServiceProvider asyncServiceProvider)
		{
			_vsWrappersFactory = vsWrappersFactory;
			_documentEventServices = documentEventServices;
			_lazyTaskRunners = lazyTaskRunners;
			_shellWrapper = vsWrappersFactory.GetVsShellWrapper();
			_solution = vsWrappersFactory.GetVsSolutionWrapper();
			// The file list must exist before the package list, which copies it into
			// SupportedFiles.
			_taskRunnerExtensionsFiles = GetTaskRunnerExtensionsFiles();
			_webToolsPackages = GetWebToolsPackages(_taskRunnerExtensionsFiles);

			_filesToWatch = new Dictionary<Uri, PackageType>();

			// Lets projects opened later trigger a load without an explicit
			// EnsureRequiredPackagesAsync call.
			vsWrappersFactory.GetSolutionEventsListener().SolutionProjectChanged += SolutionEvents_SolutionProjectChanged;
		}

		private async void SolutionEvents_SolutionProjectChanged(object sender, SolutionEventsListenerEventArgs e)
		{
			var reason = e.ChangedReason;

			if (e.Hierarchy.IsWebProject(false))
			{
				// Only load, save and create re-check artifacts; every other change reason is
				// ignored.
				if (reason == SolutionChangedReason.Load ||
					reason == SolutionChangedReason.Save ||
					reason == SolutionChangedReason.Create)
				{
					var projectWrapper = _vsWrappersFactory.GetVsProjectWrapper(e.Hierarchy);
					if (!AllPackagesLoaded)
					{
						// Only the changed project is examined here, not the whole solution.
						await EnsureRequiredPackagesAsync(new List<IVsProjectWrapper> { projectWrapper });
					}
				}
			}
		}

		public async Task EnsureRequiredPackagesAsync()
		{
			await EnsureRequiredPackagesAsync(_solution.GetWebProjects());
		}

		private async Task EnsureRequiredPackagesAsync(IList<IVsProjectWrapper> projectWrappers)
		{
			// Each success removes its package from _webToolsPackages, so the loops below see only
			// packages still missing.
			var packagesToLoad = GetPackagesToLoad(projectWrappers);
			foreach (var packageType in packagesToLoad)
			{
				await EnsurePackageLoadedAsync(packageType);
			}

			if (!_webToolsPackages.Any())
			{
				return;
			}

			// Watches the supported file paths of every still-missing package in each given
			// project, so a later change to such a file triggers the load.
			foreach (var packageType in _webToolsPackages)
			{
				AddArtifactsListeners(projectWrappers, packageType);
			}

			RegisterListeners();
		}

		private List<string> GetTaskRunnerExtensionsFiles()
		{
			var taskRunnerFiles = new List<string>();
			foreach (var taskRunner in _lazyTaskRunners)
			{
				var taskRunnerMetadata = taskRunner.Metadata;
				if (taskRunnerMetadata != null)
				{
					foreach (var filesName in taskRunnerMetadata.FilesNames)
					{
						taskRunnerFiles.Add(filesName);
					}
				}
			}
			return taskRunnerFiles;
		}

		private IList<PackageType> GetPackagesToLoad(IList<IVsProjectWrapper> projectWrappers)
		{
			var packageTypes = new List<PackageType>();

			// With no projects, nothing is loaded, and even the solution parent folders go
			// unchecked.
			if (!projectWrappers.Any())
			{
				return packageTypes;
			}
			foreach (var packageType in _webToolsPackages)
			{
				if (SolutionHasSupportedArtifacts(projectWrappers, packageType))
				{
					packageTypes.Add(packageType);
					// Stops early once every pending package has been selected.
					if (packageTypes.Count == _webToolsPackages.Count)
					{
						break;
					}
				}
			}
			return packageTypes;
		}

		private bool SolutionHasSupportedArtifacts(IList<IVsProjectWrapper> projectWrappers, PackageType packageType)
		{
			if (packageType.SupportedFileLocations != null)
			{
				foreach (var supportedFileLocation in packageType.SupportedFileLocations)
				{
					// A package matches on the first location that holds its files, tried in the
					// order listed in SupportedFileLocations.
					if (supportedFileLocation == SolutionFileLocation.ProjectRoot && ProjectsContainsSupportedArtifactInRoot(projectWrappers, packageType))
					{
						return true;
					}
					if (supportedFileLocation == SolutionFileLocation.SolutionParentFolders && SolutionParentFoldersContainsPackageFiles(packageType))
					{
						return true;
					}
				}
			}
			return false;
		}

		private bool ProjectsContainsSupportedArtifactInRoot(IList<IVsProjectWrapper> projectWrappers, PackageType packageType)
		{
			foreach (var projectWrapper in projectWrappers)
			{
				// Non-web projects are skipped only for packages that require web projects.
				if (packageType.OnlySupportsWebProjects && !projectWrapper.IsWebProject) continue;
				var projectRoot = projectWrapper.ProjectDirectory;
				if (string.IsNullOrEmpty(projectRoot))
				{
					continue;
				}
				if (PathContainsPackageFiles(packageType, projectRoot) || PathContainsPackageFolders(packageType, projectRoot))
				{
					return true;
				}
			}

			return false;
		}

		private bool SolutionParentFoldersContainsPackageFiles(PackageType packageType)
		{
			var currentDirectory = _solution.GetSolutionFolder(false);

			// Walks upward, for example C:\a\b, then C:\a, then C:\, stopping at the first folder
			// with a supported file; GetParent returns null at the root and ends the walk.
			while (!string.IsNullOrEmpty(currentDirectory))
			{
				if (PathContainsFiles(currentDirectory, packageType.SupportedFiles))
				{
					return true;
				}
				var parentDirectory = Directory.GetParent(currentDirectory);
				if (parentDirectory == null)
				{
					break;
				}
				currentDirectory = parentDirectory.FullName;
			}

			return false;
		}

		private bool PathContainsPackageFolders(PackageType packageType, string projectRoot)
		{
			return packageType.SupportedFolders != null && PathContainsFiles(projectRoot, packageType.SupportedFolders);
		}

		private bool PathContainsPackageFiles(PackageType packageType, string projectRoot)
		{
			return packageType.SupportedFiles != null && PathContainsFiles(projectRoot, packageType.SupportedFiles);
		}

		private void AddArtifactsListeners(IList<IVsProjectWrapper> projectWrappers, PackageType package)
		{
			if (package == null) return;
			foreach (var projectWrapper in projectWrappers)
			{
				AddFileListeners(projectWrapper, package);
			}
		}

		private void RemoveArtifactsListeners(PackageType package)
		{
			if (package == null) return;
			RemoveFileListeners(package);
		}

		private static bool GetProjectDirectory(IVsProjectWrapper project, out Uri projectDirectory)
		{
			// Accepts only absolute directories and appends a backslash, so C:\Proj becomes
			// C:\Proj\.
			if (UriUtilities.SafeCreateUri(project.ProjectDirectory, out projectDirectory) && projectDirectory.IsAbsoluteUri)
			{
				if (!projectDirectory.LocalPath.EndsWith("\\", StringComparison.OrdinalIgnoreCase))
				{
					projectDirectory = new Uri(projectDirectory.LocalPath + @"\");
				}
				return true;
			}
			return false;
		}

		private void AddFileListeners(IVsProjectWrapper projectWrapper, PackageType packageType)
		{
			if (packageType.SupportedFiles == null) return;
			var hierarchy = projectWrapper.ProjectHierarchy;
			if (hierarchy == null) return;
			Uri projectDirectory;
			if (!GetProjectDirectory(projectWrapper, out projectDirectory))
			{
				return;
			}

			foreach (var supportedFile in packageType.SupportedFiles)
			{
				// Paths are added whether or not the file exists yet.
				var filePath = Path.Combine(projectDirectory.LocalPath, supportedFile);
				if (UriUtilities.SafeCreateUri(filePath, out var fileUri) && fileUri.IsAbsoluteUri)
				{
					// The indexer overwrites rather than throws when the same path is added again,
					// as happens when a project is re-checked on each save.
					_filesToWatch[fileUri] = packageType;
				}
			}
		}

		private void RemoveFileListeners(PackageType package)
		{
			if (package.SupportedFiles != null)
			{
				// Rebuilds the map without any entry whose file name is one of the package's
				// supported files, across all projects at once.
				_filesToWatch = _filesToWatch.Where(f => !package.SupportedFiles.Contains(Path.GetFileName(f.Key.AbsolutePath))).ToDictionary(f => f.Key, f => f.Value);
			}
		}

		private static bool PathContainsFiles(string currentDirectory, IEnumerable<string> supportedFiles)
		{
			foreach (var supportedFile in supportedFiles)
			{
				// Returns true on the first supported file that exists; an empty list gives false.
				if (File.Exists(Path.Combine(currentDirectory, supportedFile)))
				{
					return true;
				}
			}

			return false;
		}

		private async Task EnsurePackageLoadedAsync(PackageType package)
		{
			if (_shellWrapper == null) return;

			// GuidString must parse as a GUID, otherwise the Guid constructor throws.
			var packageGuid = new Guid(package.GuidString);
			// The returned task is awaited; a non-null result is treated as the package having
			// loaded.
			var result = await _shellWrapper.LoadPackageAsync(packageGuid);
			if (result != null)
			{
				// On success the package and its watched paths are dropped, and the remaining keys
				// are registered again.
				_webToolsPackages.Remove(package);
				RemoveArtifactsListeners(package);
				RegisterListeners();
			}

			// Runs even after a failed load, so listeners are removed only once the last pending
			// package has loaded.
			if (AllPackagesLoaded)
			{
				UnregisterListeners();
			}
		}

		private static IList<PackageType> GetWebToolsPackages(IEnumerable<string> taskRunnerSupportedFiles)
		{
			// The single entry applies to any project, not only web projects, and its files are
			// sought in project roots as well as in the solution folder and its parents.
			return new List<PackageType>
			{
				new PackageType
				{
					Name = "Task Runner Explorer",
					GuidString = TaskRunnerExplorerPackageGuidString,
					SupportedFiles = taskRunnerSupportedFiles.ToList(),
					SupportedFileLocations = new List<SolutionFileLocation> { SolutionFileLocation.ProjectRoot, SolutionFileLocation.SolutionParentFolders },
					OnlySupportsWebProjects = false
				}
			};
		}

		private void UnregisterListeners()
		{
			if (_documentEventServices == null) return;
			_filesToWatch = null;
			try
			{
				_documentEventServices.UnregisterFileListeners(this);
			}
			catch (ObjectDisposedException)
			{
				// Nothing to do here. The event services object is already disposed
			}
		}

		private void RegisterListeners()
		{
			_documentEventServices?.RegisterFileListeners(this, _filesToWatch.Keys);
		}

		public void Dispose()
		{
			UnregisterListeners();
		}

		/// <summary>
		/// Only file changes can trigger a load, so dirty-state and directory notifications are
		/// ignored.
		/// </summary>
		public void DirtyStateChanged(IDocumentLocation file, bool isDirty, bool isClosing)
		{

		}

		public void DirectoryChanged(IDocumentLocation directory)
		{

		}

		public async void FileChanged(IDocumentLocation file, bool savedByVisualStudio)
		{
			// Changes to files that no longer exist, or that have no physical path, are ignored.
			if (!file.PhysicalFileExists || file.GetPhysicalPath(out var filePath) == false)
			{
				return;
			}
			if (_filesToWatch.TryGetValue(filePath, out var package))
			{
				await EnsurePackageLoadedAsync(package);
			}
		}
	}

	/// <summary>
	/// Describes one on-demand package: the GUID to load, the file and folder names that show it is
	/// needed, and where to look for them.
	/// </summary>
	internal class PackageType
	{
		public string Name { get; set; }
		public string GuidString { get; set; }
		public IEnumerable<string> SupportedFiles { get; set; }
		public IEnumerable<string> SupportedFolders { get; set; }
		public IEnumerable<SolutionFileLocation> SupportedFileLocations { get; set; }
		public bool OnlySupportsWebProjects { get; set; }
	}
}
