/*
 * Runs the new-project wizard's creation step. CreateProjectAsync first builds the project node
 * and resolves its PHP environment. It then runs up to three passes of automatic issue fixes
 * through an elevated host and lets the selected framework write its files before the base class
 * finishes. Status text goes through UpdateStatusText, and the wizard itself is the
 * IProgress<string> sink that framework code reaches through NewProjectHost. The host bundles the
 * resolver, the environment, the folder and the wizard as settings storage, and it finds a PHP
 * executable for composer sessions.
 */
namespace PHP.Project.GUI.CreateProjectWizard
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows.Controls;
	using WizardDialogResources = PHP.Project.GUI.Resources.WizardDialogResources;
	using Renvilia.PHP.Nodes.Project;
	using Renvilia.PHP.Nodes.Frameworks;
	using Renvilia.PHP.Nodes.Providers;
	using Renvilia.VisualStudio.Elevator;
	using Renvilia.VisualStudio.Shell;
	using Renvilia.PHP.Nodes.Environments;

	internal class NewProjectWizard : NewProjectWizardAbstract, IProgress<string>
	{
		protected override string TelemetryEventName => "CreateProject";

		public NewProjectWizard(NewProjectModel model)
			: base(model, WizardDialogResources.NewProjectWizardTitle)
		{
		}

		/// <summary>
		/// Creates pages to show.
		/// </summary>
		public override IEnumerable<Page> CreatePages()
		{
			// Select Template:
			yield return new SelectTemplatePage(Model, () =>
			{
				// Lets the template page advance the wizard, for example on a double click,
				// without knowing the page sequence.
				PageSequence.MoveCurrentToNext();
			});

			//
			yield return new ProjectPropertiesPage(Model);
		}

		#region IProgress

		/// <summary>
		/// Report the status of current project creation.
		/// </summary>
		void IProgress<string>.Report(string value)
		{
			// Progress messages are shown only while a creation is pending; reports that arrive at
			// any other time are dropped.
			if (IsPendingCreate)
			{
				UpdateStatusText(null, value);
			}
		}

		#endregion

		/// <summary>
		/// Performs potential environment fixups.
		/// </summary>
		private async Task<IPhpEnvironment> ValidateEnvironment(IProjectFolder node, PhpEnvironmentId id, IElevatedHost elevator, CancellationToken ct)
		{
			var env = await ResolveService.ResolveEnvironmentAsync(node, id);

			// resolve environment issues:
			if (env != null)
			{
				const int maximumNumberOfPasses = 3;

				// Each pass validates again because a fix may expose or remove other issues. The
				// loop stops early once a pass attempts no fix, and the limit of three passes
				// stops fixes that keep failing from repeating forever.
				for (int pass = 0; pass < maximumNumberOfPasses; ++pass)
				{
					var issues = env.Validate();
					var fixes = await this.ResolveIssuesAsync(issues, elevator, ct);
					if (fixes == 0)
					{
						break;
					}
				}
			}

			//
			return env;
		}

		/// <summary>
		/// Tries to fix the given environment issues.
		/// </summary>
		/// <returns>Number of attempted fixes.</returns>
		private async Task<int> ResolveIssuesAsync(IEnumerable<IEnvironmentIssue> issues, IElevatedHost elevator, CancellationToken ct)
		{
			int fixes = 0;

			foreach (var issue in issues)
			{
				ct.ThrowIfCancellationRequested();

				// Only issues flagged both CanFix and AutoFix are tried. The count grows before
				// TryFixAsync runs, so a fix that throws still counts as attempted.
				if ((issue.Flags & IssueFlags.CanFix) != 0 && (issue.Flags & IssueFlags.AutoFix) != 0)
				{
					fixes++;
					UpdateStatusText(null, issue.Description);

					try
					{
						await issue.TryFixAsync(elevator);
					}
					catch (Exception e)
					{
						// Cancellation propagates and aborts creation; any other failure is
						// tracked, and the remaining issues are still tried.
						if (ErrorHandlerHelpers.IsCancelledException(e))
						{
							throw;
						}

						TrackHelpers.TrackException(e, null, null);
					}
				}
			}

			//
			return fixes;
		}

		protected override async Task<string> CreateProjectAsync(CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			//
			UpdateStatusText("Verifying PHP installation ...", "");

			var node = CreateProjectNode(out var envid);

			// The elevated host is disposed at the end of this block, so environment fixes and
			// framework file creation must both finish inside it.
			using (var elevator = ElevatedHostProvider.CreateHost())
			{
				// env may be null when resolution finds nothing; it is passed to the framework
				// host as it is.
				var env = await ValidateEnvironment(node, envid, elevator, cancellationToken);

				// create the framework files:
				if (Model.Framework != null && Model.Framework.CanCreateNewProject)
				{
					UpdateStatusText("Copying new files ...", "");
					await Model.Framework.CreateNewProjectAsync(new NewProjectHost(this, env, envid, node), cancellationToken);
				}
			}

			//
			return await base.CreateProjectAsync(cancellationToken);
		}

		#region INewProjectHost - Implementation

		/// <summary>
		/// Implements <see cref="INewPhpProjectHost"/> to be passed to the framework.
		/// </summary>
		private class NewProjectHost : INewPhpProjectHost
		{
			public NewProjectHost(NewProjectWizard self, IPhpEnvironment env, PhpEnvironmentId envid, IProjectFolder folder)
			{
				this.ResolveService = self.ResolveService;
				this.Environment = env;
				this.Settings = self;
				this.EnvId = envid;
				this.Folder = folder;
				this.Progress = self;
			}

			IProjectFolder Folder { get; }

			IProgress<string> Progress { get; }

			PhpEnvironmentId EnvId { get; }

			IPhpEnvironment Environment { get; }

			public string ProjectName => this.Folder.ProjectName;

			public string ProjectDir => this.Folder.ProjectDir;

			public IProjectSettingsStorage Settings { get; }

			IPhpEnvironmentResolverService ResolveService { get; }

			public INewProjectComposerSession CreateComposerSession()
			{
				string working_dir = null;

				// prefer environment php.exe
				var env = this.Environment;
				// An installed environment's Id.Path is tried first; the variable holds a file
				// path, which is checked with File.Exists below.
				if (env?.IsInstalled == true)
				{
					working_dir = env.Id.Path;
				}

				// use anything we can find
				if (working_dir == null || !System.IO.File.Exists(working_dir))
				{
					var exe = this.ResolveService.ResolveExecutable(this.Folder);
					if (exe != null)
					{
						working_dir = exe.ExecutablePath;
					}
				}

				//
				if (working_dir == null || !System.IO.File.Exists(working_dir))
				{
					// Reached when neither the environment path nor the resolver's executable
					// exists on disk.
					throw new InvalidOperationException("Cannot find any 'php.exe' to run composer.");
				}

				//
				return new ComposerSession(this.ProjectDir, working_dir, Progress);
			}

			public void UpdateStatus(string status)
			{
				this.Progress.Report(status);
			}
		}

		#endregion
	}
}
