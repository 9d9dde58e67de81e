/*
 * A dialog for editing one project event-to-action binding. The constructor fills the title
 * properties from the event's and action's display names, then builds the XAML content. It asks
 * the event and the action, where they implement IProjectEventUI, for settings controls and places
 * them in their own panels. If neither supplies a control, a placeholder note is shown instead. OK
 * closes with a true result; the title-bar button closes with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Renvilia.PHP.ProjectEvents;
using Renvilia.VisualStudio.ProjectEvents.UI;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudioTools;
using Microsoft.VisualStudioTools.Wpf;

namespace PHP.Project.OptionPages
{
	partial class ProjectEventDialog : DialogWindowVersioningWorkaround
	{
		private static readonly DependencyPropertyKey ModelPropertyKey = DependencyProperty.RegisterReadOnly(nameof(Model), typeof(ProjectActionBinding), typeof(ProjectEventDialog), new PropertyMetadata());
		public static readonly DependencyProperty ModelProperty = ModelPropertyKey.DependencyProperty;

		public ProjectActionBinding Model
		{
			get => (ProjectActionBinding)GetValue(ModelProperty);
			set => SetValue(ModelPropertyKey, value);
		}

		private static readonly DependencyPropertyKey WindowTitlePropertyKey = DependencyProperty.RegisterReadOnly(nameof(WindowTitle), typeof(string), typeof(ProjectEventDialog), new PropertyMetadata(string.Empty));
		public static readonly DependencyProperty WindowTitleProperty = WindowTitlePropertyKey.DependencyProperty;

		public string WindowTitle
		{
			get { return (string)GetValue(WindowTitleProperty); }
			set { SetValue(WindowTitlePropertyKey, value); }
		}

		private static readonly DependencyPropertyKey PageTitlePropertyKey = DependencyProperty.RegisterReadOnly(nameof(PageTitle), typeof(string), typeof(ProjectEventDialog), new PropertyMetadata(string.Empty));
		public static readonly DependencyProperty PageTitleProperty = PageTitlePropertyKey.DependencyProperty;

		public string PageTitle
		{
			get => (string)GetValue(PageTitleProperty);
			private set => SetValue(PageTitlePropertyKey, value);
		}

		private static readonly DependencyPropertyKey ActionNamePropertyKey = DependencyProperty.RegisterReadOnly(nameof(ActionName), typeof(string), typeof(ProjectEventDialog), new PropertyMetadata(string.Empty));
		public static readonly DependencyProperty ActionNameProperty = ActionNamePropertyKey.DependencyProperty;

		public string ActionName
		{
			get => (string)GetValue(ActionNameProperty);
			private set => SetValue(ActionNamePropertyKey, value);
		}

		public ProjectEventDialog(ProjectActionBinding model, IProjectEvent @event, IProjectAction action, string title)
		{
			// Only model is checked for null; a null event or action fails on the display-name
			// reads below with NullReferenceException.
			this.Model = model ?? throw new ArgumentNullException(nameof(model));
			DataContext = this;
			this.PageTitle = @event.DisplayName;
			this.ActionName = action.DisplayName;
			this.WindowTitle = title;

			// EventPanel and ActionPanel are assigned by InitializeComponent, so the controls can
			// only be added after this call.
			InitializeComponent();

			var hasContent = false;
			// Both the event and the action may contribute a control. One that does not implement
			// IProjectEventUI, or returns null, adds nothing.
			if (@event is IProjectEventUI eventui)
			{
				var ctrl = eventui.CreateControl(model);
				if (ctrl != null)
				{
					EventPanel.Children.Add(ctrl);
					hasContent = true;
				}
			}

			if (action is IProjectEventUI actionui)
			{
				var ctrl = actionui.CreateControl(model);
				if (ctrl != null)
				{
					ActionPanel.Children.Add(ctrl);
					hasContent = true;
				}
			}

			// content is missing
			if (!hasContent)
			{
				// The placeholder goes into ActionPanel and appears only when neither side added a
				// control.
				ActionPanel.Children.Add(new TextBlock()
				{
					Margin = new Thickness(24.0),
					HorizontalAlignment = HorizontalAlignment.Center,
					TextAlignment = TextAlignment.Center,
					Opacity = 0.77,
					Text = $"The event has no additional settings.",
				});
			}
		}

		/// <summary>
		/// Exceptions from setting DialogResult or closing, such as when the window was not shown
		/// as a dialog, are tracked rather than thrown.
		/// </summary>
		public void Close(bool result)
		{
			try
			{
				DialogResult = result;
				Close();
			}
			catch (Exception ex)
			{
				TrackHelpers.TrackException(ex);
			}
		}

		private void TitleBarClose_Click(object sender, RoutedEventArgs e)
		{
			Close(false);
		}

		private void Draggable_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
			{
				this.DragMove();
			}
		}

		private void Ok_Click(object sender, RoutedEventArgs e)
		{
			Close(true);
		}
	}
}
