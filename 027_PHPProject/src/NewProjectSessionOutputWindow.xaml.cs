using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.VisualStudioTools;
using Application = System.Windows.Application;
using MessageBox = System.Windows.Forms.MessageBox;

namespace PHP.Project
{
	/// <summary>
	/// A window which can display progress of a long running task.  The window
	/// also provides a cancel button to abort the task.
	/// </summary>
	internal partial class NewProjectSessionOutputWindow : DialogWindowVersioningWorkaround, INotifyPropertyChanged, IDisposable
	{
		private bool _isDisposed;
		private string _status;
		private string _failedMessage;
		private string _logfilePath;
		private ICommand _visitLogFileCommand;
		/// <summary>
		/// Runs once the window has loaded; true closes the window, false leaves it open so a
		/// failure state can be shown.
		/// </summary>
		private readonly Func<Task<bool>> NewProjectCreation;

		public NewProjectSessionOutputWindow(PHP.Project.Commands.NewProjectModel newProjectModel, Func<Task<bool>> newProjectCreation)
		{
			this.ProjectModel = newProjectModel;
			InitializeComponent();
			// The window is its own binding source, so the XAML binds straight to StatusText,
			// FailedMessage and the visibility properties.
			this.DataContext = this; // sets the data context of the dialog's control and all children
			NewProjectCreation = newProjectCreation;
		}

		/// <summary>
		/// Updates the status text with new text.
		/// </summary>
		public void UpdateStatus(string message)
		{
			// Status and failure updates may come from worker threads, so they are queued onto the
			// UI dispatcher rather than set directly.
			Application.Current.Dispatcher.BeginInvoke((Action)(() =>
			{
				StatusText = message;
			}));
		}

		/// <summary>
		/// Sets the window into a state which lets the user know a failure has 
		/// occurred.
		/// 
		/// Progress bar and error message will change to indicate the failure.
		/// 
		/// A user specified path will be shown as a link which they can open to
		/// see full details of the error.
		/// </summary>
		public void SetFailureState(string message, string logPath)
		{
			Application.Current.Dispatcher.BeginInvoke((Action)(() =>
			{
				FailedMessage = message;
				LogFilePath = logPath;
			}));
		}

		#region IDisposable Members

		public void Dispose()
		{
			// Close is called at most once, so later Dispose calls do nothing.
			if (!_isDisposed)
			{
				Close();
				_isDisposed = true;
			}
		}

		#endregion

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion

		private void OnClickCancel(object sender, RoutedEventArgs e)
		{
			// Cancellation is requested before closing; with no model, the window just closes.
			ProjectModel?.CancelCurrentTask();
			this.Close();
		}

		/// <summary>
		/// Async void is required for an event handler; exceptions from the creation task are not
		/// caught here.
		/// </summary>
		private async void Window_Loaded(object sender, RoutedEventArgs e)
		{
			if (await NewProjectCreation())
				this.Close();
		}

		private void OnClickClose(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// A non-empty failure message is the only switch between the progress panel and the
		/// failure panel.
		/// </summary>
		private bool HasFailed
		{
			get
			{
				return !string.IsNullOrEmpty(_failedMessage);
			}
		}

		public Visibility ProgressVisibility
		{
			get
			{
				return HasFailed ? Visibility.Collapsed : Visibility.Visible;
			}
		}

		public Visibility FailedVisibility
		{
			get
			{
				return HasFailed ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		public Visibility LogLinkVisibility
		{
			get
			{
				return !string.IsNullOrEmpty(_logfilePath) ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		public string FailedMessage
		{
			get
			{
				return _failedMessage;
			}
			set
			{
				if (_failedMessage != value)
				{
					_failedMessage = value;
					OnPropertyChanged();
					// Both panel visibilities derive from the message, so both are raised whenever
					// it changes.
					OnPropertyChanged(nameof(ProgressVisibility));
					OnPropertyChanged(nameof(FailedVisibility));
				}
			}
		}

		private PHP.Project.Commands.NewProjectModel ProjectModel { get; }

		public ICommand VisitLogFileCommand
		{
			get
			{
				return LazyInitializer.EnsureInitialized(ref _visitLogFileCommand, () => { return new RelayCommand(arg => { OpenFile(); }); });
			}
		}

		private void OpenFile()
		{
			var uri = LogFilePath;
			if (uri != null)
			{
				try
				{
					// The path is quoted so that a log path with spaces reaches notepad as one
					// argument.
					Process.Start("notepad", "\"" + uri + "\"");
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message, "Error opening the log file", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
				}
			}
		}

		private string LogFilePath
		{
			get
			{
				return _logfilePath;
			}
			set
			{
				if (_logfilePath != value)
				{
					_logfilePath = value;
					OnPropertyChanged();
					// The link is shown only when the log path is non-empty.
					OnPropertyChanged(nameof(LogLinkVisibility));
				}
			}
		}

		public string StatusText
		{
			get
			{
				return _status;
			}
			set
			{
				if (_status != value)
				{
					_status = value;
					OnPropertyChanged();
				}
			}
		}
	}
}
