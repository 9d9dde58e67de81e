/*
 * Holds the state behind the new-project dialog. The constructor wraps each installable template
 * in a ProjectTemplateUIViewModel and loads the available platforms, preselecting the current one.
 * Template and platform choices are kept as indexes into those two lists. The description, link,
 * requirements and visibility properties all read through the selected template index, and they
 * fall back to empty or null when it is -1. Changing either index re-runs the compatibility check,
 * which sets NotificationText and through it HasNotification. Turning CreateCPSProject on switches
 * IsMicrosoftProjectSupported off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows;
using Microsoft.VisualStudio.Shell.Interop;

namespace PHP.Project
{
	internal class NewProjectDialogViewModel : INotifyPropertyChanged
	{
		public NewProjectDialogViewModel(IProjectTemplatesUIProvider templatesProvider, IPlatformProvider platformsProvider)
		{
			// The template list is written straight to the field, so no PropertyChanged is raised;
			// during construction nothing can be subscribed yet anyway.
			PopulateTemplates(templatesProvider);
			_platforms = platformsProvider.GetAvailablePlatforms().ToList();
			// List.IndexOf gives -1 when CurrentPlatform is not in the list, leaving
			// SelectedPlatform null; the field is set directly, so no compatibility check runs
			// here and NotificationText stays null until an index changes.
			_selectedPlatformIndex = _platforms.IndexOf(platformsProvider.CurrentPlatform);
		}

		/// <summary>
		/// -1 means no template is selected; every getter that indexes _projectTemplates checks for
		/// &gt;= 0 first.
		/// </summary>
		private int _selectedProjectTemplateIndex = -1;

		private ICommand _visitUrlCommand;
		public ICommand VisitURLCommand
		{
			get
			{
				// The command is built once, on first read. Its argument is cast to string, so the
				// binding must pass the URL as the command parameter.
				return LazyInitializer.EnsureInitialized(ref _visitUrlCommand, () => { return new RelayCommand(arg => { VisitLink((string)arg); }); });
			}
		}

		private List<ProjectTemplateUIViewModel> _projectTemplates;
		public List<ProjectTemplateUIViewModel> ProjectTemplates
		{
			set
			{
				if (_projectTemplates != value)
				{
					_projectTemplates = value;
					NotifyPropertyChanged(nameof(ProjectTemplates));
				}
			}
			get
			{
				return _projectTemplates;
			}
		}

		public IProjectTemplateUI SelectedProjectTemplate
		{
			get
			{
				// Yields null when nothing is selected or the selected slot holds null, so callers
				// such as the compatibility check must test for null.
				return (SelectedProjectTemplateIndex >= 0 && _projectTemplates[SelectedProjectTemplateIndex] != null) ? _projectTemplates[SelectedProjectTemplateIndex].ProjectTemplateUI : null;
			}
		}

		public int SelectedProjectTemplateIndex
		{
			get
			{
				return _selectedProjectTemplateIndex;
			}
			set
			{
				if (_selectedProjectTemplateIndex >= 0)
				{
					var previousTemplate = _projectTemplates[_selectedProjectTemplateIndex];
				}

				// Notifications fire only on a real change; all the template-derived properties
				// listed below read through this index, so each must be re-raised for bindings to
				// refresh.
				if (_selectedProjectTemplateIndex != value)
				{
					_selectedProjectTemplateIndex = value;
					NotifyPropertyChanged(nameof(SelectedProjectTemplateIndex));
					NotifyPropertyChanged(nameof(TemplateDescription));
					NotifyPropertyChanged(nameof(TemplateLearnMoreLink));
					NotifyPropertyChanged(nameof(LearnMoreVisibility));
					NotifyPropertyChanged(nameof(RequirementsVisibility));
					NotifyPropertyChanged(nameof(TemplateRequirements));
					// Runs after the field is updated, so SelectedProjectTemplate already returns
					// the newly chosen template.
					CheckTemplateCompatibilityWithcurrentPlatform();
				}
			}
		}

		public string TemplateDescription
		{
			get
			{
				return (SelectedProjectTemplateIndex >= 0 && _projectTemplates[SelectedProjectTemplateIndex] != null) ? _projectTemplates[SelectedProjectTemplateIndex].Description : string.Empty;
			}
		}
		public string TemplateLearnMoreLink
		{
			get
			{
				return (SelectedProjectTemplateIndex >= 0 && _projectTemplates[SelectedProjectTemplateIndex] != null) ? _projectTemplates[SelectedProjectTemplateIndex].LearnMoreLink : string.Empty;
			}
		}

		public string TemplateRequirements
		{
			get
			{
				return (SelectedProjectTemplateIndex >= 0 && _projectTemplates[SelectedProjectTemplateIndex] != null) ? _projectTemplates[SelectedProjectTemplateIndex].Requirements : string.Empty;
			}
		}

		/// <summary>
		/// Starts true and is flipped by CreateCPSProject; its setter notifies even when the value
		/// is unchanged.
		/// </summary>
		private bool isMsProjectSupported = true;
		public bool IsMicrosoftProjectSupported
		{
			get
			{
				return isMsProjectSupported;
			}
			set
			{
				isMsProjectSupported = value;
				NotifyPropertyChanged(nameof(IsMicrosoftProjectSupported));
			}
		}

		private bool _addMicrosoftProject;
		public bool AddMicrosoftProject
		{
			get
			{
				return _addMicrosoftProject;
			}
			set
			{
				if (_addMicrosoftProject != value)
				{
					_addMicrosoftProject = value;
					NotifyPropertyChanged(nameof(AddMicrosoftProject));
				}
			}
		}

		public bool IsCPSSupported => true;

		private bool _createCPSProject;

		public bool CreateCPSProject
		{
			get { return _createCPSProject; }
			set
			{
				if (_createCPSProject != value)
				{
					_createCPSProject = value;
					// Ticking CPS sets IsMicrosoftProjectSupported to false, and unticking sets it
					// back to true; AddMicrosoftProject itself is left as it was.
					IsMicrosoftProjectSupported = !_createCPSProject;
					NotifyPropertyChanged(nameof(CreateCPSProject));
				}
			}
		}

		public bool IsPlatformSelectorVisible => true;

		List<IPlatformInfo> _platforms = new List<IPlatformInfo>();
		public List<IPlatformInfo> AvailablePlatforms
		{
			get
			{
				return _platforms;
			}
			set
			{
				if (_platforms != value)
				{
					_platforms = value;
					NotifyPropertyChanged(nameof(AvailablePlatforms));
				}
			}
		}

		int _selectedPlatformIndex = -1;
		public int SelectedPlatformIndex
		{
			get
			{
				return _selectedPlatformIndex;
			}
			set
			{
				if (_selectedPlatformIndex != value)
				{
					// The field is assigned before the check so that SelectedPlatform reads the
					// new index.
					_selectedPlatformIndex = value;
					CheckTemplateCompatibilityWithcurrentPlatform();
					NotifyPropertyChanged(nameof(SelectedPlatformIndex));
				}
			}
		}

		/// <summary>
		/// Produces a message only when both a template and a platform are selected and they are
		/// incompatible; for a template named "Web" and platform "PHP 7.4" the text is "Web does
		/// not support PHP 7.4.". In every other case it is empty, which HasNotification treats as
		/// no notification.
		/// </summary>
		void CheckTemplateCompatibilityWithcurrentPlatform()
		{
			if (this.SelectedProjectTemplate != null && this.SelectedPlatform != null && !this.SelectedProjectTemplate.IsCompatibleWith(this.SelectedPlatform))
			{
				this.NotificationText = $"{this.SelectedProjectTemplate.Name} does not support {this.SelectedPlatform.Name}.";
			}
			else
			{
				this.NotificationText = string.Empty;
			}
		}

		public IPlatformInfo SelectedPlatform
		{
			get
			{
				return (SelectedPlatformIndex >= 0 && _platforms[SelectedPlatformIndex] != null) ? _platforms[SelectedPlatformIndex] : null;
			}
		}

		private string _notificationText;
		public string NotificationText
		{
			get
			{
				return _notificationText;
			}
			set
			{
				if (_notificationText != value)
				{
					_notificationText = value;
					NotifyPropertyChanged(nameof(NotificationText));
					// HasNotification is derived from this text and has no setter, so its change
					// is raised here.
					NotifyPropertyChanged(nameof(HasNotification));
				}
			}
		}

		public bool HasNotification
		{
			get
			{
				return !string.IsNullOrEmpty(this.NotificationText);
			}
		}

		private void PopulateTemplates(IProjectTemplatesUIProvider templatesProvider)
		{
			var templates = new List<ProjectTemplateUIViewModel>();
			foreach (var template in templatesProvider.GetInstallableProjectTemplates())
			{
				// Each wrapper holds only the template; its IsEnabled keeps the default false.
				templates.Add(new ProjectTemplateUIViewModel { ProjectTemplateUI = template });
			}

			this._projectTemplates = templates;
		}

		private void VisitLink(string url)
		{
			// Asks the shell for its document-opening service and opens the URL in the standard
			// previewer; if the service is unavailable, nothing happens.
			IVsUIShellOpenDocument openDoc = Renvilia.VisualStudio.Shell.Services.GetService<IVsUIShellOpenDocument>();
			if (openDoc != null)
			{
				openDoc.OpenStandardPreviewer(0,
					url,
					VSPREVIEWRESOLUTION.PR_Default, 0);
			}
		}

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		public void NotifyPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion

		public Visibility LearnMoreVisibility
		{
			get
			{
				// Collapsed, not Hidden, so an empty link takes up no layout space; the
				// SelectedProjectTemplateIndex setter raises this property when the selection
				// changes.
				return !string.IsNullOrEmpty(TemplateLearnMoreLink) ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		public Visibility RequirementsVisibility
		{
			get
			{
				return !string.IsNullOrEmpty(TemplateRequirements) ? Visibility.Visible : Visibility.Collapsed;
			}
		}
	}
}
