using System;
using System.Diagnostics;

namespace PHP.VisualStudio.Debugger {
    /// <summary>
    /// Contains helper methods related to debugging.
    /// </summary>
    static class DebugUtils {
        /// <summary>
        /// env is a NUL-separated list of name=value pairs. When it is null, only variables of the
        /// current process that processInfo does not already hold are copied in. XDEBUG_CONFIG gets
        /// a default unless env names it.
        /// </summary>
        public static void SetupDebugEnvironmentVars(ProcessStartInfo processInfo, string env = null) {
            bool foundXdebugConfig = false;
            if (env != null) {
                // On VS server explicitly provided environment variables will be used.
                var vars = env.Split('\0');
                
                foreach(var pair in vars) {
                    // A limit of 2 keeps any '=' inside the value, so "A=b=c" sets A to "b=c".
                    var setting = pair.Split(new char[]{'='}, 2);

                    if (setting.Length == 2 && !string.IsNullOrWhiteSpace(setting[0])) {
                        processInfo.EnvironmentVariables[setting[0]] = setting[1];
                    }

                    if (setting[0].Equals("XDEBUG_CONFIG")) {
                        foundXdebugConfig = true;
                    }
                }
            } 
            else {
                // Some of the environment variables created at this point trigger PHP warnings, 
                // so we just take the originals and add them to PHP environment, but only those 
                // that are missing.
                var originalVariables = Environment.GetEnvironmentVariables();

                foreach (var key in originalVariables.Keys) {
                    var name = (string)key;

                    if (!processInfo.EnvironmentVariables.ContainsKey(name)) {
                        processInfo.EnvironmentVariables[name] = (string)originalVariables[key];
                    }
                }
            }

            // With env null the flag stays false, so this replaces any inherited XDEBUG_CONFIG.
            if (!foundXdebugConfig) {
                processInfo.EnvironmentVariables["XDEBUG_CONFIG"] = "idekey=php4vs";
            }
        }
    }
}
