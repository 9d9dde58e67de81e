/*
 * A base WPF wizard dialog: subclasses supply the pages, the finish logic and optional cancel and
 * back rules. The constructor wraps the pages in an ObservableCollection and exposes it through a
 * collection view, whose current item is the shown page. Back and Next move that current position,
 * and each move runs the private OnPageChanged. That handler recomputes which button is the
 * default and the page title, then calls the virtual hook. Finish and Cancel await async hooks
 * that can set Cancel to keep the window open. PageCount is kept in step with the collection by
 * hand, so code that edits PageCollection must adjust it too.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System;
using System.Linq;
using System.ComponentModel;
using System.Threading.Tasks;
using Diagnostics = System.Diagnostics;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudioTools;
using Microsoft.VisualStudioTools.Wpf;

namespace PHP.Project.GUI
{
	abstract partial class WizardDialog : DialogWindowVersioningWorkaround
	{
		/// <summary>
		/// Browse commands; the Browse_CanExecute and Browse_Executed handlers below forward their
		/// checks and execution to Commands.
		/// </summary>
		public static readonly RoutedCommand BrowseFolderCommand = new RoutedCommand();
		public static readonly RoutedCommand BrowseOpenFileCommand = new RoutedCommand();
		public static readonly RoutedCommand BrowseSaveFileCommand = new RoutedCommand();

		/// <summary>
		/// Registered read-only: the setter needs the private key, so outside code and bindings can
		/// read Model but not replace it.
		/// </summary>
		private static readonly DependencyPropertyKey ModelPropertyKey = DependencyProperty.RegisterReadOnly(nameof(Model), typeof(object), typeof(WizardDialog), new PropertyMetadata());
		public static readonly DependencyProperty ModelProperty = ModelPropertyKey.DependencyProperty;

		public object Model
		{
			get => GetValue(ModelProperty);
			set => SetValue(ModelPropertyKey, value);
		}

		private static readonly DependencyPropertyKey PageCountPropertyKey = DependencyProperty.RegisterReadOnly(nameof(PageCount), typeof(int), typeof(WizardDialog), new PropertyMetadata(default(int)));
		public static readonly DependencyProperty PageCountProperty = PageCountPropertyKey.DependencyProperty;

		private static readonly DependencyPropertyKey WindowTitlePropertyKey = DependencyProperty.RegisterReadOnly(nameof(WindowTitle), typeof(string), typeof(WizardDialog), new PropertyMetadata(string.Empty));
		public static readonly DependencyProperty WindowTitleProperty = WindowTitlePropertyKey.DependencyProperty;

		public string WindowTitle
		{
			get { return (string)GetValue(WindowTitleProperty); }
			set { SetValue(WindowTitlePropertyKey, value); }
		}

		/// <summary>
		/// Creates the pages of the wizard.
		/// </summary>
		public abstract IEnumerable<Page> CreatePages();

		/// <summary>
		/// Virtual method for subclasses to implement, if finishing the wizardry is available.
		/// </summary>
		public virtual bool CanFinish()
		{
			// Pages that do not implement IWizardPageInternal count as valid, so only pages that
			// report themselves invalid block Finish.
			if (CurrentPage is IWizardPageInternal page && !page.IsValid)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Virtual method for subclasses to implement, if going back from the wizardry is available.
		/// </summary>
		protected virtual bool CanGoBack()
		{
			return true;
		}

		/// <summary>
		/// Called when <see cref="Cancel_Executed(object, ExecutedRoutedEventArgs)"/> is about to close the dialog.
		/// </summary>
		public virtual Task OnCancelAsync(CancelEventArgs e)
		{
			return Task.CompletedTask;
		}

		/// <summary>
		/// Called when <see cref="Finish_Executed(object, ExecutedRoutedEventArgs)"/> is about to close the dialog.
		/// </summary>
		public abstract Task OnFinishAsync(CancelEventArgs e);

		/// <summary>
		/// Called when <see cref="CurrentPage"/> is changed.
		/// </summary>
		public virtual void OnPageChanged()
		{
		}

		#region Properties

		public string PageTitle
		{
			get => (string)GetValue(PageTitleProperty);
			private set => SetValue(PageTitlePropertyKey, value);
		}
		private static readonly DependencyPropertyKey PageTitlePropertyKey = DependencyProperty.RegisterReadOnly(nameof(PageTitle), typeof(string), typeof(WizardDialog), new PropertyMetadata(string.Empty));
		public static readonly DependencyProperty PageTitleProperty = PageTitlePropertyKey.DependencyProperty;

		public int PageCount
		{
			get => (int)GetValue(PageCountProperty);
			private set => SetValue(PageCountPropertyKey, value);
		}

		ObservableCollection<Page> PageCollection { get; }

		/// <summary>
		/// Null when the view has no current item, for example when the collection is empty.
		/// </summary>
		public Page CurrentPage => PageSequence.CurrentItem as Page;

		/// <summary>
		/// The default is true, so Next starts as the default button until OnPageChanged recomputes
		/// it.
		/// </summary>
		private static readonly DependencyPropertyKey IsNextDefaultPropertyKey = DependencyProperty.RegisterReadOnly("IsNextDefault", typeof(bool), typeof(WizardDialog), new PropertyMetadata(true));
		public static readonly DependencyProperty IsNextDefaultProperty = IsNextDefaultPropertyKey.DependencyProperty;

		private static readonly DependencyPropertyKey IsFinishDefaultPropertyKey = DependencyProperty.RegisterReadOnly("IsFinishDefault", typeof(bool), typeof(WizardDialog), new PropertyMetadata(false));
		public static readonly DependencyProperty IsFinishDefaultProperty = IsFinishDefaultPropertyKey.DependencyProperty;

		private static readonly DependencyPropertyKey PageSequencePropertyKey = DependencyProperty.RegisterReadOnly(nameof(PageSequence), typeof(ICollectionView), typeof(WizardDialog), new PropertyMetadata());
		public static readonly DependencyProperty PageSequenceProperty = PageSequencePropertyKey.DependencyProperty;

		public ICollectionView PageSequence
		{
			get => (ICollectionView)GetValue(PageSequenceProperty);
			private set => SetValue(PageSequencePropertyKey, value);
		}

		#endregion

		/// <summary>
		/// CreatePages is called from this base constructor before the subclass constructor body
		/// runs. Pages may use Model, which is set first, but not fields the subclass assigns in
		/// its own constructor.
		/// </summary>
		public WizardDialog(object model, string title)
		{
			Model = model ?? throw new ArgumentNullException(nameof(model));

			DataContext = this;
			PageCollection = new ObservableCollection<Page>(CreatePages());

			var collection = new CollectionViewSource() { Source = PageCollection };
			PageSequence = collection.View;
			// The handler is attached before MoveCurrentToFirst, so it may already run while
			// PageCount is still 0. In that case the button flags are computed against -1.
			PageSequence.CurrentChanged += OnPageChanged;
			PageSequence.MoveCurrentToFirst();

			// The count is taken by enumerating the view, after the first move.
			PageCount = PageSequence.OfType<object>().Count();
			WindowTitle = title;
			// This explicit call recomputes the flags and title now that PageCount is set, whether
			// or not CurrentChanged fired above.
			this.OnPageChanged(PageSequence, EventArgs.Empty);

			// Must be called after setting the DataContext
			// to make sure if any Dependency properties depend
			// on a pre-existing DataContext, they update correctly
			InitializeComponent();
		}

		private void ImportWizard_Loaded(object sender, RoutedEventArgs e)
		{
			// The handler detaches itself on first load and does nothing else.
			this.Loaded -= ImportWizard_Loaded;
		}

		/// <summary>
		/// Setting DialogResult throws InvalidOperationException when the window was not opened
		/// with ShowDialog. That exception and any from Close are tracked rather than rethrown.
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

		/// <summary>
		/// With canGoBack the earlier pages are kept and only a trailing finish page is replaced.
		/// For example, [A, B, F] becomes [A, B, page] with PageCount 3. Without it every page is
		/// dropped, leaving [page] with PageCount 1, so Back is disabled at position 0.
		/// </summary>
		protected void MoveToFinishPage(Page page, bool canGoBack)
		{
			if (canGoBack)
			{
				// Last throws on an empty sequence, so this branch needs at least one page in the
				// collection.
				if ((PageCollection.Last() as IWizardPageInternal) is IWizardPageInternal finishpage && finishpage.IsFinishPage)
				{
					// replace finising the page
					PageCollection.Remove((Page)finishpage);
					PageCount -= 1;
				}
			}
			else
			{
				// clear
				PageCollection.Clear();
				PageCount = 0;
			}

			PageCollection.Add(page ?? throw new ArgumentNullException(nameof(page)));
			PageCount += 1;
			// MoveCurrentToLast raises CurrentChanged, and OnPageChanged reads PageCount. That is
			// why PageCount is updated before this line.
			PageSequence.MoveCurrentToLast();
		}

		private void OnPageChanged(object sender, EventArgs e)
		{
			// handle the Next/Finish buttons
			this.SetValue(IsNextDefaultPropertyKey, PageSequence.CurrentPosition < (PageCount - 1));
			this.SetValue(IsFinishDefaultPropertyKey, PageSequence.CurrentPosition == (PageCount - 1));

			this.PageTitle = CurrentPage?.Title;

			// The subclass hook runs after the flags and title are current, so it can read them.
			OnPageChanged();
		}

		/// <summary>
		/// When the hook sets Cancel the dialog stays open and false is returned. Otherwise the
		/// dialog closes with DialogResult false and true is returned.
		/// </summary>
		private async Task<bool> CancelAndCloseAsync()
		{
			var args = new CancelEventArgs(false);

			// await the cancel request
			await OnCancelAsync(args);

			if (args.Cancel == true)
			{
				// cancel closing and finish
				return false;
			}

			// close the dialog
			this.Close(false);
			return true;
		}

		#region Commands

		private void Finish_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = (CanFinish());
		}

		/// <summary>
		/// This is async void, so exceptions from OnFinishAsync are tracked here. The dialog stays
		/// open when one is thrown or when Cancel was set.
		/// </summary>
		private async void Finish_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var args = new CancelEventArgs(false);

			try
			{
				await OnFinishAsync(args);
			}
			catch (Exception ex)
			{
				TrackHelpers.TrackException(ex);
				return;
			}

			if (args.Cancel == true)
			{
				return;
			}
			// Only reached when the hook neither threw nor set Cancel; DialogResult becomes true.
			this.Close(true);
		}

		private void Cancel_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}

		private async void Cancel_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			await CancelAndCloseAsync();
		}

		/// <summary>
		/// Closing from the title bar runs the same cancel hook as the Cancel command, so a
		/// subclass can veto it the same way.
		/// </summary>
		private async void TitleBarClose_Click(object sender, RoutedEventArgs e)
		{
			await CancelAndCloseAsync();
		}

		private void Back_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Back is disabled with no view, an empty view, on the first page (position 0 or
			// before), or when the subclass forbids going back.
			if (this.PageSequence == null || this.PageSequence.IsEmpty || this.PageSequence.CurrentPosition <= 0 || !CanGoBack())
			{
				e.CanExecute = false;
				return;
			}
			e.CanExecute = true;
		}

		private void Back_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			this.PageSequence.MoveCurrentToPrevious();
		}

		private void Next_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			if (this.CurrentPage is IWizardPageInternal page && !page.IsValid)
			{
				e.CanExecute = false;
				return;
			}

			// forbidden to move to finis page using next button
			if (PageSequence.CurrentPosition + 1 < PageCollection.Count)
			{
				if (PageCollection[PageSequence.CurrentPosition + 1] is IWizardPageInternal pagenext && pagenext.IsFinishPage)
				{
					e.CanExecute = false;
					return;
				}
			}

			// Next is enabled only while the current position is before the last counted page. For
			// example, with 3 pages, positions 0 and 1 allow it.
			e.CanExecute = (this.PageSequence != null && this.PageSequence.CurrentPosition < (PageCount - 1));
		}

		private void Next_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			this.PageSequence.MoveCurrentToNext();
		}

		private void Browse_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			Commands.CanExecute(this, sender, e);
		}

		private void Browse_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Commands.Executed(this, sender, e);
		}

		#endregion

		#region Draggable

		/// <summary>
		/// Only the left button starts a drag, because DragMove throws unless the left mouse button
		/// is pressed.
		/// </summary>
		private void Draggable_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
			{
				this.DragMove();
			}
		}

		#endregion
	}
}
