using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Connected.ConnectedUser;
using Microsoft.VisualStudio.Shell.Flavor;
using Microsoft.VisualStudio.Shell.Interop;
using System.IO;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudioTools;

using Renvilia.VisualStudio.Shell.Interop;
using PHP.Project;

namespace Renvilia.VisualStudio.Shell
{
	public static class ShellUtils
	{
		private const uint ToolWindowCreateFlags = 0x200000;
		private const int FrameModePropertyId = -3008;
		private const int DefaultProjectDesignerEditorPropertyId = -2088;

		/// <summary>
		/// Maintain a single instance of the IVsConnectedIdeUserContext interface.
		/// </summary>
		private static IVsConnectedIdeUserContext s_ideuserctx;

		/// <summary>
		/// Get Product Name. This is the "Microsoft Visual Studio" or other.
		/// </summary>
		public static string GetProductName()
		{
			string name;
			Services.IVsUIShell.GetAppName(out name);
			return name;
		}

		/// <summary>
		/// Get the GUID of a project from its hierarchy.
		/// </summary>
		public static Guid GetProjectGuidFromHierarchy(IVsHierarchy hierarchy)
		{
			Guid projGuid;
			try
			{
				hierarchy.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ProjectIDGuid, out projGuid);
			}
			catch
			{
				projGuid = Guid.Empty;
			}
			return projGuid;
		}

		public static IVsHierarchy GetProjectHierarchy(IServiceProvider serviceProvider, Project project)
		{
			IVsHierarchy hierarchy = null;

			if (serviceProvider != null && project != null)
			{
				var solution = Services.GetService<IVsSolution>(serviceProvider);

				if (solution != null)
				{
					solution.GetProjectOfUniqueName(project.UniqueName, out hierarchy);
				}
			}

			return hierarchy;
		}

		/// <summary>
		/// Gets inner hierarchy (for nested hierarchies).
		/// </summary>
		private static object GetInnerHierarchy(IVsHierarchy project)
		{
			if (project != null)
			{
				object value;
				if (project.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_Root, out value) == VSConstants.S_OK && value != null)
				{
					// Reading "A || B && C" as "A || (B && C)": a non-int value always goes on to
					// pointer conversion, while an int goes on only when it is neither the NIL nor
					// the ROOT item id, since those ids are not COM pointers.
					if (!(value is int) || (int)value != unchecked((int)VSConstants.VSITEMID_NIL) && (int)value != unchecked((int)VSConstants.VSITEMID_ROOT))
					{
						// The boxed value may be an int or a long depending on process bitness;
						// any other type gives IntPtr.Zero and the method returns null.
						var pUnknown = value.AsIntPtrForObject();
						if (pUnknown != IntPtr.Zero)
						{
							try
							{
								// A failure to wrap the pointer is swallowed, so callers only ever
								// see null for "no inner object".
								return Marshal.GetObjectForIUnknown(pUnknown);
							}
							catch
							{
							}
						}
					}
				}
			}
			return null;
		}

		public static global::PHP.Project.IPhpProject GetPhpProjectInner(this IVsHierarchy project)
		{
			var projectHolder = project as global::PHP.Project.IPhpProjectHolder;
			if (projectHolder != null)
			{
				return projectHolder.PhpProjectObj as global::PHP.Project.IPhpProject;
			}
			else
			{
				return GetInnerHierarchy(project) as global::PHP.Project.IPhpProject;
			}
		}

		public static global::PHP.Project.IPhpProject GetPhpProject(IVsHierarchy project)
		{
			var php = GetPhpProjectInner(project);
			if (php != null)
			{
				// The holder returned by the inner project must be a PhpProjectHolder, otherwise
				// this cast throws InvalidCastException.
				return (global::PHP.Project.IPhpProject)((global::PHP.Project.PhpProjectHolder)php.GetPhpProjectHolder()).PhpProjectObj;
			}
			else
			{
				return null;
			}
		}

		public static Project GetProject(this IVsHierarchy hierarchy)
		{
			object val;
			if (ErrorHandler.Failed(hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out val)))
				return null;

			return val as Project;
		}

		public static string GetInstallDirectory()
		{
			string installDir = null;

			IVsShell shell = Services.IVsShell;

			if (shell != null)
			{
				object installDirAsObject = null;
				shell.GetProperty((int)__VSSPROPID.VSSPROPID_InstallDirectory, out installDirAsObject);

				if (installDirAsObject != null)
				{
					installDir = installDirAsObject as string;
				}
			}

			return installDir;
		}

		/// <summary>
		/// Attempts to find the specified giving MSBuild project with the given name as a Visual
		/// Studio project inside of the currently open solution.
		/// </summary>
		/// <param name="sp">
		/// Service provider used for obtaining VS services.
		/// </param>
		/// <param name="projectPath">
		/// The path to the MSBuild project file.
		/// </param>
		/// <param name="projectName">
		/// The name of the project inside the build file (can be retrieved from the MSBuild project).
		/// </param>
		/// <returns>
		/// A Project representing the corresponding Visual Studio project, or null if the project is not
		/// currently part of the solution.
		/// </returns>
		public static EnvDTE.Project FindProjectInSolution(IServiceProvider sp, string projectPath, string projectName)
		{
			var project = FindProjectHierarchyInSolution(sp, projectPath, projectName);
			return project?.Project;
		}

		public static VsHierarchyItem FindProjectHierarchyInSolution(IServiceProvider sp, string projectPath, string projectName)
		{
			// Both sides get a trailing backslash so "C:\a" and "C:\a\" compare equal.
			projectPath = PathUtils.EnsureTrailingBackSlash(projectPath);

			IVsSolution solution = (IVsSolution)Services.GetService<IVsSolution>(sp);

			Guid empty = Guid.Empty;
			IEnumHierarchies hierarchies;
			solution.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION, ref empty, out hierarchies);
			VsHierarchyItem websiteProject = null;

			if (hierarchies != null)
			{
				var currenthierarchy = new IVsHierarchy[1];
				uint fetched;

				// Next returns S_OK (0) while items remain; the loop also stops when nothing was
				// fetched.
				while (hierarchies.Next(1, currenthierarchy, out fetched) == 0 && fetched > 0)
				{
					var item = new VsHierarchyItem(VSConstants.VSITEMID_ROOT, currenthierarchy[0]);

					if (string.Compare(PathUtils.EnsureTrailingBackSlash(item.ProjectDir), projectPath, StringComparison.OrdinalIgnoreCase) == 0)
					{
						// Website projects match on folder alone and are only remembered; a
						// non-website project with the same folder and file name returns at once
						// and wins. If several website projects share the folder, the last one
						// enumerated is returned.
						if (item.IsWebSiteProject)
						{
							websiteProject = item;
						}
						else if (string.Compare(projectName, Path.GetFileNameWithoutExtension(item.ProjectFile), StringComparison.OrdinalIgnoreCase) == 0)
						{
							return item;
						}
					}
				}
			}

			return websiteProject;
		}

		/// <summary>
		/// Gets a user-presentable message from an exception. This handles exceptions
		/// that may have additional information in the inner exception (such as
		/// NoTargetsFoundExceptions) or are Aggregate exceptions.
		/// </summary>
		public static string GetMessageFromException(Exception ex)
		{
			if (ex is AggregateException)
			{
				// Flatten unwraps nested aggregates, and InnerException is the first of them, so
				// any other inner exceptions are not reported.
				ex = ((AggregateException)ex).Flatten().InnerException;
			}

			var message = ex.Message;

			if (ex.InnerException != null)
			{
				// Only one level of inner message is appended, e.g. "Build failed." + " " + "No
				// targets found.".
				message += " ";
				message += ex.InnerException.Message;
			}

			return message;
		}

		/// <summary>
		/// Shows the tool window of type <typeparamref name="TType"/>, having the package that
		/// registers it create the window on first use; <paramref name="toolWindowPane"/> is the
		/// window's pane, or null when no package provides the window.
		/// </summary>
		public static void ShowToolWindow<TType>(out TType toolWindowPane) where TType : ToolWindowPane
		{
			ThreadHelper.ThrowIfNotOnUIThread();
			toolWindowPane = null;
			var shell = Services.IVsUIShell;
			var windowGuid = typeof(TType).GUID;
			if (shell != null && ErrorHandler.Succeeded(shell.FindToolWindow((uint)__VSFINDTOOLWIN.FTW_fForceCreate, ref windowGuid, out var frame)) && frame != null)
			{
				if (ErrorHandler.Succeeded(frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out var view)))
				{
					toolWindowPane = view as TType;
				}
				ErrorHandler.ThrowOnFailure(frame.Show());
			}
		}

		public static bool IsPackageInstalled(string packageGuid)
		{
			try
			{
				IVsShell shellcheck = Services.IVsShell;

				if (shellcheck != null)
				{
					// A malformed GUID string throws FormatException here, which the catch turns
					// into false.
					Guid packageToBeLoadedGuid = new Guid(packageGuid);
					int isInstalled;
					shellcheck.IsPackageInstalled(ref packageToBeLoadedGuid, out isInstalled);

					return isInstalled == 1;
				}
			}
			catch { }

			return false;
		}

		public static bool IsVSRunningElevated()
		{
			bool isElevated = false;
			try
			{
				var service3 = Services.IVsShell as IVsShell3;
				if (service3 != null)
				{
					service3.IsRunningElevated(out isElevated);
				}
			}
			catch { }

			return isElevated;
		}

		public static DialogResult ShowMessageBox(IServiceProvider serviceProvider, string message, MessageBoxButtons buttons = MessageBoxButtons.OK,
			MessageBoxIcon icon = MessageBoxIcon.Exclamation, string caption = null, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
		{
			var uiShell = Services.GetService<IVsUIShell>(serviceProvider);

			if (string.IsNullOrEmpty(caption))
			{
				uiShell.GetAppName(out caption);
			}

			MessageBoxOptions options = 0;
			// Right-to-left UI cultures need both flags so text aligns and reads right to left.
			if (System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
			{
				options |= MessageBoxOptions.RightAlign;
				options |= MessageBoxOptions.RtlReading;
			}

			var res = DialogResult.Cancel; // Default value.

			using (var pwnd = new DialogParentWindow(IntPtr.Zero, true, serviceProvider))
			{
				res = MessageBox.Show(pwnd, message, caption, buttons, icon, defaultButton, options);
			}

			return res;
		}

		public static bool IsProjectOfKind(this IVsHierarchy hierarchy, Guid kind)
		{
			if (hierarchy == null)
			{
				return false;
			}

			if (hierarchy is IVsAggregatableProjectCorrected aggProject)
			{
				if (aggProject.GetAggregateProjectTypeGuids(out var projKinds) != VSConstants.S_OK)
					return false;

				// Empty segments, such as the one after a trailing ';', are skipped; a non-empty
				// segment that is not a GUID throws FormatException to the caller.
				foreach (var candidate in projKinds.Split(';'))
				{
					if (!string.IsNullOrEmpty(candidate))
					{
						Guid g = new Guid(candidate);
						if (kind.Equals(g))
						{
							return true;
						}
					}
				}
			}

			return false;
		}

		public static ITextView ToITextView(IVsTextView vsTextView)
		{
			var asUser = (vsTextView as IVsUserData);
			// The type check comes first so that asUser is known to be non-null for GetData below.
			if (!(vsTextView is IVsUserData))
				throw new InvalidOperationException("The IVsTextView shims should allow us to cast to IVsUserData");

			Guid converterView = DefGuidList.guidIWpfTextViewHost;
			ErrorHandler.ThrowOnFailure(asUser.GetData(ref converterView, out var converterHost));

			// Yields null if the stored data is not an IWpfTextViewHost.
			return (converterHost as IWpfTextViewHost)?.TextView;
		}

		public static IWpfTextViewHost GetWpfTextViewHost(IVsTextView viewAdapter)
		{
			return Services.ComponentModel.GetService<IVsEditorAdaptersFactoryService>().GetWpfTextViewHost(viewAdapter);
		}

		public static System.Drawing.Font FontFromUIDLGLOGFONT(UIDLGLOGFONT logFont)
		{
			// map the LOGFONT to the Winform type
			char[] faceNameArray = new char[logFont.lfFaceName.Length];
			int i = 0;
			foreach (ushort c in logFont.lfFaceName)
			{
				faceNameArray[i++] = (char)c;
			}
			string faceName = new string(faceNameArray);
			// A negative LOGFONT height is the character height in pixels, so -12 becomes a 12
			// pixel font.
			float height = -logFont.lfHeight;    // LOGFONT height is usually negative
			System.Drawing.FontStyle style = System.Drawing.FontStyle.Regular;
			if (logFont.lfItalic > 0)
			{
				style |= System.Drawing.FontStyle.Italic;
			}
			if (logFont.lfUnderline > 0)
			{
				style |= System.Drawing.FontStyle.Underline;
			}
			if (logFont.lfStrikeOut > 0)
			{
				style |= System.Drawing.FontStyle.Strikeout;
			}
			// 400 is the normal weight; anything heavier, e.g. 600 or 700, is shown as bold.
			if (logFont.lfWeight > 400)
			{
				style |= System.Drawing.FontStyle.Bold;
			}
			// Pixel units match the pixel height taken from lfHeight.
			System.Drawing.GraphicsUnit gu = System.Drawing.GraphicsUnit.Pixel;
			byte charset = logFont.lfCharSet;

			return new System.Drawing.Font(faceName, height, style, gu, charset);
		}

		/// <summary>
		/// Gets the Font the user currently specifies for Environment Fonts and Colors -> Dialog Font.
		/// </summary>
		/// <returns>The dialog font specified by the user in Tools->Options->Fonts and Colors for Dialog Fonts.</returns>
		public static System.Drawing.Font GetHostUIFont()
		{
			var hostLocale2 = Services.GetService<IUIHostLocale2, IUIHostLocale>();
			if (hostLocale2 != null)
			{
				UIDLGLOGFONT[] logfonts = new UIDLGLOGFONT[1];
				// Any non-negative HRESULT counts as success.
				if (hostLocale2.GetDialogFont(logfonts) >= 0)
				{
					return FontFromUIDLGLOGFONT(logfonts[0]);
				}
			}

			return null;
		}

		public static Version GetVSVersion()
		{
			var shell = Services.IVsShell;
			if (shell == null)
			{
				return null;
			}

			// The release version is a dotted string; only the first two parts are used, so
			// "major.minor.build" yields Version(major, minor). Fewer than two parts, or
			// non-numeric ones, give null.
			shell.GetProperty((int)__VSSPROPID5.VSSPROPID_ReleaseVersion, out var boxedMajMin);
			if (boxedMajMin != null)
			{
				if (boxedMajMin is string majMin)
				{
					var parts = majMin.Split('.');
					if (parts.Length >= 2 && int.TryParse(parts[0], out int major) && int.TryParse(parts[1], out int minor))
					{
						return new Version(major, minor);
					}
				}
			}

			return null;
		}

		public static IntPtr AsIntPtrForObject(this object pvar)
		{
			if (pvar is IntPtr)
			{
				return (IntPtr)pvar;
			}

			if (IntPtr.Size == 4)
			{
				if (!(pvar is int))
				{
					return IntPtr.Zero;
				}

				return new IntPtr((int)pvar);
			}

			if (IntPtr.Size == 8)
			{
				if (!(pvar is long))
				{
					return IntPtr.Zero;
				}

				return new IntPtr((long)pvar);
			}
			else
			{
				return IntPtr.Zero;
			}
		}

		public static void CreateToolWindow(object toolObj, string title)
		{
			// A fresh GUID per call means every call creates a separate window instead of reusing
			// an existing one.
			var id = Guid.NewGuid();
			var clsid = Guid.Empty; // View
			IVsWindowFrame windowFrame;

			Services.IVsUIShell.CreateToolWindow(
				ToolWindowCreateFlags,
				0,
				toolObj,
				ref clsid,
				ref id,
				ref clsid,
				null,
				title,
				null,
				out windowFrame);

			if (windowFrame == null)
				throw new InvalidOperationException();

			// The window is docked as an MDI child, i.e. it opens in the document area.
			windowFrame.SetProperty(FrameModePropertyId, VSFRAMEMODE.VSFM_MdiChild);

			ErrorHandler.ThrowOnFailure(windowFrame.Show());
		}

		public static IVsWindowFrame OpenItemWithSpecific(
		this IVsProject3 project,
		uint id,
		Guid editorType)
		{
			return OpenItemWithSpecific(project, id, editorType, VSConstants.LOGVIEWID_Primary);
		}

		//
		// Summary:
		//     Displays a file in the designated IDE view.
		//
		// Parameters:
		//   project:
		//     The project to open the item in.
		//
		//   id:
		//     Item identifier.
		//
		//   editorType:
		//     [in] GUID of the editor type. Using GUID_Null causes OpenWith which results in
		//     the Open With dialog box being displayed and lets the user choose the editor
		//     with which to open the file.
		//
		//   logicalView:
		//     [in] Identifies the physical view that is to be mapped to a logical view. Pass
		//     LOGVIEWID_Primary to open the default view. This parameter is ignored if GUID_Null
		//     is passed in for the editorType parameter.
		public static IVsWindowFrame OpenItemWithSpecific(
			this IVsProject3 project,
			uint id,
			Guid editorType,
			Guid logicalView)
		{
			// If the item cannot be opened directly, the root is reopened with an empty logical
			// view, and the requested view is then activated through the document view when it
			// supports multiple views.
			if (Microsoft.VisualStudio.ErrorHandler.Failed(project.OpenItemWithSpecific(id, 0, ref editorType, "", ref logicalView, new System.IntPtr(-1), out var frame)))
			{
				Guid EmptyGuid = Guid.Empty;
				if (Microsoft.VisualStudio.ErrorHandler.Succeeded(project.ReopenItem(VSConstants.VSITEMID_ROOT, ref editorType, "", ref EmptyGuid, new System.IntPtr(-1), out frame)))
				{
					if (frame != null)
					{
						if (Microsoft.VisualStudio.ErrorHandler.Succeeded(frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out var docViewAsObj)))
						{
							if (docViewAsObj is IVsMultiViewDocumentView docView)
							{
								docView.ActivateLogicalView(ref logicalView);
							}
						}
					}
				}
			}

			return frame;
		}

		public static bool HasProjectDesignerEditor(IVsHierarchy hierProj, out Guid editorGuid)
		{
			// Returns false both when the property is unavailable and when it is present but an
			// empty GUID.
			return Microsoft.VisualStudio.ErrorHandler.Succeeded(hierProj.GetGuidProperty(VSConstants.VSITEMID_ROOT, DefaultProjectDesignerEditorPropertyId, out editorGuid)) && editorGuid != Guid.Empty;
		}

		public static bool OpenProjectPropertyPage(IVsHierarchy hierProj, Guid pageGuid)
		{
			if (HasProjectDesignerEditor(hierProj, out var designerGuid))
			{
				var project = hierProj as IVsProject3;

				if (project == null)
				{
					// The PHP project lookup runs on the UI thread; if it is not an IVsProject3
					// either, no page is opened.
					project = GetUIThread().Invoke(() => GetPhpProject(hierProj) as IVsProject3);
				}

				if (project != null)
				{
					// The page GUID is passed as the logical view, which selects the page inside
					// the project designer.
					var frame = project.OpenItemWithSpecific(VSConstants.VSITEMID_ROOT, designerGuid, pageGuid);

					if (frame != null)
					{
						frame.Show();
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Gets the IDE user's email, or null if no user was found or did not log in.
		/// </summary>
		public static string IdeMail
		{
			get
			{
				try
				{
					// Any failure from the connected-user service yields null instead of an
					// exception.
					return IdeUserCtx?.CurrentSession?.EmailAddress;
				}
				catch
				{
				}
				return null;
			}
		}


		/// <summary>
		/// Gets instance of IVsConnectedIdeUserContext singleton.
		/// </summary>
		private static IVsConnectedIdeUserContext IdeUserCtx
		{
			get
			{
				// Only a non-null service is cached; a null result is requested again on the next
				// access.
				if (s_ideuserctx == null)
				{
					s_ideuserctx = Services.GetService<IVsConnectedIdeUserContext, SVsConnectedUserService>();
				}

				return s_ideuserctx;
			}
		}

		/// <summary>
		/// Restarts the current instance of the elevated Visual Studio.
		/// </summary>
		public static void RestartVisualStudioElevated()
		{
			// Restart ourselves elevated:
			Services.GetService<IVsShell4, SVsShell>().Restart((uint)__VSRESTARTTYPE.RESTART_Elevated);
		}

		public static UIThreadBase GetUIThread()
		{
			return UIThreadExtensions.GetUIThread(Services.GlobalProvider);
		}
	}
}
