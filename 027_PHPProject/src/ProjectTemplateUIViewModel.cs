/*
 * Wraps one project template for display in the template list. Each text property passes through
 * to the wrapped template and returns an empty string while no template is set. Assigning
 * ProjectTemplateUI goes through OnPropertyChanged<T>, which stores and notifies only when the
 * value differs. On a change, the setter then re-raises every property derived from the template.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PHP.Project
{
	internal class ProjectTemplateUIViewModel : INotifyPropertyChanged
	{
		public string Name => ProjectTemplateUI == null ? string.Empty : ProjectTemplateUI.Name;

		public string Icon => ProjectTemplateUI == null ? string.Empty : ProjectTemplateUI.Icon;

		public string Description => ProjectTemplateUI == null ? string.Empty : ProjectTemplateUI.Description;

		public string LearnMoreLink => ProjectTemplateUI == null ? string.Empty : ProjectTemplateUI.LearnMoreLink;

		public string Requirements => ProjectTemplateUI == null ? string.Empty : ProjectTemplateUI.Requirements;

		private IProjectTemplateUI _projectTemplateUI;

		public IProjectTemplateUI ProjectTemplateUI
		{
			get
			{
				return _projectTemplateUI;
			}
			set
			{
				// CallerMemberName fills in "ProjectTemplateUI" as the property name; the call
				// returns true only when the stored value actually changed.
				if (OnPropertyChanged(ref _projectTemplateUI, value))
				{
					NotifyPropertyChanged(nameof(Name));
					NotifyPropertyChanged(nameof(Icon));
					NotifyPropertyChanged(nameof(Description));
					NotifyPropertyChanged(nameof(LearnMoreLink));
					NotifyPropertyChanged(nameof(Requirements));
					NotifyPropertyChanged("IsVisible");
					NotifyPropertyChanged(nameof(IsEnabled));
				}
			}
		}

		protected bool OnPropertyChanged<T>(ref T property, T value, [CallerMemberName]string propertyName = null)
		{
			// object.Equals handles null on either side, so assigning null over null counts as no
			// change and raises nothing.
			if (!object.Equals(property, value))
			{
				property = value;
				NotifyPropertyChanged(propertyName);
				return true;
			}

			return false;
		}

		public bool IsEnabled { get; set; }

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		public void NotifyPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion
	}

}
