using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
#if !VS15
using Renvilia.VisualStudio.Composer;
#endif
using Renvilia.PHP.Composer;
using Renvilia.PHP.Composer.Repositories;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Input;

namespace PHP.Project.GUI.CreateProjectWizard
{
	/// <summary>
	/// Interaction logic for SelectComposerPackagePage.xaml
	/// </summary>
	internal partial class SelectComposerPackagePage : Page, IWizardPageInternal
	{
		public SelectComposerPackagePage(NewProjectModel model)
		{
			this.Model = model ?? throw new ArgumentNullException(nameof(model));
			this.DataContext = this;	// current model
			this.ComposerRepository = ComposerRepositoryFactory.CreateDefault();

			//
			_lazyUpdate = new Timer(_ => this.Dispatcher.BeginInvoke(new Action(async () => await UpdatePackageAsync())));

			//
			InitializeComponent();

			//
			ComposerComboBox.Items.IsLiveSorting = false;
			ComposerComboBox.Items.IsLiveFiltering = false;
			ComposerInformationPanel.Visibility = Visibility.Hidden;

			//
			this.Dispatcher.BeginInvoke(new Action(async () =>
			{
				await AddPackagesByFilter("laravel/laravel");
				await AddPackagesByFilter("nette/web-project");
				await AddPackagesByFilter("drupal/recommended-project");
				await AddPackagesByFilter("cakephp/app");
			}));
		}

		public NewProjectModel Model { get; }

		static readonly DependencyProperty SelectedPackageNameProperty = DependencyProperty.Register(
			nameof(SelectedPackageName),
			typeof(string),
			typeof(SelectComposerPackagePage),
			new PropertyMetadata());

		public string SelectedPackageName
		{
			get { return (string)GetValue(SelectedPackageNameProperty); }
			set { SetValue(SelectedPackageNameProperty, value); }
		}

		bool IWizardPageInternal.IsValid => Model.Framework != null;

		bool IWizardPageInternal.IsFinishPage => false;

		/// <summary>
		/// Loaded composer packages.
		/// </summary>
		public ObservableCollection<Renvilia.PHP.Composer.IPackage> PackageList { get; } = new ObservableCollection<IPackage>();

		/// <summary>
		/// Cached composerized frameworks.
		/// </summary>
		ConcurrentDictionary<string, IPhpFramework> CachedPackages = new ConcurrentDictionary<string, IPhpFramework>(StringComparer.InvariantCultureIgnoreCase);

		/// <summary>
		/// Composer repository for search.
		/// </summary>
		IRepository ComposerRepository { get; }

		#region Timer / Update

		/// <summary>
		/// Delayed update timer.
		/// </summary>
		readonly Timer _lazyUpdate;

		/// <summary>
		/// Underlying TextBox of the ComboBox.
		/// </summary>
		TextBox _underlyingTextBox;

		/// <summary>
		/// Gets underlying text box lazilly.
		/// </summary>
		private TextBox TryGetComposerComboBoxTextBox()
		{
			if (_underlyingTextBox == null)
			{
				// get underlying TextBox
				var textBox = ComposerComboBox.Template.FindName("PART_EditableTextBox", ComposerComboBox) as TextBox;
				if (textBox != null)
				{
					textBox.TextChanged += ComposerPackageTextBox_TextChanged;
					textBox.Foreground = textBox.CaretBrush = (Brush)this.FindResource(Microsoft.VisualStudioTools.Wpf.Controls.ForegroundKey);
					_underlyingTextBox = textBox;
				}
			}

			//
			return _underlyingTextBox;
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			if (e.Property == SelectedPackageNameProperty)
			{
				if (e.NewValue is string value)
				{
					// get textbox lazilly
					TryGetComposerComboBoxTextBox();

					// set error to invalid package name
					ComposerNameError.Visibility = IsValidName(value) ? Visibility.Hidden : Visibility.Visible;
				}
			}

			base.OnPropertyChanged(e);
		}

		#endregion

		#region Update, AddPackageByFilter, ComposerPackageTextBox_TextChanged

		private async Task UpdatePackageAsync()
		{
			var textbox = _underlyingTextBox;
			if (textbox == null) return;

			//
			var textboxCaret = textbox.SelectionStart;
			var textboxSelectionLength = textbox.SelectionLength;
			var textboxText = textbox.Text;

			//
			this.ComposerInformationPanel.DataContext = Model.Framework = this.GetFrameworkForComposerPackage(textboxText);
			this.ComposerInformationPanel.Visibility = Model.Framework != null ? Visibility.Visible : Visibility.Hidden;

			//
			if (IsValidName(textboxText))
			{
				// filter value:
				var filter = (textboxSelectionLength != 0 && textboxCaret + textboxSelectionLength == textboxText.Length)
					? textboxText.Remove(textboxCaret)
					: textboxText;
				filter = filter.Trim();

				// shorter filter:
				await Task.Run(async () =>
				{
					await this.AddPackagesByFilter(filter);

					var slash = filter.IndexOf('/');
					if (slash > 0)
					{
						filter = filter.Remove(slash);
						await this.AddPackagesByFilter(filter);
					}
				});

				// remove unmatched:
				if (textbox.Text == textboxText)
				{
					this.RemovePackages(p => p.Name.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) < 0);
				}
			}

			//
			System.Windows.Input.CommandManager.InvalidateRequerySuggested();
		}

		/// <summary>
		/// Detect packages by filter and add to the list of packages.
		/// </summary>
		private async Task AddPackagesByFilter(string filter)
		{
			var provider = await this.ComposerRepository.GetPackageInfosAsync(filter);
			IList<IPackage> packages;
			if (provider.PageSize > 0)
			{
				// provider paging does not work, we take just a single page
				packages = await provider.GetPackagesAsync(0, provider.PageSize);
			}
			else
			{
				packages = new IPackage[0];
			}

			// UI thread dispatch:
			this.Dispatcher.Invoke(new Action(() =>
			{
				foreach (var p in packages)
				{
					var metadata = (IPackageMetadata)p;

					//
					var added = false;
					for (int i = 0; i < this.PackageList.Count; i++)
					{
						var existing = this.PackageList[i];
						if (existing.Name == p.Name)
						{
							added = true; // already added
							break;
						}

						var existingmeta = existing as IPackageMetadata;
						if (existingmeta != null)
						{
							if (existingmeta.Favers.GetValueOrDefault() <= metadata.Favers.GetValueOrDefault())
							{
								added = true;
								this.PackageList.Insert(i, p);
								break;
							}
						}
					}

					//
					if (!added)
					{
						this.PackageList.Add(p);
					}
				}
			}));
		}

		/// <summary>
		/// Remove packages from the filtered list.
		/// </summary>
		private void RemovePackages(Func<IPackage, bool> predicate)
		{
			foreach (var p in this.PackageList.Where(predicate).ToList())
			{
				this.PackageList.Remove(p);
			}
		}

		private async void ComposerPackageTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			this.ComposerInformationPanel.Visibility = Visibility.Hidden;

			//
			_lazyUpdate?.Change(TimeSpan.FromSeconds(0.5), Timeout.InfiniteTimeSpan);
		}

		#endregion

		#region Composer Validate and API

		private static bool IsValidName(string packagename)
		{
			if (packagename == null) return false;

			packagename = packagename.Trim();

			return packagename.Length > 2 &&
				packagename[0] != '/' && packagename[0] != '\\' &&
				packagename[packagename.Length - 1] != '/' &&
				packagename.IndexOfAny(new char[] { ' ', '!', '?', '*', '$', '@', ',', ';', '<', '>' }) < 0;
		}

		/// <summary>
		/// Finds framework for given vendor and name.
		/// </summary>
		private IPhpFramework GetFrameworkForComposerPackage(string vendor, string name)
		{
			return this.CachedPackages.GetOrAdd(vendor + "/" + name, _ => new NewProjectFromComposerFramework(this.ComposerRepository, vendor, name));
		}

		/// <summary>
		/// Finds the framework based on the given composer package.
		/// </summary>
		private IPhpFramework GetFrameworkForComposerPackage(string packagename)
		{
			if (IsValidName(packagename))
			{
				int slash = packagename.IndexOfAny(new char[] { '/', '\\' });
				var vendor = slash >= 0 ? packagename.Remove(slash) : packagename;
				var name = slash >= 0 ? packagename.Substring(slash + 1) : packagename;

				//
				return GetFrameworkForComposerPackage(vendor, name);
			}

			//
			return null;
		}

		#endregion

		#region Toolbar

		void VisitLink(string url)
		{
			if (Services.GetService<IVsUIShellOpenDocument>() is IVsUIShellOpenDocument uiopendoc)
			{
				uiopendoc.OpenStandardPreviewer(
					0u, url, VSPREVIEWRESOLUTION.PR_Default, 0);
			}
		}

		void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			e.Handled = true;

			//
			VisitLink(e.Uri.ToString());
		}

		private void ComposerComboBox_Loaded(object sender, RoutedEventArgs e)
		{
			this.TryGetComposerComboBoxTextBox()?.Focus();
		}

		#endregion
	}
}
