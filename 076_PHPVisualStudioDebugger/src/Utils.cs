using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Renvilia.VisualStudio.Shell.OutputWindow;

namespace PHP.VisualStudio.Debugger
{
    /// <summary>
    /// Helpers of the debug engine: messages to the user, value formatting and PHP error texts.
    /// </summary>
    internal static class Utils
    {
        // "... in /path/a.php:12" (exceptions) or "... in /path/a.php on line 12" (errors).
        private static readonly Regex DescriptionRegex = new Regex(@" in (?<file>.+?)(?::(?<line>\d+)| on line (?<line>\d+))\s*$", RegexOptions.Multiline);

        // "#0 /path/a.php(12): f()" or "#1 {main}" of a PHP stack trace.
        private static readonly Regex TraceLineRegex = new Regex(@"^#(?<level>\d+) (?:(?<main>\{main\})|(?<file>.+)\((?<line>\d+)\): (?<function>.+))\s*$", RegexOptions.Multiline);

        /// <summary>
        /// Writes the message to the Debug output pane; with arguments the message is a format.
        /// </summary>
        internal static void NotifyUser(string message, params object[] args)
        {
            var text = args != null && args.Length != 0 ? string.Format(message, args) : message;
            StandardOutputPane.Debug().WriteLine(text);
        }

        internal static string NumberToHex(long value) => "0x" + value.ToString("x", CultureInfo.InvariantCulture);

        /// <summary>
        /// A value that is not an integer is returned as it is.
        /// </summary>
        internal static string NumberToHex(string value)
        {
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number) ? NumberToHex(number) : value;
        }

        internal static bool IsNullOrEmpty<T>(T[] array) => array == null || array.Length == 0;

        /// <summary>
        /// Writes an array key as PHP source: integer keys as they are, others as a single-quoted
        /// string.
        /// </summary>
        internal static string ValueToString(string key)
        {
            if (key == null)
                return "null";
            if (long.TryParse(key, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _))
                return key;
            return "'" + key.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        }

        /// <summary>
        /// Finds the location PHP appends to an error or exception message.
        /// </summary>
        internal static bool TryParseDescription(string message, out string fileName, out uint lineNumber)
        {
            fileName = null;
            lineNumber = 0;
            if (string.IsNullOrEmpty(message))
                return false;

            var match = DescriptionRegex.Match(message);
            if (!match.Success)
                return false;

            fileName = match.Groups["file"].Value;
            return uint.TryParse(match.Groups["line"].Value, out lineNumber);
        }

        /// <summary>
        /// Builds frames from the "Stack trace:" PHP writes into an uncaught exception message.
        /// Entry #n names the function that was running in frame n; the place of the call is the
        /// file and line of entry #n-1, and for frame 0 the place of the exception.
        /// </summary>
        internal static bool TryGetStackFramesFromException(PhpException exception, PhpThread thread, out IReadOnlyList<PhpStackFrame> frames)
        {
            var result = new List<PhpStackFrame>();
            frames = result;
            if (exception == null || string.IsNullOrEmpty(exception.ExceptionMessage))
                return false;

            string fileName = exception.FileName;
            uint lineNo = exception.LineNumber;
            foreach (Match match in TraceLineRegex.Matches(exception.ExceptionMessage))
            {
                var level = int.Parse(match.Groups["level"].Value, CultureInfo.InvariantCulture);
                var function = match.Groups["main"].Success ? "{main}" : match.Groups["function"].Value;
                var parenthesis = function.IndexOf('(');
                if (parenthesis > 0)
                    function = function.Substring(0, parenthesis);

                result.Add(new PhpStackFrame(thread, function, fileName, lineNo, level, level, "file", false));

                if (!match.Groups["main"].Success)
                {
                    fileName = match.Groups["file"].Value;
                    lineNo = uint.Parse(match.Groups["line"].Value, CultureInfo.InvariantCulture);
                }
            }
            return result.Count != 0;
        }

        /// <summary>
        /// True when the other end of the socket is this machine.
        /// </summary>
        internal static bool IsLocalConnection(Socket socket)
        {
            return socket.RemoteEndPoint is IPEndPoint endPoint && IPAddress.IsLoopback(endPoint.Address);
        }

        internal static bool ArePermissionsElevated
        {
            get
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }

        /// <summary>
        /// True when a process with the id runs and its image name starts with "php".
        /// </summary>
        internal static bool IsPhpProcessRunning(int pid)
        {
            try
            {
                using (var process = Process.GetProcessById(pid))
                {
                    return !process.HasExited && process.ProcessName.StartsWith("php", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
