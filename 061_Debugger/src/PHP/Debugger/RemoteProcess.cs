/*
 * Starts a hidden copy of this assembly as a child process, which idles reading standard input
 * until a line equal to END arrives or the input closes. Close ends it by writing END to the
 * redirected input.
 */
using System;
using System.Diagnostics;

namespace PHP.Debugger
{
	///
	/// Class providing capability for creating separated process.
	///
	public class RemoteProcess
	{
		private const string CloseCommand = "END";
		
		static void Main(string[] args)
		{
			Run();
		}
		
		private static int Run()
		{
			string command;
			do
			{
				command = Console.ReadLine();
			}while(command != null && command != CloseCommand);
			
			return 0;
		}
		
		public static Process CreateProcess()
		{
			return ConfigureAndStartProcess(new ProcessStartInfo(typeof(RemoteProcess).Assembly.Location));
		}
				
		private static Process ConfigureAndStartProcess(ProcessStartInfo psi)
		{
			psi.CreateNoWindow = true;
			// Standard input can be redirected only when shell execution is off, and Close needs
			// that input stream.
			psi.UseShellExecute = false;
			psi.RedirectStandardInput = true;
			
			return Process.Start(psi);
		}					
		
		public static void Close(Process process)
		{
			process.StandardInput.WriteLine(CloseCommand);
		}		
	}	
}
