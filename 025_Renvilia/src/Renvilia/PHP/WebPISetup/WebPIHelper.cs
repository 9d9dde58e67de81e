/*
 * Installs a feed product through the WebPI command-line tool in two processes.
 * InstallProductFromWebPIAsync relaunches this assembly through an elevated host, giving it
 * install switches and a temp file path, and tails that file into a logger until the child
 * finishes. On the elevated side, WebPICmd finds the tool and runs it hidden, appending its
 * standard output to the same file. If the tool is missing or older than the minimum version,
 * WebPICmd first downloads it and installs it quietly with msiexec. The child's exit code comes
 * back as a WebPiCmdReturnCodes value.
 */
using System;
using System.IO;
using System.Management;
using System.Net;
using System.Security.Principal;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Threading;
using System.Text;
using Microsoft.VisualStudioTools.Infrastructure;

namespace Renvilia.PHP.WebPISetup
{
    using System.Diagnostics;
    using Renvilia.PHP.Nodes.Environments;
    using Renvilia.VisualStudio.Resources;

    public static class WebPIHelper
    {
        /// <summary>
        /// This page is opened when the installer download fails with a WebException, so the user
        /// can install by hand.
        /// </summary>
        private const string WebPIManualInstallationLink = "https://www.microsoft.com/web/downloads/platform.aspx";
        private const string WebPIPath = @"Microsoft\Web Platform Installer";
        private const string InvariantCmdExeName = "WebPiCmd.exe";
        /// <summary>
        /// On a 64-bit OS, ProgramW6432 names the native Program Files folder even inside a 32-bit
        /// process, where ProgramFiles would give the x86 folder.
        /// </summary>
        private static string ProgramFilesPath =>
            Environment.GetEnvironmentVariable(Environment.Is64BitOperatingSystem ? "ProgramW6432" : "ProgramFiles");
        /// <summary>
        /// RunWebPiAsync relaunches this assembly elevated, with arguments in the form Program.Main
        /// parses.
        /// </summary>
        private static string BootstrapperExe => typeof(WebPIHelper).Assembly.Location;
        /// <summary>
        /// IsInstalled and IsUpdated both test only this one path.
        /// </summary>
        private static string WebPiCmdLinePath =>
            Path.Combine(ProgramFilesPath, WebPIPath, InvariantCmdExeName);

        /// <summary>
        /// Minimum expected version of WebPI.
        /// Version of WebPI is not same version as it says in Program and Features control panel.
        /// </summary>
        private static Version WebPIMinimumVersion => new Version(7, 1, 51515);

        /// <summary>
        /// Checks that not old version of WebPI is installed.
        /// Version of WebPI is not same version as it says in Program and Features control panel.
        /// </summary>
        /// <returns>If WebPI version is at least expected minimum</returns>
        public static bool IsFileVersionAtLeast(string fileName, Version minimumVersion)
        {
            // A missing file gives false; any other exception from reading the version resource
            // reaches the caller.
            var result = false;
            try
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(fileName);
                // The minimum has no revision, which Version treats as -1. So 7.1.51515.0 passes
                // because revision 0 is greater, while 7.1.51514.9 fails on the build part.
                result = new Version(versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart)
                         >= minimumVersion;
            }
            catch (FileNotFoundException) { }
            return result;
        }

        /// <summary>
        /// A tool that is present but outdated counts as unavailable, so GetWebPICommand still
        /// tries to install over it.
        /// </summary>
        public static bool IsAvailable()
        {
            if (!IsInstalled)
                return false;

            return IsUpdated;
        }

        public static bool IsUpdated => IsFileVersionAtLeast(WebPiCmdLinePath, WebPIMinimumVersion);

        public static bool IsInstalled => File.Exists(WebPiCmdLinePath);

        private static Task<int> RunWebPiAsync(IElevatedHost host, string feed, string productId, string pathToLogFile, string outFile)
        {
            var installScriptPath = BootstrapperExe;
            // The >> entry names the file the elevated child appends its output to, which is how
            // progress reaches the caller.
            var arguments = new[] {
                "/Install",                                 // Installation mode
                $"/Products:{productId}",                   // Product id to install.
                $"/XML:{feed}",                             // Feed URL
                "/AcceptEula",
                pathToLogFile != null ? $"/Log:{pathToLogFile}" : null,
                $">>{outFile}"
            };

            // The bootstrapper runs from its own folder, and the integer result is treated as the
            // child's exit code.
            return host.ExecuteCommandAsync(
                Path.GetDirectoryName(installScriptPath),
                installScriptPath,
                arguments);
        }

        /// <summary>
        /// Executes 3rd party installer in admin mode from WebPI feed
        /// </summary>
        /// <param name="host">Process host</param>
        /// <param name="feed">WebPI feed</param>
        /// <param name="productId">WebPI product it given in WebPI feed</param>
        /// <param name="logPath">Optional path to create log file from WebPI operation</param>
        /// <param name="logger">Optional external logger to register messages</param>
        /// <returns>WebPi command return code</returns>
        public static async Task<WebPiCmdReturnCodes> InstallProductFromWebPIAsync(IElevatedHost host, string feed, string productId, string logPath, IWebPILogger logger)
                {
            Task<int> pendingtask;
            // A null logger means all messages are discarded.
            logger ??= new QuietWebPILogger();

            logger.LogMessage($"==== Executing RENVILIA.PHP.WebPISetup ({productId}) ====");

            // GetTempFileName creates the file empty, so the reader below can open it before the
            // child writes anything.
            string outFile = Path.GetTempFileName();
            int ret;
            try
            {
                pendingtask = RunWebPiAsync(host, feed, productId, logPath, outFile);
                // Tailing runs on a pool thread. FileShare.ReadWrite lets the elevated child keep
                // appending while the file is open here.
                await Task.Run(async () =>
                {
                    // Wait until installation is completed ...
                    using (StreamReader sr = new StreamReader(new FileStream(outFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.Default))
                    {
                        string line;
                        while (!pendingtask.IsCompleted)
                        {
                            line = await sr.ReadLineAsync();
                            // A null or blank line means the reader has caught up with the child,
                            // so it waits 500 ms and polls again rather than stopping.
                            if (string.IsNullOrWhiteSpace(line))
                            {
                                Thread.Sleep(500);
                                continue;
                            }
                            logger.LogMessage(line);
                        }
                        // Now, print out remaining messages
                        line = await sr.ReadToEndAsync();
                        // This picks up lines written between the last poll and the child's exit,
                        // logged together as one message.
                        if (!string.IsNullOrWhiteSpace(line))
                            logger.LogMessage(line);
                    }
                });
                // The tail task ends only after pendingtask completes, so this await returns the
                // exit code at once.
                ret = await pendingtask;
                if (ret != 0) // Install failure - let's inform user visibly
                {
                    logger.LogMessage($"Detailed log written to: {logPath}");
                }

                logger.LogMessage($"==== Completed with exit code {ret} ====");
                return (WebPiCmdReturnCodes)ret;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged and rethrown so callers still see it, and the finally
                // block still removes the temp file.
                logger.LogMessage("==== RENVILIA.PHP.WebPISetup cancelled by user ====");
                throw;
            }
            finally
            {
                // A failed delete is swallowed so it cannot replace the real result or exception.
                try { File.Delete(outFile); }
                catch { }
            }
        }

        internal static bool AreWeAnAdmin()
        {
            // This tests the current token, so under UAC it is true only when the process was
            // started elevated.
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        private static void KillProcessAndChildrens(int pid)
        {
            // Children are looked up before the parent is killed, while their ParentProcessID
            // still points to it. Recursion then reaches every level of descendants.
            ManagementObjectSearcher processSearcher = new ManagementObjectSearcher
              ("Select * From Win32_Process Where ParentProcessID=" + pid);
            ManagementObjectCollection processCollection = processSearcher.Get();

            try
            {
                Process proc = Process.GetProcessById(pid);
                if (!proc.HasExited) proc.Kill();
            }
            catch (ArgumentException)
            {
                // Process already exited.
            }

            if (processCollection != null)
                foreach (ManagementObject mo in processCollection)
                    KillProcessAndChildrens(Convert.ToInt32(mo["ProcessID"])); //kill child processes(also kills childrens of childrens etc.)
        }

        internal static int WebPICmd(string[] args, string outFile)
        {
            // This call may download and install the tool first; an empty result means no usable
            // copy exists even after that attempt.
            string webPICmdPath = GetWebPICommand(outFile);
            if (string.IsNullOrEmpty(webPICmdPath))
            {
                WriteToLog("Web Platform Installer is not available or outdated. It couldn't be installed automatically, please install it manually.", outFile);
                return (int)WebPiCmdReturnCodes.WebPINotAvailable;
            }

            WriteToLog("Executing Web Platform Installer", outFile);

            // The tool runs hidden. Its standard-output lines are appended to outFile, the file
            // the unelevated caller tails, and error lines are dropped.
            using (var output = ProcessOutput.Run(webPICmdPath, args, Path.GetDirectoryName(webPICmdPath), env: null, visible: false, redirector: new LogFileRedirector(outFile)))
            {
                output.Wait();
                // A missing exit code maps to UnexpectedError.
                return output.ExitCode ?? (int)WebPiCmdReturnCodes.UnexpectedError;
            }
        }

        public static string GetWebPICommand(string logFilePath)
        {
            string url;
            string msi;
            // The package is chosen by the operating system's bitness, not by this process's
            // bitness.
            if (Environment.Is64BitOperatingSystem)
            {
                url = "https://go.microsoft.com/fwlink/?LinkId=287166";
                msi = "WebPlatformInstaller_amd64_en-US.msi";
            }
            else
            {
                url = "https://go.microsoft.com/fwlink/?LinkId=287165";
                msi = "WebPlatformInstaller_x86_en-US.msi";
            }

            // Availability is checked before and after one install attempt, with no retry; null
            // makes WebPICmd report WebPINotAvailable.
            if (IsAvailable())
                return WebPiCmdLinePath;

            TryToInstallWebPI(url, msi, logFilePath);

            if (IsAvailable())
                return WebPiCmdLinePath;

            // We are not able to install it automatically.
            return null;
        }

        private static void OpenBrowser(string link, string logFilePath)
        {
            try
            {
                // If starting the link directly throws, it tries iexplore.exe, and after that a
                // log line and a message box.
                Process.Start(link);
            }
            catch
            {
                try
                {
                    Process.Start("iexplore.exe", link);
                }
                catch (Exception ex)
                {
                    WriteToLog($"Unable to open web page.\nPlease go to {link} and complete the installation.", logFilePath);
                    MessageBox.Show($"Unable to open web page.\nPlease go to {link} and complete the installation", WebPITexts.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
        }

        private static string GetDownloadLocation()
        {
            string defaultFolder = null;
            try
            {
                // The fallback order is the Downloads folder, then LocalApplicationData\Temp if it
                // exists, then the system temp path.
                defaultFolder = KnownFolders.GetPath(KnownFolder.Downloads);
            }
            catch (Exception)
            {
                // Just settle back to a reasonable default. This is only for the unlikely event we can't get the Downloads folder path.
                var defaultTempFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp");
                if (!Directory.Exists(defaultTempFolder))
                    defaultTempFolder = Path.GetTempPath();
                defaultFolder = defaultTempFolder;
            }

            return defaultFolder;
        }


        private static void TryToInstallWebPI(string webpiSetup, string webpiMsiName, string logFilePath)
        {
            bool downloaded = false;

            string webpiLocation = Path.Combine(GetDownloadLocation(), webpiMsiName);
            WriteToLog($"Downloading Web Platform Installer {webpiLocation}", logFilePath);
            try
            {
                // Only WebException is handled here; other failures propagate through WebPICmd to
                // Main, which logs the message.
                Download(webpiSetup, webpiLocation);
                WriteToLog($"Download successful.", logFilePath);
                downloaded = true;
            }
            catch (WebException)
            {
                MessageBox.Show(WebPITexts.DownloadFailed, WebPITexts.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.None);
                OpenBrowser(WebPIManualInstallationLink, logFilePath);
            }

            if (downloaded)
            {
                WriteToLog($"Installing Web Platform Installer.", logFilePath);

                // The path is quoted so folders with spaces work; /quiet runs without UI and
                // ADDLOCAL=ALL selects every feature.
                string args = @"/quiet /i """ + webpiLocation + @""" ADDLOCAL=ALL";

                using (var p = Process.Start("msiexec", args))
                {
                    // Success is logged once msiexec exits. GetWebPICommand then re-checks the
                    // tool to judge the outcome.
                    p.WaitForExit();
                }

                WriteToLog($"Installation successful.", logFilePath);
            }
        }

        private static void Download(string webpiSetup, string webpiMsi)
        {
            var response = WebRequest.Create(webpiSetup).GetResponse();
            var stream = response.GetResponseStream();

            // File.Create overwrites any earlier download, and the response is copied in 4096-byte
            // chunks until Read returns 0.
            using (var stressedFile = File.Create(webpiMsi))
            {
                byte[] buffer = new byte[4096];
                int bytesRead;

                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                    stressedFile.Write(buffer, 0, bytesRead);
            }
        }

        internal static void WriteToLog(string msg, string logFilePath)
        {
            // A null path turns logging off; otherwise each message is appended as its own line.
            if (logFilePath != null)
                File.AppendAllText(logFilePath, msg + Environment.NewLine);
        }

        /// <summary>
        /// The file is reopened for every line, so each line is closed and visible to the tailing
        /// reader before the next one. Error output is discarded.
        /// </summary>
        internal class LogFileRedirector : Redirector
        {
            public string OutFile { get; private set; }

            public LogFileRedirector(string outFile)
            {
                OutFile = outFile;
            }
            public override void WriteLine(string line)
            {
                using (StreamWriter writer = File.AppendText(OutFile))
                    writer.WriteLine(line);
            }
            public override void WriteErrorLine(string line)
            {
            }
        }

        /// <summary>
        /// Sends output lines to stdout and error lines to stderr.
        /// </summary>
        internal class ConsoleRedirector : Redirector
        {
            public ConsoleRedirector()
            {
            }
            public override void WriteLine(string line)
            {
                Console.WriteLine(line);
            }
            public override void WriteErrorLine(string line)
            {
                Console.Error.WriteLine(line);
            }
        }
    }
}
