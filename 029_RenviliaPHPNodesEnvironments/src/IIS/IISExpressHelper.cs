using PHP.Debugger.Server;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Permissions;
using Renvilia.VisualStudio.Shell;

namespace Renvilia.PHP.Nodes.Environments.IIS
{
	internal static class IISExpressHelper
	{
		/// <summary>
		/// Looks for commandLineSwitch in the lowercased line, so the switch must be given in lower
		/// case; the value returned is lowercased too. For `/siteid:3 /site:"My Site"`, "/siteid:"
		/// gives "3" and "/site:" gives "my site". A quoted value runs to the closing quote; an
		/// unquoted one runs to the first space. Returns null when the switch is absent.
		/// </summary>
		static string GetSwitchFromCommandLine(string commandLineSwitch, string line)
		{
			string retVal = null;
			var lowerCaseLine = line.ToLowerInvariant();
			if (lowerCaseLine.Contains(commandLineSwitch))
			{
				// Extract the switch from the line
				int startIndex = lowerCaseLine.IndexOf(commandLineSwitch, StringComparison.OrdinalIgnoreCase) + commandLineSwitch.Length;

				var switchString = lowerCaseLine.Substring(startIndex);
				if (switchString.StartsWith("\"", StringComparison.OrdinalIgnoreCase))
				{
					if (switchString.Length > 1)
					{
						// Without a closing quote, length is negative and Substring throws.
						int length = (switchString.IndexOf('"', 1) - 1);
						retVal = switchString.Substring(1, length);
					}
				}
				else
				{
					if (switchString.Contains(" "))
					{
						// Cut of the rest of the line alltogether
						retVal = switchString.Substring(0, switchString.IndexOf(" ", StringComparison.OrdinalIgnoreCase));
					}
					else
					{
						retVal = switchString;
					}
				}
			}

			return retVal;
		}

		public static string GetSiteIdFromCommandLine(string workerProcessCommandLine)
		{
			// Possible command line switches: /siteId: and -siteid:
			var retVal = GetSwitchFromCommandLine("/siteid:", workerProcessCommandLine);
			// The dash form is tried only when the slash form is missing or empty.
			if (string.IsNullOrEmpty(retVal))
			{
				retVal = GetSwitchFromCommandLine("-siteid:", workerProcessCommandLine);
			}

			return retVal;
		}

		public static string GetSiteNameFromCommandLine(string workerProcessCommandLine)
		{
			// Possible command line switches: /site: and -site:
			var retVal = GetSwitchFromCommandLine("/site:", workerProcessCommandLine);
			if (string.IsNullOrEmpty(retVal))
			{
				retVal = GetSwitchFromCommandLine("-site:", workerProcessCommandLine);
			}

			return retVal;
		}

		public static string GetProcessCommandLine(int processId)
		{
			string commandLine = string.Empty;

			try
			{
				// Returns an empty string when the process is gone, the command line cannot be
				// read, or the query fails.
				var oQuery = new ObjectQuery("Select CommandLine from Win32_Process Where ProcessID = '" + processId.ToString() + "'");
				using (ManagementObjectSearcher objSearch = new ManagementObjectSearcher(oQuery))
				{
					ManagementObjectCollection pobjProcess = objSearch.Get();

					if (pobjProcess.Count == 0)
						return commandLine;

					foreach (ManagementObject obj in pobjProcess)
					{
						commandLine = obj["CommandLine"].ToString();
						break;
					}
				}
			}
			catch (Exception)
			{
				///*no op*/
			}

			return commandLine;
		}

		public static void StopIISExpressProcessForTheSite(long siteId, string siteName)
		{
			try
			{
				// Get all the IIS express process ids
				var iisExpressProcesses = Process.GetProcessesByName("iisexpress", ".");

				if (iisExpressProcesses != null)
				{
					foreach (var iisProc in iisExpressProcesses)
					{
						// Get the site ID from the command line.  Figure out if there is already an instance of IIS Express
						// running with these specified characteristics.  If there is, shut it down.
						string commandLine = GetProcessCommandLine(iisProc.Id);

						if (!string.IsNullOrEmpty(commandLine))
						{
							string siteIdFromProcess = GetSiteIdFromCommandLine(commandLine);
							string siteNameFromProcess = GetSiteNameFromCommandLine(commandLine);

							long procId;
							// A process is killed only when both the site id and the site name
							// match. The name is lowercased because parsed values are lowercased.
							if (long.TryParse(siteIdFromProcess, out procId) && procId == siteId && siteNameFromProcess == siteName.ToLower())
							{
								iisProc.Kill();
							}
						}
					}
				}
			}
			catch
			{
				// Do nothing if we get an error as it is better to just try running IIS Express as this shutdown
				// is an optimization to try and speed up startup and allow configuration changes.
			}
		}

		/// <summary>
		/// Helper to start a server process (e.g. IIS Express).
		/// </summary>
		/// <param name="exe">Executable path.</param>
		/// <param name="arguments">Command line arguments.</param>
		/// <param name="standardOutputHandler">Optional. An event handler reading standard output.</param>
		/// <returns>Started process.</returns>
		public static Process StartServerProcess(string exe, string arguments, DataReceivedEventHandler standardOutputHandler = null, DataReceivedEventHandler errorOutputHandler = null)
		{
			var process = new Process();
			process.StartInfo = new ProcessStartInfo(exe, arguments)
			{
				WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
				CreateNoWindow = true,
				WorkingDirectory = Path.GetDirectoryName(exe)
			};

			// Use ShellExecute if no redirection is required	(enables User Account Control UI dialog if needed)
			process.StartInfo.UseShellExecute = (standardOutputHandler == null && errorOutputHandler == null);

			// Redirect standard output
			if (standardOutputHandler != null)
			{
				process.StartInfo.RedirectStandardOutput = true;
				process.OutputDataReceived += standardOutputHandler;
			}

			if (errorOutputHandler != null)
			{
				process.StartInfo.RedirectStandardError = true;
				process.ErrorDataReceived += errorOutputHandler;
			}

			// Start returns false when no new process was started.
			if (!process.Start())
			{
				throw new Exception(string.Format("{0} could not be started.\nDetails:{1} {2}",
					Path.GetFileName(exe),
					process.StartInfo.FileName, process.StartInfo.Arguments
					));
			}

			// start reading output
			if (process.StartInfo.RedirectStandardOutput)
				process.BeginOutputReadLine();

			if (process.StartInfo.RedirectStandardError)
				process.BeginErrorReadLine();

			return process;
		}

		/// <summary>
		/// Simple handler redirecting data to Output window.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		internal static void OutputToVsHandler(object sender, DataReceivedEventArgs e)
		{
			if (string.IsNullOrWhiteSpace(e.Data))
				return;

			lock (sender)
			{

			}
		}
	}
}
