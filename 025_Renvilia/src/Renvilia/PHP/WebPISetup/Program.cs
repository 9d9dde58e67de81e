using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;
using Renvilia.VisualStudio.Resources;

namespace Renvilia.PHP.WebPISetup
{
    public static class Program
    {
        /// <summary>
        /// Runs elevated. It strips the "&gt;&gt;" output argument, requires administrator rights,
        /// runs WebPiCmd with the remaining arguments and then deduplicates PATH. The result is a
        /// WebPiCmdReturnCodes value cast to int.
        /// </summary>
        public static int Main(string[] args)
        {
            string outFile;
            // This must happen before any logging, because every log write goes to outFile. A null
            // outFile turns file logging into a no-op.
            args = ExtractFileOutputPaths(args, out outFile);

            try
            {
                if (!WebPIHelper.AreWeAnAdmin())
                {
                    WebPIHelper.WriteToLog(WebPITexts.RequiresAdmin, outFile);
                    MessageBox.Show(WebPITexts.RequiresAdmin, WebPITexts.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);

                    return (int)WebPiCmdReturnCodes.NotElevated;
                }

                // The PATH cleanup below runs after every WebPiCmd result, including non-zero exit
                // codes.
                var ret = WebPIHelper.WebPICmd(args, outFile);

                // Environment variables can get corrupted when running Web Platform Installer multiple times.
                // Remove duplicate paths and have them ordered in the original order
                TryRemovePathDuplicities(EnvironmentVariableTarget.Machine);
                TryRemovePathDuplicities(EnvironmentVariableTarget.User);

                return ret;

            }
            catch (Exception ex)
            {
                // Exceptions from the admin check or from WebPiCmd are logged and reported as
                // UnexpectedError.
                WebPIHelper.WriteToLog(ex.Message ?? "", outFile);
            }

            return (int)WebPiCmdReturnCodes.UnexpectedError;
        }


        /// <summary>
        /// Check for redirect commandline argument (>>) and extract it into its own variable
        /// </summary>
        /// <param name="args">arguments where the output redirect should be extracted from</param>
        /// <param name="outFile">resulting output redirect</param>
        /// <returns>Array of arguments with removed output redirect</returns>
        private static string[] ExtractFileOutputPaths(string[] args, out string outFile)
        {
            outFile = null;
            var argsList = new List<string>();
            foreach (var arg in args)
            {
                // Only the first ">>" argument is taken, and any later ones stay in args.
                // TrimStart removes every leading '>', so ">>>C:\log.txt" gives "C:\log.txt".
                if (arg.StartsWith(">>") && outFile == null)
                    outFile = arg.TrimStart('>');
                else
                    argsList.Add(arg);
            }

            return argsList.ToArray();
        }

        /// <summary>
        /// Removes non-unique duplicated paths
        /// </summary>
        /// <param name="target">Target environment to get and set PATH variable</param>
        private static void TryRemovePathDuplicities(EnvironmentVariableTarget target)
        {
            try
            {
                var value = System.Environment.GetEnvironmentVariable("PATH", target);
                if (!string.IsNullOrEmpty(value))
                {
                    // Entries are trimmed and compared case-insensitively, and the first
                    // occurrence keeps its position. For example, "C:\A;c:\a ;;D" becomes
                    // "C:\A;D".
                    var normalizedValue = string.Join(";", value
                        .Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim())
                        .Distinct(System.StringComparer.CurrentCultureIgnoreCase));
                    // PATH is written only when something changed, so an already normalized value
                    // is left alone.
                    if (normalizedValue != value)
                    {
                        System.Console.WriteLine("SET {0}={1}", "PATH", normalizedValue);
                        System.Environment.SetEnvironmentVariable("PATH", normalizedValue, target);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors are printed but never rethrown, so PATH cleanup cannot change the exit
                // code.
                System.Console.WriteLine("Error: {0}", ex.Message);
            }
        }
    }
}
