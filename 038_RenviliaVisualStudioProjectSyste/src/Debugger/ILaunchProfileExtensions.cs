/*
 * Reads PHP launch values from a launch profile and resolves its launch URL and environment
 * variables. Most getters look up a fixed key in the profile's OtherSettings dictionary and
 * tolerate a null profile or dictionary. Port values fall back to a default when the key is
 * missing or holds something other than an int. LaunchProfileToHostName maps the profile's command
 * name to a KnownHost through the supported-commands table. GetEffectiveLaunchUri builds on
 * GetEffectiveLaunchUrl.
 */
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using static Renvilia.PHP.Nodes.Project.ProjectProperties;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger
{
    static class ILaunchProfileExtensions
    {
        /// <summary>
        /// Gets the launch profile as a host name.
        /// </summary>
        public static KnownHost LaunchProfileToHostName(this ILaunchProfile profile)
        {
            if (profile != null)
            {
                KnownHost id;
                // An unrecognised command name throws instead of returning an empty host.
                if (PHPWebDebugProfileLaunchTargetsProvider.SupportedCommands.TryCommandNameToHostName(profile.CommandName, out id))
                    return id;

                throw new InvalidOperationException("Unknown profile command name.");
            }

            // A null profile yields whatever KnownHost's explicit conversion from a null string
            // produces; LaunchProfileSettingsStorage tests the result with IsEmpty.
            return (KnownHost)(string)null;
        }

        public static T PHPDevHostName<T>(this ILaunchProfile profile)
        {
            object ret = null;
            // A missing key leaves ret null, and that null is returned as T.
            profile?.OtherSettings?.TryGetValue("HostName", out ret);
            return (T)ret;
        }

        public static T PHPDevPort<T>(this ILaunchProfile profile)
        {
            object ret = null;
            profile?.OtherSettings?.TryGetValue("Port", out ret);
            // -1 marks "no port": stored 8080 returns 8080, while a missing key or a string such
            // as "8080" fails the int? test and returns -1.
            return (T)(object)(ret as int? ?? -1);
        }

        public static T PHPDevAutoPort<T>(this ILaunchProfile profile)
        {
            int port = PHPDevPort<int>(profile);
            // Both -1 (missing) and 0 mean the port is chosen automatically; 8080 gives false.
            return (T)(object)(port == -1 || port == 0);
        }

        public static T PHPDevRouting<T>(this ILaunchProfile profile)
        {
            object ret = null;
            profile?.OtherSettings?.TryGetValue("Routing", out ret);
            return (T)ret;
        }

        public static T CustomServerUrl<T>(this ILaunchProfile profile)
        {
            object ret = null;
            profile?.OtherSettings?.TryGetValue("Url", out ret);
            return (T)ret;
        }

        public static T CustomXdebugPort<T>(this ILaunchProfile profile)
        {
            object ret = null;
            profile?.OtherSettings?.TryGetValue("XdebugPort", out ret);
            // A missing or non-int value falls back to the environment's default Xdebug port.
            return (T)(object)(ret as int? ?? Renvilia.PHP.Nodes.Environments.Constants.DefaultXDebugPort);
        }

        /// <summary>
        /// The <see cref="ILaunchProfile.LaunchUrl"/> can be null, or a partial or full URL, this method converts it
        /// into a full URL or null if can't be converted.
        /// </summary>
        public static Uri GetEffectiveLaunchUri(this ILaunchProfile profile, string projectUrl)
        {
            try
            {
                // A malformed URL is rethrown with the profile name in the message and the
                // original exception kept as the inner one.
                return new Uri(profile.GetEffectiveLaunchUrl(projectUrl));
            }
            catch (UriFormatException ex)
            {
                throw new Exception(string.Format(Resources.InvalidAddressUrl, profile.Name, ex.Message), ex);
            }
        }
        
        public static string GetEffectiveLaunchUrl(this ILaunchProfile profile, string projectUrl)
        {
            if (!string.IsNullOrWhiteSpace(profile.LaunchUrl))
            {
                if (profile.LaunchUrl.IndexOf("://", StringComparison.OrdinalIgnoreCase) == -1)
                {
                    return global::PHP.Project.Utils.EnsureTrailingSlash(projectUrl) + profile.LaunchUrl;
                }
                return profile.LaunchUrl;
            }
            else
            {
                // A null, empty or whitespace LaunchUrl falls back to the project URL unchanged.
                return projectUrl;
            }
        }

        public static string[] EnvironmentVariables(this ILaunchProfile profile)
        {
            var vars = new List<string>();

            if (profile.EnvironmentVariables != null)
            {
                foreach (var kvp in profile.EnvironmentVariables)
                {
                    // Each entry becomes "KEY=value"; a null dictionary yields an empty array.
                    vars.Add(kvp.Key + "=" + kvp.Value);
                }
            }

            return vars.ToArray();
        }

        public static string StartupFile(this ILaunchProfile profile)
        {
            object ret = null;
            profile?.OtherSettings?.TryGetValue("startupFile", out ret);

            // A missing key or a non-string value gives null.
            return ret as string;
        }
    }
}
