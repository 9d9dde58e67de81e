/*
 * Makes the NuGet package accept PHP projects by loading the package through the shell, reflecting
 * into one of its assemblies for a non-public static set of supported project type GUIDs, and
 * adding a PHP project GUID to that set. Three assembly, type and field combinations are tried in
 * order until one yields a value. A static flag is set after the first call, whether it succeeded,
 * found nothing or threw, so later calls do nothing, and any exception is swallowed.
 */
using System;
using Microsoft.VisualStudio.Shell.Interop;
using System.IO;
using System.Reflection;
using System.Xml.XPath;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio;
using PHP.VisualStudio.Configuration;

namespace PHP.Project
{
    internal static class NugetUtils
    {
        public static readonly Guid NugetCmdSet = new Guid("25fd982b-8cae-4cbd-a440-e03ffccde106");

        public const string NugetPackageGuid = "{5FCC8577-4fEB-4D04-ad72-d6c629b083cc}";

        /// <summary>
        /// Flag determining whether we tried to load Nuget and failed.
        /// </summary>
        static bool _addedOrFailed = false;

        /// <summary>
        /// Nuget uses predefined list of SupportedProjectTypes.
        /// Hardcode the php project guid there in order to use nuget in the Website
        /// </summary>
        public static void AddPHPSupportIfNotSupported()
        {
            // Later calls return immediately, even if the first attempt found nothing to patch.
            if (_addedOrFailed) return;

            try
            {
                // load the nuget package
                IVsPackage NugetPackage;
                if (LoadNugetPackage(out NugetPackage))
                {
                    // load the _supportedProjectTypes field
                    if (NugetPackage != null)
                    {
                        // Candidate assemblies are looked for in the same directory as the loaded
                        // package's assembly.
                        var asspath = Path.GetDirectoryName(NugetPackage.GetType().Assembly.Location);

                        // The ?? chain stops at the first non-null field value; when a file, type
                        // or field is missing, TryGetField returns null and the next candidate is
                        // tried.
                        var NugetSupportedProjectTypesField =
                            TryGetField(Path.Combine(asspath, "NuGet.VisualStudio.dll"), "NuGet.VisualStudio.VsUtility", "_supportedProjectTypes") ??
                            TryGetField(Path.Combine(asspath, "NuGet.PackageManagement.VisualStudio.dll"), "NuGet.PackageManagement.VisualStudio.EnvDTEProjectUtility", "SupportedProjectTypes") ??
                            TryGetField(Path.Combine(asspath, "NuGet.VisualStudio.dll"), "NuGet.VisualStudio.ProjectExtensions", "_supportedProjectTypes");

                        // add PHP project guid into the hashtable
                        var NugetSupportedProjectTypesTable = NugetSupportedProjectTypesField as System.Collections.Generic.HashSet<string>;
                        // The as cast yields null when the found field isn't a HashSet<string>,
                        // and nothing is added; adding a GUID that is already present leaves the
                        // set unchanged.
                        if (NugetSupportedProjectTypesTable != null)
                        {
                            NugetSupportedProjectTypesTable.Add("{A0786B88-2ADB-4C21-ABE8-AA2D79766269}");// hardcoded GUID of the PHP project
                        }
                    }
                }
            }
            catch
            {
            }

            // Set after any attempt, so a failure isn't retried on later calls.
            _addedOrFailed = true;
        }

        /// <summary>
        /// Returns the value of a non-public static field, or null if the file, type or field is
        /// absent; GetType with false returns null for an unknown type name instead of throwing.
        /// </summary>
        static object TryGetField(string asspath, string tname, string fldname)
        {
            if (File.Exists(asspath))
            {
                var ass = Assembly.LoadFile(asspath);
                if (ass != null)
                {
                    var type = ass.GetType(tname, false);

                    if (type != null)
                    {
                        var fld = type.GetField(fldname, BindingFlags.Static | BindingFlags.NonPublic);
                        if (fld != null)
                        {
                            return fld.GetValue(null);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true whenever no exception occurs, even if the shell service is null or
        /// LoadPackage leaves nugetPackage null, so the caller still checks the package for null.
        /// </summary>
        static bool LoadNugetPackage(out IVsPackage nugetPackage)
        {
            nugetPackage = null;

            try
            {
                var shell = Renvilia.VisualStudio.Shell.Services.IVsShell;
                if (shell != null)
                {
                    var guid = new Guid(NugetPackageGuid);
                    shell.LoadPackage(ref guid, out nugetPackage);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
