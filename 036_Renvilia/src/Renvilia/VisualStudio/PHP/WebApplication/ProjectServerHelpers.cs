using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PHP.Project;
using PHP.Debugger.Systray;
using PHP.VisualStudio.Configuration;

namespace Renvilia.VisualStudio.PHP.WebApplication;

/// <summary>
/// Helper methods for project servers support.
/// </summary>
internal static class ProjectServerHelpers
{
    #region WebDev.WebServer40.EXE (Visual Studio Development Server)

    /// <summary>
    /// Tail of path to the WebDev.WebServer40.EXE (Visual Studio Development Server).
    /// Starts after the Program Files folder.
    /// </summary>
    private const string WebDevPath = @"Common Files\microsoft shared\DevServer\{0}\WebDev.WebServer40.EXE";

    #endregion

    #region php.exe

    /// <summary>
    /// php.exe interpreter filename
    /// </summary>
    public const string phpexe = "php.exe";

    /// <summary>
    /// The CGI binary name is kept next to php.exe; only php.exe is probed for dev-server support.
    /// </summary>
    public const string phpcgiexe = "php-cgi.exe";

    public static string FindPHPDevPath(PWAProject project)
    {
        var defaultpath = GetDefaultPhpInterpreterDirectory(project);
        if (defaultpath == null)
        {
            // PHP not found
            return null;
        }

        var php_exe = Path.Combine(defaultpath, phpexe);
        // The interpreter directory alone is not enough; the php.exe in it must meet the minimum
        // version that has the built-in server.
        if (!PhpConfiguration.PHPHasDevServerSupport(php_exe))
        {
            return null;
        }

        return php_exe;
    }

    /// <summary>
    /// Gets path to WebDev.WebServer40.EXE application or <c>null</c> if not found
    /// </summary>
    /// <returns>Path to WebDev.WebServer40.EXE or <c>null</c> if not found</returns>
    /// <remarks>Looks for VS 2010 or 2012 WebDev.WebServer40.EXE</remarks>
    public static string FindWebDevPath()
    {
        // based on https://devblogs.microsoft.com/visualstudio/visual-studio-internals-visual-studio-development-server/

        var subpath = Path.Combine(Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles), WebDevPath); // "C:\Program Files (x86)\Common Files\microsoft shared\DevServer\{0}\WebDev.WebServer40.EXE"

        // 10.0 is in VS 2010 (released as Visual Studio Development Server)
        // 11.0 is in VS 2012 (released as ASP.NET Development Server)
        foreach (var dir in new string[] { "10.0", "11.0" })
        {
            // Versions are tried in order, so 10.0 wins when both installations exist.
            var php_exe = string.Format(subpath, dir);
            if (File.Exists(php_exe))
            {
                return php_exe;
            }
        }

        // WebDev.WebServer40.EXE not found, i.e. VS 2013 and higher does not have ASP.NET Development Server support anymore
        return null;
    }

    #endregion

    #region

    /// <summary>
    /// Start an application to run in the background
    /// </summary>
    /// <param name="exe"></param>
    /// <param name="arguments"></param>
    /// <param name="standardOutputHandler">For silent mode set event handling method.</param>
    /// <param name="errorOutputHandler">For silent mode set event handling method</param>
    /// <returns>The started process.</returns>
    /// <exception cref="Exception">Any exception encountered while trying to start the application</exception>    
    public static Process StartServerProcess(string exe, string arguments, DataReceivedEventHandler standardOutputHandler = null, DataReceivedEventHandler errorOutputHandler = null)
    {
        Process p = new Process();

        p.StartInfo = new ProcessStartInfo(exe, arguments)
        {
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(exe)
        };

        // Output redirection requires UseShellExecute to be false, so shell execution is used only
        // when no handler is given.
        p.StartInfo.UseShellExecute = standardOutputHandler == null && errorOutputHandler == null;

        if (standardOutputHandler != null)
        {
            p.StartInfo.RedirectStandardOutput = true;
            p.OutputDataReceived += standardOutputHandler;
        }
        if (errorOutputHandler != null)
        {
            p.StartInfo.RedirectStandardError = true;
            p.ErrorDataReceived += errorOutputHandler;
        }

        if (!p.Start())
            throw new Exception(string.Format("{0} could not be started.\nDetails:{1} {2}", Path.GetFileName(exe), p.StartInfo.FileName, p.StartInfo.Arguments));

        // Asynchronous reading starts only after Start; calling BeginOutputReadLine earlier
        // throws.
        if (p.StartInfo.RedirectStandardOutput)
            p.BeginOutputReadLine();
        if (p.StartInfo.RedirectStandardError)
            p.BeginErrorReadLine();

        return p;
    }

    /// <summary>
    /// Handler responsible for redirecting application output to VS Output window.
    /// </summary>    
    internal static void OutputToVsHandler(object sender, DataReceivedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.Data))
            return;

        // Locking on the process serialises output and error lines from the same process, so
        // messages do not interleave.
        lock (sender)
        {
            string exename = Path.GetFileNameWithoutExtension((sender as Process).StartInfo.FileName);
            Utils.OutputDebugMessage(string.Format("{0}: {1}\n", exename, e.Data));
        }
    }

    /// <summary>
    /// Starts systray application.
    /// </summary>
    /// <param name="serverUrl">A URL, variations are: http://localhost:{port}/ (built-in PHP server) or http://localhost/ (IIS Express)</param>
    /// <param name="serverPid">Server PID, either built-in PHP server or IIS Express</param>
    public static Process StartSystray(string serverUrl, int serverPid, out Mutex closeMutex)
    {
        var exepath = typeof(frmMain).Assembly.Location;

        // create the mutex untill the systray app. isn't closed
        string closeMutexId = "PHPT+WAITCLOSE+" + Guid.NewGuid().ToString();
        // The name is unique per call and uses the Global namespace so the separate tray process
        // can open it.
        closeMutex = new Mutex(false, "Global\\" + closeMutexId); // "create closed", called from outside that needs to find this mutex has to ensure accessinbility
        // The caller holds the mutex until Close releases it, and the tray helper waits on it to
        // know when to exit.
        closeMutex.WaitOne(); // "take the lock"

        // run in task tray:
        return Process.Start(exepath,
            string.Format("\\url:\"{0}\" \\pid:{1} \\mutex:\"{2}\"", serverUrl, serverPid, closeMutexId));
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Gets the default PHP interpreter directory.
    /// </summary>
    /// <returns>The path directory.</returns>
    public static string GetDefaultPhpInterpreterDirectory(PWAProject project)
    {
        if (project == null)
            throw new ArgumentNullException(nameof(project));

        var path = project.GetPhpInterpreterPath();

        // Directory.Exists faults, such as a malformed path, are treated the same as a missing
        // directory.
        try { if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return null; }
        catch { return null; }

        return path;
    }

    #endregion
}
