using Microsoft.Win32;
using System;
using System.Diagnostics;

namespace PHP.VisualStudio.Debugger
{
    /// <summary>
    /// Various utilities for debugging.
    /// </summary>
    static class DebugUtils
    {
        /// <summary>
        /// Handles PHP Quick Launch profiles, substituted variables and setup basic environment variables for Xdebug.
        /// </summary>
        /// <param name="processInfo">Filled process to be updated.</param>
        /// <param name="env">Environment variables inherited from Quick Launch properties.</param>
        /// <param name="idekey">Needed to set the environment variable from quick launch config correctly.</param>
        public static void SetupDebugEnvironmentVars(ProcessStartInfo processInfo, string env = null, string idekey = null)
        {
            // Let start with the Quick Launch profile
            if (env != null)
            {
                // Profile variables arrive as one string separated by NUL characters, one
                // "name=value" pair per entry, so a single split yields every variable.
                var lines = env.Split(new char[] { '\0' });
                foreach (var line in lines)
                {
                    // Splitting into at most two parts keeps any '=' inside the value, so "A=b=c"
                    // sets A to "b=c".
                    var variable = line.Split(new char[] { '=' }, 2);

                    // Entries without '=' or with a blank name, such as the empty entry after a
                    // trailing NUL, are skipped.
                    if (variable.Length == 2 && !string.IsNullOrWhiteSpace(variable[0]))
                    {
                        // Handle XDEBUG_CONFIG on the fly
                        if (variable[0] == "XDEBUG_CONFIG")
                        {
                            // An explicit idekey argument wins over the profile value, and the
                            // profile's XDEBUG_CONFIG is never copied through as is, because it is
                            // rewritten at the end.
                            if (idekey == null)
                            {
                                idekey = variable[1];
                            }
                        }
                        else
                        {
                            // Allow just set or override EV
                            processInfo.EnvironmentVariables[variable[0]] = variable[1];
                        }
                    }
                }
            }
            else
            {
                // Setup all environment variables if profile for pre/post not configured yet current env variables
                var envChanges = Environment.GetEnvironmentVariables();
                // Only variables the start info doesn't already hold are copied, so values set by
                // the caller are never overwritten.
                foreach (var key in envChanges.Keys)
                {
                    string vkey = (string)key;
                    if (!processInfo.EnvironmentVariables.ContainsKey(vkey))
                        processInfo.EnvironmentVariables[vkey] = (string)envChanges[key];
                }
            }

            // Set Xdebug variable at end
            processInfo.EnvironmentVariables["XDEBUG_CONFIG"] = "idekey=" + (idekey ?? "php4vs");
        }

        /// <summary>
        /// Parses arguments of a process command line and provides the value of an argument.
        /// </summary>
        /// <param name="args">The arguments command line of a process.</param>
        /// <param name="arg">The case-insensitive switch to inspect from the command line.</param>
        /// <param name="value">If this method returns <value>true</value> this parameter will receive value of the requested argument.</param>
        /// <returns><value>true</value> to indicate that argument and its value was found. Otherwise returns <value>false</value>.</returns>
        private static bool TryParseArgument(string args, string arg, out string value)
        {
            if (args == null)
                throw new ArgumentNullException("args");
            if (arg == null)
                throw new ArgumentNullException("arg");

            value = null;

            // The switch is found as a substring anywhere in the command line, ignoring case, and
            // only the first occurrence is used.
            int xdebugarg = args.IndexOf(arg, StringComparison.InvariantCultureIgnoreCase);
            if (xdebugarg < 0)
                return false;

            // Both "-dxdebug.client_port=9003" and "-dxdebug.client_port 9003" are accepted, with
            // optional whitespace around '='.
            int i = xdebugarg + arg.Length;

            // skip whitespaces
            while (i < args.Length && Char.IsWhiteSpace(args[i]))
                i++;

            // parse '='
            if (i < args.Length && args[i] == '=')
            {
                i++;

                // skip whitespaces
                while (i < args.Length && Char.IsWhiteSpace(args[i]))
                    i++;
            }

            int start = i;

            // read value until whitespace or end of arguments
            while (i < args.Length && !Char.IsWhiteSpace(args[i]))
                i++;

            // A switch that is present but has no value still returns true, with an empty string
            // as the value.
            value = (start < i) ? args.Substring(start, i - start) : String.Empty;
            return true;
        }

        /// <summary>
        /// Parses given command line arguments and returns TCP port to which Xdebug will try to connect.
        /// </summary>
        /// <param name="args">Arguments to parse.</param>
        /// <param name="xdebugport">Provides TCP port to which the Xdebug tries to connect.</param>
        /// <returns><value>True</value> if the command line arguments contains XDebug port.</returns>
        public static bool TryGetXdebugPortFromArgs(string args, out int xdebugport)
        {
            xdebugport = 0;
            // The port stays 0 when no usable switch is found.
            if (String.IsNullOrEmpty(args)) return false;

            string val;
            // client_port is tried first. remote_port is read only when client_port is absent, and
            // a non-numeric value makes the method return false.
            if (TryParseArgument(args, "-dxdebug.client_port", out val) ||
                TryParseArgument(args, "-dxdebug.remote_port", out val))   // legacy "remote_port"
                if (Int32.TryParse(val, out xdebugport))
                    return true;

            return false;
        }
    }
}
