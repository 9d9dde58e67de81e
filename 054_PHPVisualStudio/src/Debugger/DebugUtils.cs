using System;
using System.Linq;
using System.Diagnostics;

namespace PHP.VisualStudio.Debugger
{
    internal static class DebugUtils
    {
        /// <summary>
        /// Sets environment variables from Php.Debugging.Env file.
        /// </summary>
        /// <param name="processInfo">The process start info to set variables to.</param>
        public static void SetupDebugEnvironmentVars(ProcessStartInfo processInfo, string env = null, string idekey = null)
        {
            // env is a list of NAME=VALUE entries split on '\0'; only the first '=' splits, so
            // values may hold '='.
            if (env != null)
            {
                foreach (var t in env.Split('\0'))
                {
                    var i = t.Split(new[] { '=' }, 2);
                    if (i.Length == 2 && !string.IsNullOrWhiteSpace(i[0]))
                    {
                        // setup XDEBUG_CONFIG
                        if (i[0] == "XDEBUG_CONFIG")
                        {
                            // An XDEBUG_CONFIG from env is used as the IDE key only when no idekey
                            // was passed, and is never copied as is.
                            if (idekey == null)
                            {
                                idekey = i[1];
                            }
                        }
                        else
                        {
                            processInfo.EnvironmentVariables[i[0]] = i[1];
                        }
                    }
                }
            }
            else
            {
                // take variables from environment directly
                var environment_variables = Environment.GetEnvironmentVariables();
                // Inherited variables never replace ones already set on processInfo.
                foreach (var k in environment_variables.Keys)
                {
                    var key = (string)k;
                    if (!processInfo.EnvironmentVariables.ContainsKey(key))
                    {
                        processInfo.EnvironmentVariables[key] = (string)environment_variables[k];
                    }
                }
            }

            // setup IDE key - do not remove this line !!!
            processInfo.EnvironmentVariables["XDEBUG_CONFIG"] = "idekey=" + (idekey ?? "php4vs");
        }

        private static bool TryParseArgument(string args, string arg, out string value)
        {
            if (args == null) throw new ArgumentNullException(nameof(args));
            if (arg == null) throw new ArgumentNullException(nameof(arg));

            // find the start of the argument key
            value = null;
            // The first match without regard to case wins, including inside a longer name, and an
            // empty value still returns true.
            var index = args.IndexOf(arg, StringComparison.InvariantCultureIgnoreCase);
            if (index < 0) return false;

            // skip whitespace after the argument key
            int valueStart = index + arg.Length;
            while (valueStart < args.Length && Char.IsWhiteSpace(args[valueStart])) valueStart++;

            // skip '=' sign
            if (valueStart < args.Length && args[valueStart] == '=')
            {
                valueStart++;

                // skip possible whitespace after '='
                while (valueStart < args.Length && Char.IsWhiteSpace(args[valueStart])) valueStart++;
            }

            // first char after the argument key and its optional assignment
            int valueEnd = valueStart;

            // find value end
            while (valueEnd < args.Length && !Char.IsWhiteSpace(args[valueEnd])) valueEnd++;

            // return value if any
            value = (valueStart < valueEnd) ? args.Substring(valueStart, valueEnd - valueStart) : string.Empty;
            return true;
        }

        /// <summary>
        /// Checks if arguments contains debugging port in form -dxdebug.client_port or -dxdebug.remote_port.
        /// </summary>
        /// <param name="args">Arguments to be checked.</param>
        /// <returns>Whether arguments contain -dxdebug.client_port or -dxdebug.remote_port argument with a numeric value.</returns>
        public static bool TryGetXdebugPortFromArgs(string args, out int xdebugport)
        {
            xdebugport = 0;
            if (string.IsNullOrEmpty(args))
            {
                return false;
            }

            // client_port is checked before remote_port; a present but non-numeric value makes the
            // result false without trying the other.
            if (TryParseArgument(args, "-dxdebug.client_port", out var port) || TryParseArgument(args, "-dxdebug.remote_port", out port))
            {
                if (int.TryParse(port, out xdebugport))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
