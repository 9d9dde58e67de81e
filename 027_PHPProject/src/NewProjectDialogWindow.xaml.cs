/*
 * Code-behind for the new-project dialog, bound to a NewProjectDialogViewModel. Left and Right
 * keys move the template selection one step at a time, clamped at the ends, and keep keyboard
 * focus on the selected item. A click on Create, or a double-click on a template item, disables
 * both buttons and closes the window with DialogResult true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.VisualStudioTools;
using System.Diagnostics;
using System.CodeDom.Compiler;

namespace PHP.Project
{
	internal partial class NewProjectDialogWindow : DialogWindowVersioningWorkaround
	{
		private readonly NewProjectDialogViewModel _viewModel;
		/// <summary>
		/// Because this reads the Create button's enabled state, disabling that button also blocks
		/// creation by double-click, and a second trigger after UpdateControls(false) is ignored.
		/// </summary>
		private bool CanCreateProject => CreateProjectButton.IsEnabled;

		public NewProjectDialogWindow(NewProjectDialogViewModel viewModel, string title)
		{
			InitializeComponent();
			_viewModel = viewModel;
			this.DataContext = _viewModel;
			this.Title = title;
		}

		private void UpdateControls(bool enable)
		{
			CreateProjectButton.IsEnabled = enable;
			CancelButton.IsEnabled = enable;
		}

		private void NewProjectDialogWindow_Loaded(object sender, RoutedEventArgs e)
		{
			TemplatesListView.Focus();
		}

		private void TemplatesListView_KeyDown(object sender, KeyEventArgs e)
		{
			ItemCollection templates = TemplatesListView.Items;
			// With an empty list nothing moves; this also satisfies the non-empty assertions in
			// the two index helpers.
			if (templates.Count <= 0)
			{
				return;
			}

			int selectedItemIndex;
			switch (e.Key)
			{
				case Key.Right:
					selectedItemIndex = FindNextTemplateIndex(templates);
					break;
				case Key.Left:
					selectedItemIndex = FindPreviousTemplateIndex(templates);
					break;
				default:
					return;
			}

			// Marked handled so that no later handler also acts on the arrow key.
			e.Handled = true;
			if (selectedItemIndex != templates.CurrentPosition)
			{
				TemplatesListView.Items.MoveCurrentToPosition(selectedItemIndex);
				((ListViewItem)TemplatesListView.ItemContainerGenerator.ContainerFromItem(TemplatesListView.SelectedItem)).Focus();
			}
		}

		private int FindNextTemplateIndex(ItemCollection templates)
		{
			Debug.Assert(templates.Count > 0, "No templates");

			// With 3 items, position 2 stays at 2 and position 0 moves to 1; a position of -1
			// moves to 0.
			return Math.Min(templates.Count - 1, templates.CurrentPosition + 1);
		}

		private int FindPreviousTemplateIndex(ItemCollection templates)
		{
			Debug.Assert(templates.Count > 0, "No templates");

			// Position 0 stays at 0; a position of -1 also gives 0.
			return Math.Max(0, templates.CurrentPosition - 1);
		}

		private void TemplatesListView_GotFocus(object sender, RoutedEventArgs e)
		{
			Action focusAction = () =>
			{
				var selectedItem = TemplatesListView.SelectedItem;
				if (selectedItem != null)
				{
					var itemContainer = TemplatesListView.ItemContainerGenerator.ContainerFromItem(selectedItem) as ListViewItem;
					if (itemContainer != null)
					{
						itemContainer.Focus();
					}
				}
			};

			// Queued on the dispatcher so the item container is focused after the current focus
			// event has finished.
			this.Dispatcher.BeginInvoke(focusAction, System.Windows.Threading.DispatcherPriority.Normal, null);
		}

		private void CreateProjectButton_Click(object sender, RoutedEventArgs e)
		{
			if (CanCreateProject)
			{
				UpdateControls(false);
				OnCreateProject();
			}
		}

		private void TemplatesListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (CanCreateProject)
			{
				var control = e.OriginalSource as FrameworkElement;
				// Creates only when the double-clicked element belongs to a template item, so
				// double-clicks on empty list space or on other elements do nothing.
				if (control != null && control.DataContext is ProjectTemplateUIViewModel)
				{
					UpdateControls(false);
					OnCreateProject();
				}
			}
		}

		private void OnCreateProject()
		{
			this.DialogResult = true;
			this.Close();
		}
	}
}
