/*
 * Lets the user pick a PHP version for the new project and warns when that choice clashes with the
 * selected framework. The constructor fills the version combo box from every executable provider,
 * preselects an entry and shows the initial warning. After that, the combo selection is written to
 * Model.Platform, and model changes to Platform or Framework run the warning check again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Nodes.Frameworks;
using PHP.VisualStudio.Language.Nodes.Frameworks;
using System.Security.Permissions;
using Renvilia.VisualStudio.Shell;

namespace PHP.Project.GUI.CreateProjectWizard
{
	/// <summary>
	/// Interaction logic for ProjectPropertiesPage.xaml
	/// </summary>
	internal partial class ProjectPropertiesPage : Page
	{
        public NewProjectModel Model => (NewProjectModel)this.DataContext;

        public IProjectCreatorService Creator => this.Model.ProjectCreator;

        public ProjectPropertiesPage(NewProjectModel model)
		{

			this.DataContext = model ?? throw new ArgumentNullException("model");

			this.InitializeComponent();

			this.PHPVersionComboBox.ItemsSource = CollectPlatforms(out var initial);
			this.PHPVersionComboBox.SelectedItem = initial;

			this.UpdatePlatformWarning();
			
			model.PropertyChanged += Model_PropertyChanged;
		}

		private void Model_PropertyChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (e.Property.Name == nameof(Model.Platform) ||
				e.Property.Name == nameof(Model.Framework))
			{
				UpdatePlatformWarning();
			}
		}

		/// <summary>
		/// Fallback text used when a failed requirement gives no error of its own; requirement
		/// types other than these two yield null.
		/// </summary>
		private static string ImplicitErrorText(IPhpFramework framework, IPhpFrameworkRequirement requirement)
		{
			if (requirement is PhpVersionRequirement) return $"Not recommended for {framework.Name}";
			if (requirement is PhpExtensionRequirement) return $"Missing extensions for {framework.Name}";
			return null;
		}

		private void SetPlatformWarning(bool visible, string text = null)
		{
			if (visible)
			{
				VersionWarningTextBlock.Text = text;
				VersionWarningPanel.Visibility = Visibility.Visible;
			}
			else
			{
				// Hidden, unlike Collapsed, keeps the panel's layout space, so the page does not
				// shift when the warning toggles.
				VersionWarningPanel.Visibility = Visibility.Hidden;
			}
		}

		private void UpdatePlatformWarning()
		{
			var platform = Model.Platform;
			if (platform != null && platform.Version != null)
			{
				var reqs = this.Model.Framework?.Requirements;
				if (reqs != null && reqs.Length != 0)
				{
					// Only the first failed requirement is shown, and a requirement failure takes
					// priority over the development-version warning.
					foreach (var requirement in reqs)
					{
						if (!requirement.Validate(platform.Version, platform.ExecutablePath, out var error))
						{
							SetPlatformWarning(true, error ?? ImplicitErrorText(Model.Framework, requirement));
							return;
						}
					}
				}

				//
				if (platform.IsDevelopment == true)
				{
					SetPlatformWarning(true, "Development version");
					return;
				}
			}

			SetPlatformWarning(false);
		}

		private IEnumerable<PlatformModel> CollectPlatforms(out PlatformModel selected)
		{
			var providers = Services.ComponentModel.GetExtensions<IPhpExecutableProvider>();

			// collect
			var all = new Dictionary<Version, PhpExecutable>();
			// Entries are keyed by major.minor, so 8.1.2 and 8.1.5 share the key 8.1; versions
			// below MinPhpVersion are skipped.
			foreach (var exe in providers.SelectMany(p => p.GetExecutables()))
			{
				if (exe.Version < PlatformModel.MinPhpVersion)
				{
					continue;
				}

				//
				var mmversion = new Version(exe.Version.Major, exe.Version.Minor);

				// prefer the stable version over development version
				// prefer the installed version
				if (!all.TryGetValue(mmversion, out var preferred) ||
					(!preferred.Exists && exe.Exists) ||
					(preferred.IsDevelopment && !exe.IsDevelopment))
				{
					all[mmversion] = exe;
				}
			}

			//
			var list = new List<PlatformModel>(all.Values.Select(exe => new PlatformModel(exe)));
			if (list.Count != 0)
			{
				list.Sort((a, b) => a.Version.CompareTo(b.Version));
				// After the ascending sort, the highest installed stable version is preselected,
				// or else the highest stable one; if only development builds are found, the
				// selection stays null.
				selected = list.LastOrDefault(p => p.IsInstalled && p.IsDevelopment == false) ?? list.LastOrDefault(p => p.IsDevelopment == false);
			}
			else
			{
				selected = null;
			}

			//
			return list;
		}

		private PlatformModel UpdatePlatform()
		{
			// Returns the assigned value, which is null when nothing is selected or the selected
			// item is not a PlatformModel.
			return this.Model.Platform = this.PHPVersionComboBox.SelectedItem as PlatformModel;
		}

		private void PHPVersionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdatePlatform();
		}
	}
}
