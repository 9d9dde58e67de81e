using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Shell;

using Microsoft.VisualStudio.ProjectSystem;

namespace Renvilia.VisualStudio.ProjectSystem.Commands
{
	/// <summary>
	/// Handler where open command prompt command is implemented.
	/// </summary>
	internal class OpenCommandPromptCommand : ProjectCommand
	{
		/// <summary>
		/// Uncofigured project manager service.
		/// </summary>
		private IUnconfiguredProjectCommonServices UncofiguredProjectManagerService;

		/// <summary>
		/// Project manager service.
		/// </summary>
		IProjectManagerService ProjectManagerService;

		/// <summary>
		/// Environment resolver.
		/// </summary>
		private IPhpEnvironmentResolverService PhpEnvironmentResolverService;

		/// <summary>
		/// Command ID 65538 within the group registered by PhpProjectCommandSetHandler.
		/// </summary>
		public OpenCommandPromptCommand(IUnconfiguredProjectCommonServices unconfiguredProjectService, IProjectManagerService projectService, IPhpEnvironmentResolverService phpEnvironmentResolverService)
			: base(65538)
		{
			this.UncofiguredProjectManagerService = unconfiguredProjectService;
			this.ProjectManagerService = projectService;
			this.PhpEnvironmentResolverService = phpEnvironmentResolverService;
		}

		public async override Task<bool> ExecuteCommandAsync(System.Collections.Immutable.IImmutableSet<Microsoft.VisualStudio.ProjectSystem.IProjectTree> nodes, long commandId, bool focused, long commandExecuteOptions, nint variantArgIn, nint variantArgOut)
		{
			// Use path of the selected node.
			var projectTree = nodes.First();
			// The status check enables this only for one selected root or folder node, so the
			// first node is the folder to open.
			return OpenCommandPrompt(projectTree.IsRoot() ? Path.GetDirectoryName(projectTree.FilePath) : projectTree.FilePath);
		}

		public override Task<CommandStatusResult> GetCommandStatusAsync(System.Collections.Immutable.IImmutableSet<Microsoft.VisualStudio.ProjectSystem.IProjectTree> nodes, long commandId, bool focused, string commandText, CommandStatus progressiveStatus)
		{
			// Supported is kept in both outcomes so the command is claimed and hidden rather than
			// passed to other handlers.
			var status = CommandStatus.Supported | CommandStatus.Invisible;
			// Single node has to be selected, so we can know, thge project path.
			if (nodes.Count == 1)
			{
				var projectTree = nodes.First();
				// Project root and folders can have this command menu item.
				if (projectTree.IsRoot() || projectTree.IsFolder())
				{
					status = CommandStatus.Enabled | CommandStatus.Supported;
				}
			}

			return GetCommandStatusResult.Handled(commandText, status);
		}

		/// <summary>
		/// Open command prompt on PHP project dir or project file dir.
		/// </summary>
		/// <param name="path">Path on file system.</param>
		/// <param name="subtitle">Subtitle, PHP project name will be used when null or empty string.</param>
		/// <returns>True on success.</returns>
		internal bool OpenCommandPrompt(string path, string subtitle = null)
		{
			// Shell execute must be off, otherwise the environment variables set below are ignored
			// when starting the process.
			System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"));
			startInfo.UseShellExecute = false;
			startInfo.WorkingDirectory = path;

			// Changint project name to cmd prompt title.
			var projectName = this.UncofiguredProjectManagerService.Project.GetProjectName();
			// /K keeps the console open after the title command runs. The title is escaped because
			// it is part of a command line.
			startInfo.Arguments = string.Format("/K \"title {0} Command Prompt\"", EscapeCommandText(string.IsNullOrEmpty(subtitle) ? projectName : subtitle));

			// Get PHP path to append tooo cmd path environment var.
			var phpPath = this.EnsurePhpInterpreterPath();

			// Use directory of the PHP executable.
			if (!String.IsNullOrEmpty(phpPath))
			{
				// PATH needs the folder, not the executable itself.
				phpPath = Microsoft.VisualStudioTools.CommonUtils.GetParent(phpPath);
			}

			// An empty path skips this check and PATH gets an empty PHP entry; only a set but
			// missing folder throws.
			if (!String.IsNullOrEmpty(phpPath) && !Directory.Exists(phpPath))
				throw new InvalidOperationException("Select environment first!");

			// Remove case-sensitive duplicates such as "Path" and "PATH"
			// Inherit default environment variables and modify them.
			foreach (var item in PathUtils.MergeEnvironments(Environment.GetEnvironmentVariables().AsEnumerable<string, string>(), new[] { new KeyValuePair<string, string>("PATH", phpPath) }, new[] { "PATH" }))
			{
				// Assigned one by one so the merged values replace what the start info inherited.
				startInfo.EnvironmentVariables[item.Key] = item.Value;
			}

			Process.Start(startInfo);
			return true;
		}

		/// <summary>
		/// Escapes characters with a special meaning for the command interpreter.
		/// </summary>
		private static string EscapeCommandText(string text)
		{
			if (string.IsNullOrEmpty(text))
				return text;

			var builder = new System.Text.StringBuilder(text.Length);
			foreach (var ch in text)
			{
				// Quotes are dropped because they would end the quoted title argument.
				if (ch == '"')
					continue;

				// The caret is the console's escape character, so each special character gets one
				// before it. For example "a&b" becomes "a^&b".
				if (ch == '^' || ch == '&' || ch == '|' || ch == '<' || ch == '>')
					builder.Append('^');

				builder.Append(ch);
			}

			return builder.ToString();
		}

		/// <summary>
		/// Ensures that we have phpexe.exe and returns there path.
		/// </summary>
		public string EnsurePhpInterpreterPath()
		{
			return GetPhpInterpreterPathInternal(verify: true);
		}

		private string GetPhpInterpreterPathInternal(bool verify = false)
		{
			var phpProject = ProjectManagerService.GetPhpProject(UncofiguredProjectManagerService.Project);
			if (phpProject != null && phpProject.Environment != null)
			{
				if (phpProject.Environment.Id.IsPhp)
				{
					if (verify)
					{
						// Opening the issue wizard may let the user repair the environment; if it
						// is cancelled the whole command is cancelled.
						if (!VisualStudio.Shell.Services.ProjectCreatorService.OpenIssuesWizard(phpProject.Environment, IssueFlags.Valid))
						{
							throw new OperationCanceledException();
						}
					}

					// Null when there is no resolver or it finds no executable; the caller then
					// skips the PATH checks.
					return this.PhpEnvironmentResolverService?.ResolveExecutable(phpProject)?.ExecutablePath;
				}
			}

			return null;
		}
	}
}
