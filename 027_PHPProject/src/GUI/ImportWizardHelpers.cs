/*
 * Two small helpers for the import wizard. A one-way WPF converter turns a bound string into a
 * Visibility, so an element shows only when the string has visible text. A publishable-project
 * object reports a fixed absolute folder with fixed publish settings, and its hierarchy accessor
 * throws, so publish code can run without a Visual Studio project.
 */
using Renvilia.PHP.Nodes.Project;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.Publish;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Xml.Serialization;

namespace PHP.Project.GUI
{
	[ValueConversion(typeof(string), typeof(Visibility))]
	public class TextToVisibilityConverter : System.Windows.Data.IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// A non-string value casts to null and collapses like an empty string. A
			// whitespace-only string such as "  " also gives Collapsed.
			var t = value as string;
			return (t != null && !string.IsNullOrWhiteSpace(t))
				? Visibility.Visible
				: Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// The converter is one-way, so a two-way binding that writes back through it throws.
			throw new NotSupportedException();
		}
	}

	class TempPublishableProject : IPhpPublishableProject
	{
		public string ProjectFolder { get; }

		public TempPublishableProject(string folder)
		{
			// A null folder throws before any path work. A relative folder resolves against the
			// process's current directory at construction, not when it is later used.
			ProjectFolder = System.IO.Path.GetFullPath( folder ?? throw new ArgumentNullException(nameof(folder)) );
		}

		public string ProjectHome => ProjectFolder;

		/// <summary>
		/// Any code that reads the hierarchy from this object gets NotSupportedException, so
		/// callers must only use the folder-based members.
		/// </summary>
		public IVsHierarchy VsHier => throw new NotSupportedException();

		public string ActiveProfileName { get; set; }

		public string LastUsedProfileName { get; set; }

		public PublishEventEnum PublishEvent => PublishEventEnum.PublishToStaging;

		public string PublishBeforeDebug => null;

		public string Caption => "Import Project Wizard";

		/// <summary>
		/// There are no explicit directories; the result is an already completed task holding an
		/// empty array.
		/// </summary>
		public Task<string[]> GetExplicitDirectoriesAsync() => Task.FromResult(new string[0]);
	}
}
