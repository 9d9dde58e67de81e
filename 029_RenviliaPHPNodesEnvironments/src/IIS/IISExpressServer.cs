using PHP.Debugger.Server;
using PHP.VisualStudio.ServerCommon;
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Permissions;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.PHP.Nodes.Environments.IIS
{
	/// <summary>
	/// <see cref="IProjectServer"/> of an <see cref="IISExpressEnvironment"/>.
	/// Represents a launched IIS Express site given by its <see cref="SiteInfo"/>. 
	/// Represents the process of the site.
	/// </summary>
	sealed class IISExpressServer : IProjectServer, IDisposable
	{
		bool _disposed;
		Process/*!*/_process;
		readonly IISExpressEnvironment/*!*/_iisExpressEnvironment;
		readonly SiteInfo/*!*/_site;
		Tail _phpLogMonitor;

		IISExpressEnvironment Environment => _iisExpressEnvironment;

		public IISExpressServer(IISExpressEnvironment/*!*/iisExpressEnvironment, SiteInfo/*!*/site)
		{
			if (iisExpressEnvironment == null)
				throw new ArgumentNullException("iisExpressEnvironment");
			if (site == null)
				throw new ArgumentNullException("site");

			_iisExpressEnvironment = iisExpressEnvironment;
			_site = site;
		}

		[PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
		public void Close()
		{
			try
			{
				lock (this)
				{
					if (_process != null && !_process.HasExited)
					{
						_process.Kill();
					}
				}
			}
			catch
			{ /*ignored*/ }
			finally
			{
				// Cleared even if Kill throws, so the next EnsureProcessID starts a new process.
				_process = null;
			}
		}

		[PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
		public int EnsureProcessID()
		{
			lock (this)
			{
				// A new process starts only when none is running; otherwise the existing id is
				// returned.
				if (_process == null || _process.HasExited)
				{
					// Try to stop IIS Express just for this site, if it is running.  This is required when invoking an IIS Express site
					// from the start page as we no longer share the applicationhost.config.  Once configuration changes are made, IIS Express
					// does not automatically pick them up for sites without being shutdown.
					IISExpressHelper.StopIISExpressProcessForTheSite(_site.Id, _site.Name);

					var outputHandler = new IISExpressOutputHandler(this);

					// Drops any previous log tail so only one monitor per server reads the PHP
					// log.
					DisposeLogMonitor();
					// Monitor PHP's error log
					_phpLogMonitor = Tail.Start(_iisExpressEnvironment.PhpErrorLogFile, (o, e) =>
					{
						outputHandler.ErrorOutputHandler(EnvironmentOutputSource.PhpLog, o, e.Line);
					});

					// Check for reserved ports
					CheckReservedPorts();

					_process = IISExpressHelper.StartServerProcess(
						Environment.IISExpressExePath,
						_site.GetCommandlineArguments(Environment.IISExpressConfig),
						outputHandler.StandardOutputHandler,
						outputHandler.ErrorOutputHandler);

					try
					{
						// When startup fails, the process is killed and cleared before the error
						// is passed on.
						outputHandler.WaitForStartup(_process);
					}
					catch
					{
						this.Close();
						throw;
					}
				}

				return _process.Id;
			}
		}

		/// <summary>
		/// Check for any reserved ports in the IANA/Windows reserved range.
		/// </summary>
		private void CheckReservedPorts()
		{
			// Running on the thread pool keeps the async call from resuming on the caller's
			// synchronization context while this thread blocks.
			var reservedPortRanges = Task.Run(() => TcpHelperUtils.GetPortReservedRangesAsync()).GetAwaiter().GetResult();

			// Only the first reserved port is reported. The SSL port is checked only when SSL is
			// enabled.
			if (TcpHelperUtils.IsPortInRange(Environment.NonSecurePort, reservedPortRanges))
			{
				var appendMessage = string.Format(Resources.PortInExclusionRangeDescription, Environment.NonSecurePort);
				throw new InvalidOperationException(Resources.UnableToLaunchIISExpress + "\n\n" + appendMessage);
			}
			else if (Environment.SslEnabled && TcpHelperUtils.IsPortInRange(Environment.SslPort, reservedPortRanges))
			{
				var appendMessage = string.Format(Resources.PortInExclusionRangeDescription, Environment.SslPort);
				throw new InvalidOperationException(Resources.UnableToLaunchIISExpress + "\n\n" + appendMessage);
			}
		}

		~IISExpressServer()
		{
			Dispose(false);
		}

		/// <summary>
		/// Dispose of the php log tailer.
		/// </summary>
		private void DisposeLogMonitor()
		{
			if (_phpLogMonitor != null)
			{
				_phpLogMonitor.Dispose();
				_phpLogMonitor = null;
			}
		}

		void Dispose(bool disposing)
		{
			// Runs once; both Dispose and the finalizer kill the server process through Close.
			if (!_disposed)
			{
				DisposeLogMonitor();
				Close();

				_disposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		internal void FireOutputDataReceived(EnvironmentOutputEventArgs args)
		{
			_iisExpressEnvironment.FireOutputDataReceived(args);
		}

		/// <summary>
		/// Startup counts as finished after two non-blank stdout lines or any non-blank error or
		/// PHP log line, or after MaxWaitingTime (5000 ms). A timeout with no error is not a
		/// failure.
		/// </summary>
		sealed class IISExpressOutputHandler
		{
			IISExpressServer _owner;
			string _failureMessage;
			int _standardMessageCount;
			AutoResetEvent _waitingEvent;
			const int MaxWaitingTime = 5000;

			public IISExpressOutputHandler(IISExpressServer owner)
			{
				_owner = owner;
			}

			void SafeWaitingEventSet()
			{
				// Checked again under the lock, so output that arrives after the wait does not
				// touch a disposed event.
				if (_waitingEvent != null)
				{
					lock (this)
					{
						if (_waitingEvent != null)
						{
							_waitingEvent.Set();
						}
					}
				}
			}

			void SafeWaitingEventDispose()
			{
				if (_waitingEvent != null)
				{
					lock (this)
					{
						if (_waitingEvent != null)
						{
							_waitingEvent.Dispose();
							_waitingEvent = null;
						}
					}
				}
			}

			public void WaitForStartup(Process process)
			{
				// Output that arrives before this line finds no event, so the wait can run the
				// full 5000 ms; an earlier error is still seen through _failureMessage.
				_waitingEvent = new AutoResetEvent(false);
				// wait for specified time to acquire startup, either failure or success
				_waitingEvent.WaitOne(MaxWaitingTime);
				SafeWaitingEventDispose();

				// handle failure
				if (_failureMessage != null)
				{
					throw new OperationCanceledException(Resources.UnableToLaunchIISExpress + " " + _failureMessage);
				}
			}

			public void StandardOutputHandler(object sender, DataReceivedEventArgs e)
			{
				if (!string.IsNullOrWhiteSpace(e.Data))
				{
					lock (sender)
					{
						_owner.FireOutputDataReceived(new EnvironmentOutputEventArgs(e.Data + System.Environment.NewLine, false));

						// signal once both lines of message are received ("iisexpress...", "Starting...")
						if (++_standardMessageCount >= 2)
						{
							SafeWaitingEventSet();
						}
					}
				}
			}

			public void ErrorOutputHandler(object sender, DataReceivedEventArgs e)
				=> ErrorOutputHandler(EnvironmentOutputSource.Normal, sender, e.Data);

			public void ErrorOutputHandler(EnvironmentOutputSource source, object sender, string data)
			{
				if (!string.IsNullOrWhiteSpace(data))
				{
					lock (sender)
					{
						_owner.FireOutputDataReceived(new EnvironmentOutputEventArgs(source, data + System.Environment.NewLine, true));

						// During startup, any error line, including one from the PHP log, makes
						// the launch fail.
						_failureMessage = data;
						SafeWaitingEventSet();
					}
				}
			}
		}
	}
}
