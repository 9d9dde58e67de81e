/*
 * Supplies Test Explorer with PHP test containers and tells it when they change. SolutionHierarchy
 * listens to solution events and keeps one ProjectHierarchy per loaded test project. It also
 * resolves the phpunit config path and watches both that file and the solution's user-options
 * file. Each ProjectHierarchy scans its project items on a thread-pool thread. It then keeps a set
 * of member PHP file paths current from hierarchy events and a directory watcher. Every change
 * calls back into FireTestContainersUpdated, which debounces the update event. TestContainers
 * builds one PhpTestContainer per selected test file.
 */
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TestWindow.Extensibility;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace PHP.VisualStudio.TestAdapter.TestExplorer
{
	/// <summary>
	/// An implementation of a test container discoverer for PHP unit tests
	/// </summary>
	[Export(typeof(ITestContainerDiscoverer))]
	[Export(typeof(TestContainerDiscoverer))]
	class TestContainerDiscoverer : ITestContainerDiscoverer, IDisposable
	{
		private readonly IServiceProvider _serviceProvider;
		/// <summary>
		/// Set between the ChangeDetectionStarting and ChangeDetectionFinished operation states.
		/// While it is true, GetTestContainers calls SaveModifiedFiles before reading file times.
		/// </summary>
		private bool _detectingChanges;
		private readonly SolutionHierarchy _solutionHierarchy;
		/// <summary>
		/// The solution service is fetched from the provider on every access rather than cached.
		/// </summary>
		private IVsSolution VsSolution => (IVsSolution)_serviceProvider.GetService(typeof(SVsSolution));

		[ImportingConstructor]
		private TestContainerDiscoverer(
			[Import(typeof(SVsServiceProvider))] IServiceProvider serviceProvider,
			[Import(typeof(IOperationState))] IOperationState operationState)
		{
			Utils.NotNull(serviceProvider, nameof(serviceProvider));
			Utils.NotNull(operationState, nameof(operationState));

			_serviceProvider = serviceProvider;
			operationState.StateChanged += OperationStateChanged;
			// FireTestContainersUpdated is the change callback for every project and config
			// watcher, so any change restarts the debounce timer.
			_solutionHierarchy = new SolutionHierarchy(VsSolution, FireTestContainersUpdated);
		}

		void IDisposable.Dispose()
		{
			_solutionHierarchy?.Dispose();
		}

		#region ITestContainerDiscoverer

		public Uri ExecutorUri => Constants.ExecutorUri;
		public event EventHandler TestContainersUpdated;

		public IEnumerable<ITestContainer> TestContainers
		{
			get
			{
				// Only projects whose background scan has finished and created a watcher
				// contribute. Projects still scanning appear after their own OnModified
				// notification.
				return _solutionHierarchy.TestProjects.Where((p) => p.IsInitialized).SelectMany((p) => GetTestContainers(p));
			}
		}

		private void FireTestContainersUpdated()
		{
			// Disposing the pending timer cancels its callback, so a burst of changes raises one
			// event. For example, changes at 0 s, 1 s and 2 s produce a single event at about 5 s.
			_fireTestContainersUpdatedTimer?.Dispose();

			_fireTestContainersUpdatedTimer = new Timer((_) =>
			{
				// Raised from a timer thread-pool thread, not the UI thread.
				TestContainersUpdated?.Invoke(this, EventArgs.Empty);
			}, null, //state
			3000, //setting the timer for 3000 milliseconds
			Timeout.Infinite);//the alert will only be fired once
		}

		private Timer _fireTestContainersUpdatedTimer;
		#endregion

		/// <summary>
		/// Null or uninitialized projects yield nothing. Otherwise the result is one container per
		/// file chosen by SelectTestFiles, carrying that file's last-modified time and the config
		/// file's.
		/// </summary>
		public IEnumerable<ITestContainer> GetTestContainers(ProjectHierarchy p)
		{
			if (p == null || !p.IsInitialized)
			{
				return Enumerable.Empty<ITestContainer>();
			}

			if (_detectingChanges)
			{
				//Save unsaved files so test discovery can use latest version on disk
				SaveModifiedFiles(p);
			}

			// Read once per call and shared by all of this project's containers.
			var configModifiedTime = PHPUnitHelper.LastModifiedTime(_solutionHierarchy.PHPUnitConfigFilePath);
			return p.TestFiles.Select(fname => new PhpTestContainer(this, fname, PHPUnitHelper.LastModifiedTime(fname), configModifiedTime));
		}

		private void OperationStateChanged(object sender, OperationStateChangedEventArgs e)
		{
			if (e.State == TestOperationStates.ChangeDetectionStarting)
			{
				_detectingChanges = true;
				return;
			}
			if (e.State == TestOperationStates.ChangeDetectionFinished)
			{
				_detectingChanges = false;
				return;
			}
		}

		private void SaveModifiedFiles(ProjectHierarchy project)
		{
		}

		/// <summary>
		/// Keeps the per-project trackers and the config path in step with the solution's lifetime.
		/// _projects is locked on itself because the UI thread, scan threads and watcher threads
		/// all reach it.
		/// </summary>
		internal sealed class SolutionHierarchy : IVsSolutionEvents, IDisposable
		{
			#region Fields	

			internal readonly IVsSolution _solution;
			internal readonly Action OnTestsChange;
			private string _suoFilePath;
			private FileSystemWatcher _suoFileWatcher;
			private bool _hasSolution;
			private string _phpunitConfigFilePath;
			private FileSystemWatcher _phpunitConfigFileWatcher;
			/// <summary>
			/// Zero means not advised, and Dispose only unadvises when it is non-zero.
			/// </summary>
			private uint _cookie = 0;

			#endregion

			#region Properties

			public string PHPUnitConfigFilePath => _phpunitConfigFilePath;

			/// <summary>
			/// The comparer keys entries by project GUID, so two IVsHierarchy objects for the same
			/// project map to one entry.
			/// </summary>
			private Dictionary<IVsHierarchy, ProjectHierarchy> _projects = new Dictionary<IVsHierarchy, ProjectHierarchy>(new IVsHierarchyProjectComparer());

			public ProjectHierarchy[] TestProjects
			{
				get
				{
					lock (_projects)
					{
						// A snapshot copied under the lock, so callers can enumerate it without
						// holding the lock.
						return _projects.Values.ToArray();
					}
				}
			}

			#endregion

			private void AddHierarchy(IVsHierarchy project)
			{
				// Non-test projects are ignored, and a project already present is left as is.
				if (project == null || !((IVsProject)project).IsTestProject())
				{
					return;
				}

				ProjectHierarchy hierarchy = null;
				lock (_projects)
				{
					if (!_projects.ContainsKey(project))
					{
						hierarchy = new ProjectHierarchy(this, project);
						//if project directory don't initialize project,
						//it will be initialized on after unload
						if (!string.IsNullOrEmpty(hierarchy.ProjectDir))
						{
							// InitProjectContent only queues the scan, so the entry is added at
							// once but stays uninitialized until its watcher exists.
							hierarchy.InitProjectContent();
							_projects.Add(project, hierarchy);
						}
					}
				}
			}

			private void RemoveHierarchy(IVsHierarchy project)
			{
				if (project != null)
				{
					ProjectHierarchy hierarchy = null;
					lock (_projects)
					{
						// Lookup, removal and disposal happen under one lock, so a concurrent
						// AddHierarchy cannot see a half-removed entry.
						hierarchy = LookupProjectByHierarchy(project);
						if (hierarchy != null)
						{
							_projects.Remove(project);
							hierarchy.Dispose();
						}
					}
				}
			}

			#region Ctors

			public SolutionHierarchy(IVsSolution solution, Action OnTestsChange)
			{
				// Starts true so that the config lookup run by Initialize is not skipped.
				_hasSolution = true;
				_solution = solution;
				this.OnTestsChange = OnTestsChange;
				Initialize();
			}

			#endregion

			#region Helpers

			private void Initialize()
			{
				// The SUO path and config lookup come first, then the test projects already
				// loaded, and only then the subscription for later project and solution events.
				UpdateSuoFilePath();
				InitProjectListeners();
				_solution.AdviseSolutionEvents(this, out _cookie);
			}

			private void InitProjectListeners()
			{
				foreach (IVsProject project in _solution.EnumerateLoadedTestProjects())
				{
					AddHierarchy(project as IVsHierarchy);
				}
			}

			private void UpdateSuoFilePath()
			{
				try
				{
					object val;
					// The user-options file path is watched so that each write to it re-runs the
					// config lookup. Any failure here is swallowed, and the config lookup still
					// runs below.
					_solution.GetProperty((int)__VSPROPID.VSPROPID_UserOptionsFile, out val);
					_suoFilePath = val as string;

					//Watch SUO file for property changes
					Dispose(ref _suoFileWatcher);
					_suoFileWatcher = WatchForFileChanges(_suoFilePath, UpdateConfigFilePath);
				}
				catch
				{
				}

				UpdateConfigFilePath();
			}

			private void UpdateConfigFilePath()
			{
				if (!_hasSolution)
				{
					_phpunitConfigFilePath = null;
					return;
				}

				// The lookup is queued to the UI thread and this call returns before the path is
				// updated. When no solution is open, the path is cleared synchronously instead.
				Renvilia.VisualStudio.Shell.ShellUtils.GetUIThread()
					.InvokeAsync(UpdateConfigFilePathSafe);
			}

			private void UpdateConfigFilePathSafe()
			{
				try
				{
					var old_filename = _phpunitConfigFilePath;

					var project_conf = ProcessPipe.PipeClient.GetConfigutation();
					// The path is replaced only when the returned file exists on disk. Otherwise
					// the previous path is kept.
					if (File.Exists(project_conf.ConfigFile))
					{
						_phpunitConfigFilePath = project_conf.ConfigFile;
					}

					// On a change, including the first one from null, listeners are notified and
					// the watcher moves to the new file. Any exception clears the path without
					// notifying.
					if (old_filename != _phpunitConfigFilePath)
					{
						OnTestsChange.Invoke();

						//Watch config file for property changes
						Dispose(ref _phpunitConfigFileWatcher);
						_phpunitConfigFileWatcher = WatchForFileChanges(_phpunitConfigFilePath, OnTestsChange);
					}
				}
				catch
				{
					_phpunitConfigFilePath = null;
				}
			}

			private static FileSystemWatcher WatchForFileChanges(string fname, Action action)
			{
				// Returns null for a missing file or a null action. Dispose(ref ...) accepts that
				// null later.
				if (!File.Exists(fname) || action == null)
				{
					return null;
				}

				var watcher = new FileSystemWatcher(Path.GetDirectoryName(fname), Path.GetFileName(fname));
				watcher.Changed += (sender, args) =>
				{
					// when changing file with visual studio editor the casing changes to lowercase
					if (string.Equals(args.FullPath, fname, StringComparison.CurrentCultureIgnoreCase))
					{
						action();
					}
				};
				// Only last-write and creation-time changes raise Changed. Renames and deletes do
				// not.
				watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime;
				watcher.EnableRaisingEvents = true;
				return watcher;
			}

			#endregion

			#region IVsSolutionEvents

			public int OnAfterCloseSolution(object pUnkReserved)
			{
				// The SUO watcher is stopped first so no lookup is triggered while projects are
				// torn down. Clearing _hasSolution makes any later UpdateConfigFilePath call clear
				// the path.
				_hasSolution = false;
				if (_suoFileWatcher != null)
					_suoFileWatcher.EnableRaisingEvents = false;
				lock (_projects)
				{
					foreach (var p in _projects.Values)
					{
						p.Dispose();
					}
					_projects.Clear();
				}
				Dispose(ref _suoFileWatcher);
				Dispose(ref _phpunitConfigFileWatcher);
				_phpunitConfigFilePath = null;
				return VSConstants.S_OK;
			}

			public int OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
			{
				AddHierarchy(pRealHierarchy);
				return VSConstants.S_OK;
			}

			public int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
			{
				AddHierarchy(pHierarchy);
				return VSConstants.S_OK;
			}

			public int OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
			{
				_hasSolution = true;
				// Re-reads the user-options path, which also reschedules the config lookup.
				// Projects arrive separately through OnAfterOpenProject.
				UpdateSuoFilePath();
				return VSConstants.S_OK;
			}

			public int OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
			{
				RemoveHierarchy(pHierarchy);
				return VSConstants.S_OK;
			}

			public int OnBeforeCloseSolution(object pUnkReserved)
			{
				return VSConstants.S_OK;
			}

			public int OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
			{
				RemoveHierarchy(pRealHierarchy);
				return VSConstants.S_OK;
			}

			public int OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
			{
				return VSConstants.S_OK;
			}

			public int OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
			{
				return VSConstants.S_OK;
			}

			public int OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
			{
				return VSConstants.S_OK;
			}

			#endregion

			/// <summary>
			/// Returns null for a null hierarchy or an untracked project.
			/// </summary>
			public ProjectHierarchy LookupProjectByHierarchy(IVsHierarchy hierarchy)
			{
				if (hierarchy == null) return null;
				lock (_projects)
				{
					if (_projects.TryGetValue(hierarchy, out ProjectHierarchy project))
					{
						return project;
					}
				}
				return null;
			}

			public void Dispose()
			{
				_hasSolution = false;
				Dispose(ref _phpunitConfigFileWatcher);
				Dispose(ref _suoFileWatcher);
				if (_cookie > 0)
				{
					_solution.UnadviseSolutionEvents(_cookie);
					_cookie = 0;
				}

				lock (_projects)
				{
					foreach (var kv in _projects)
					{
						kv.Value.Dispose();
					}
					_projects.Clear();
				}
			}

			/// <summary>
			/// Exceptions from Dispose are swallowed and the field is always reset to default, so
			/// calling it again on the same field does nothing.
			/// </summary>
			private static void Dispose<T>(ref T obj) where T : IDisposable
			{
				if (obj != null)
				{
					try { obj.Dispose(); } catch { }
					finally { obj = default(T); }
				}
			}

			/// <summary>
			/// Compare IVsHierarchy Objects for Projects
			/// </summary>
			private sealed class IVsHierarchyProjectComparer : IEqualityComparer<IVsHierarchy>
			{
				/// <summary>
				/// Compare two projects
				/// </summary>
				public bool Equals(IVsHierarchy x, IVsHierarchy y)
				{
					// Falls back to comparing root project GUIDs. GetHashCode hashes the same
					// GUID, so hierarchies that compare equal share a bucket.
					if (x == y) return true;
					if (x == null || y == null) return false;

					x.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ProjectIDGuid, out var xguid);
					y.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ProjectIDGuid, out var yguid);
					return xguid == yguid;
				}

				public int GetHashCode(IVsHierarchy obj)
				{
					if (obj == null) return 0;
					obj.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ProjectIDGuid, out var guid);

					return guid.GetHashCode();
				}
			}

		}

		/// <summary>
		/// Tracks one test project's PHP files in _files, a case-insensitive path set guarded by
		/// lock(_files). Every effective addition or removal after initialization calls OnModified.
		/// </summary>
		internal sealed class ProjectHierarchy : IVsHierarchyEvents, IDisposable
		{
			internal SolutionHierarchy SolutionHierarchy => _solutionHierarchy;
			private IVsSolution IVsSolution => _solutionHierarchy._solution;

			private const int VSHPROPID_IntellisenseUnknown = -2062;

			#region Fields

			private uint _cookie = 0;
			private readonly SolutionHierarchy _solutionHierarchy;
			private readonly IVsHierarchy _project;
			private FileSystemWatcher _watcher = null;
			private readonly HashSet<string> _files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			#endregion

			#region Properties

			public DateTime LastModifiedTimeUtc { get; private set; }
			/// <summary>
			/// Becomes true once the background scan creates the watcher, and false again after
			/// Dispose.
			/// </summary>
			public bool IsInitialized => _watcher != null;

			public IEnumerable<string> TestFiles
			{
				get
				{
					string phpunitConfigFilePath = _solutionHierarchy.PHPUnitConfigFilePath;

					List<string> list;
					lock (_files)
					{
						// Copied under the lock so filtering and later enumeration never race with
						// watcher or hierarchy updates.
						list = new List<string>(PHPUnitHelper.SelectTestFiles(_files, phpunitConfigFilePath));
					}
					return list;
				}
			}

			public string ProjectDir { get; private set; }
			public string ProjectPath { get; private set; }
			public string ProjectName { get; private set; }

			#endregion

			#region Ctors

			public ProjectHierarchy(SolutionHierarchy solutionHierarchy, IVsHierarchy project)
			{
				_solutionHierarchy = solutionHierarchy;

				this._project = project;
				LastModifiedTimeUtc = DateTime.UtcNow;
				// Hierarchy events are advised before the scan starts, so items added during the
				// scan are still caught by OnItemAdded.
				project.AdviseHierarchyEvents(this, out _cookie);

				UpdateProjectProperties();
			}

			#endregion
			private void UpdateProjectProperties()
			{
				var pitem = new VsHierarchyItem(_project);
				ProjectPath = pitem.ProjectFile;
				ProjectName = pitem.Name;
				ProjectDir = pitem.ProjectHome;
			}

			#region Methods

			public void InitProjectContent()
			{
				//run on background thread to avoid blocking the UI on huge projects
				ThreadPool.QueueUserWorkItem((_) =>
				{
					// The order matters. Files found during the scan do not notify because
					// IsInitialized is still false. Creating the watcher marks the project
					// initialized, and the final OnModified sends one notification for the whole
					// scan.
					ReadFileList(VSConstants.VSITEMID_ROOT);
					InitProjectFileSystemWatcher();
					OnModified();
				});
			}

			private void InitProjectFileSystemWatcher()
			{
				var watcher = new FileSystemWatcher(ProjectDir);
				watcher.IncludeSubdirectories = true;

				// Only changes to files already in _files notify. New files enter through
				// hierarchy events.
				watcher.Changed += (sender, args) => OnFileChanged(args.FullPath);

				watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime;
				watcher.EnableRaisingEvents = true;

				_watcher = watcher;
			}

			private void ReadFileList(uint parentNodeId)
			{
				// Walks children by FirstChild and then NextSibling, recursing into searchable
				// folders. It stops at NIL, a failed lookup, a non-int id, or disposal.
				if (ErrorHandler.Failed(_project.GetProperty(parentNodeId, (int)__VSHPROPID.VSHPROPID_FirstChild, out var idobj)))
				{
					return;
				}

				while (idobj is int && !disposed)
				{
					int ivalue = (int)idobj;
					// VSITEMID_NIL is a uint while the property comes back as a boxed int, hence
					// the unchecked cast before comparing.
					if (ivalue == unchecked((int)VSConstants.VSITEMID_NIL))
						break;

					uint itemid = (uint)ivalue;

					if (GetItemType(itemid, out var guidType))
					{
						if (guidType == VSConstants.ItemTypeGuid.PhysicalFile_guid)
						{
							if (ErrorHandler.Succeeded(_project.GetCanonicalName(itemid, out var filename)))
							{
								AddFile(itemid, filename);
							}
						}
						else if (guidType == VSConstants.ItemTypeGuid.PhysicalFolder_guid)
						{
							if (IsEnumerableHierarchy(_project, itemid))
							{
								ReadFileList(itemid);
							}
						}
					}

					if (ErrorHandler.Failed(_project.GetProperty(itemid, (int)__VSHPROPID.VSHPROPID_NextSibling, out idobj)))
					{
						break;
					}
				}
			}

			private void AddFile(uint itemid, string filename)
			{
				bool fAdded = false;

				// Only PHP files that are project members are kept. A duplicate path makes Add
				// return false, so nothing is notified.
				if (PHPUnitHelper.IsPhpFile(filename))
				{
					if (!IsFileExcluded(itemid))
					{
						lock (_files)
						{
							fAdded |= _files.Add(filename);
						}

						if (fAdded && IsInitialized)
						{
							OnModified();
						}
					}
				}
			}

			private void RemoveFile(string filename)
			{
				if (!PHPUnitHelper.IsPhpFile(filename))
					return;

				bool removedFile;
				lock (_files)
				{
					removedFile = _files.Remove(filename);
				}
				if (removedFile)
					OnModified();
			}

			private void RemoveDirectory(string path)
			{
				bool removedFile = false;
				// The trailing separator keeps the prefix exact. Removing C:\a\b must drop
				// C:\a\b\x.php but not C:\a\bc\x.php.
				if (path[path.Length - 1] != Path.DirectorySeparatorChar)
				{
					path = path + Path.DirectorySeparatorChar;
				}

				lock (_files)
				{
					removedFile = _files.RemoveWhere(f => f.StartsWith(path, StringComparison.OrdinalIgnoreCase)) > 0;
				}

				if (removedFile)
					OnModified();
			}

			private void OnFileChanged(string filename)
			{
				bool fHan = false;

				if (PHPUnitHelper.IsPhpFile(filename))
				{
					lock (_files)
					{
						fHan = _files.Contains(filename);
					}
				}

				if (fHan)
				{
					OnModified();
				}
			}

			private void OnModified()
			{
				LastModifiedTimeUtc = DateTime.UtcNow;
				SolutionHierarchy.OnTestsChange();
			}

			/// <summary>
			/// A boolean IsNonSearchable value decides first. Otherwise the folder counts as
			/// searchable unless the second property reads boolean true. Missing or non-bool values
			/// count as searchable.
			/// </summary>
			private static bool IsEnumerableHierarchy(IVsHierarchy hierarchy, uint itemid)
			{
				if (ErrorHandler.Succeeded(hierarchy.GetProperty(itemid, (int)__VSHPROPID.VSHPROPID_IsNonSearchable, out var value))
					&& value != null && value.GetType() == typeof(bool))
				{
					return !(bool)value;
				}

				bool isUnknown = ErrorHandler.Succeeded(hierarchy.GetProperty(itemid, VSHPROPID_IntellisenseUnknown, out value))
									 && value != null && value.GetType() == typeof(bool) && (bool)value;

				return !isUnknown;
			}

			private bool IsFileExcluded(uint itemId)
			{
				// A file counts as excluded only when IsNonMemberItem reads back as boolean true.
				// Failures and non-bool values count as included.
				return ErrorHandler.Succeeded(_project.GetProperty(itemId, (int)__VSHPROPID.VSHPROPID_IsNonMemberItem, out var value))
						   && value != null && value.GetType() == typeof(bool) && (bool)value;
			}

			private bool GetItemType(uint itemId, out Guid typeGuid)
			{
				typeGuid = Guid.Empty;

				if (itemId == VSConstants.VSITEMID_ROOT ||
					itemId == VSConstants.VSITEMID_NIL) //for some reason OnItemDeleted give the NIL value
				{
					return false;
				}

				int hr = 0; // S_OK
				try
				{
					hr = _project.GetGuidProperty(itemId, (int)__VSHPROPID.VSHPROPID_TypeGuid, out typeGuid);
				}
				catch (COMException)
				{
				}

				return ErrorHandler.Succeeded(hr);
			}

			private bool GetItemFileName(uint itemId, out string filename)
			{
				filename = null;
				// True only for physical files whose canonical name is non-empty.
				if (!GetItemType(itemId, out var guidType) || guidType != VSConstants.ItemTypeGuid.PhysicalFile_guid)
					return false;

				if (ErrorHandler.Failed(_project.GetCanonicalName(itemId, out filename)) || string.IsNullOrEmpty(filename))
					return false;

				return true;
			}
			#endregion

			#region IVsHierarchyEvents

			public int OnInvalidateIcon(IntPtr hicon)
			{
				return VSConstants.S_OK;
			}

			public int OnInvalidateItems(uint itemidParent)
			{
				return VSConstants.S_OK;
			}

			public int OnItemAdded(uint itemidParent, uint itemidSiblingPrev, uint itemidAdded)
			{
				if (GetItemFileName(itemidAdded, out var filename))
				{
					AddFile(itemidAdded, filename);
				}
				return VSConstants.S_OK;
			}

			public int OnItemDeleted(uint itemid)
			{
				// A deleted file is removed singly. A deleted folder drops every tracked path
				// beneath it.
				if (GetItemType(itemid, out var typeGuid))
				{
					if (VSConstants.ItemTypeGuid.PhysicalFile_guid == typeGuid)
					{
						if (ErrorHandler.Succeeded(_project.GetCanonicalName(itemid, out var filename)))
						{
							RemoveFile(filename);
						}
					}
					else if (VSConstants.ItemTypeGuid.PhysicalFolder_guid == typeGuid)
					{
						if (ErrorHandler.Succeeded(_project.GetCanonicalName(itemid, out var filename)))
						{
							RemoveDirectory(filename);
						}
					}
				}

				return VSConstants.S_OK;
			}

			public int OnItemsAppended(uint itemidParent)
			{
				return VSConstants.S_OK;
			}

			public int OnPropertyChanged(uint itemid, int propid, uint flags)
			{
				// Changes on the root item refresh only the cached path, name and directory. The
				// watcher created from the old directory is left as is.
				if (itemid == VSConstants.VSITEMID_ROOT)
				{
					UpdateProjectProperties();
					return VSConstants.S_OK;
				}

				// Including a file in the project adds it, and excluding it removes it, each with
				// a notification when the set changes.
				if (propid == (int)__VSHPROPID.VSHPROPID_IsNonMemberItem && GetItemType(itemid, out var guidType))
				{
					if (guidType == VSConstants.ItemTypeGuid.PhysicalFile_guid)
					{
						var isExcluded = IsFileExcluded(itemid);
						if (ErrorHandler.Succeeded(_project.GetCanonicalName(itemid, out var filename)))
						{
							if (isExcluded)
							{
								RemoveFile(filename);
							}
							else
							{
								AddFile(itemid, filename);
							}
						}
					}
				}

				return VSConstants.S_OK;
			}

			#endregion
			public void Dispose()
			{
				// Set first so that a scan still running on the thread pool stops at its next
				// sibling. Unadvise errors are swallowed and the cookie is always reset.
				disposed = true;
				if (_cookie != 0)
				{
					try
					{
						_project.UnadviseHierarchyEvents(_cookie);
					}
					catch { }
					finally
					{
						_cookie = 0;
					}
				}

				if (_watcher != null)
				{
					_watcher.Dispose();
					// Clearing the watcher makes IsInitialized false, so TestContainers skips this
					// project from then on.
					_watcher = null;
				}
			}
			private bool disposed;
		}

	}
}
