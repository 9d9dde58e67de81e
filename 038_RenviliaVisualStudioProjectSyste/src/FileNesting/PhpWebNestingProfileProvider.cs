/*
 * Supplies the file nesting profiles listed under the Web group for projects that have both the
 * DynamicFileNesting and PHPWebApp capabilities; the one profile points at a settings file shipped
 * next to this assembly.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Reflection;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.FileNesting;

namespace Renvilia.VisualStudio.ProjectSystem.FileNesting
{
    [AppliesTo("DynamicFileNesting & PHPWebApp")]
    [Export(typeof(INestingProfilesProvider))]
    [Order(10000)]
    internal class PhpWebNestingProfileProvider : INestingProfilesProvider
    {
        private const string SettingsFileName = ".filenesting.json";

        public string GroupName { get { return "Web"; } }

        /// <summary>
        /// Offers the PHP Web profile only when .filenesting.json sits beside this provider's assembly;
        /// otherwise yields nothing.
        /// </summary>
        public IEnumerable<INestingProfileInfo> GetProfiles()
        {
            var webDefaultProfilePath = GetDefaultProfilePath();
            if (!File.Exists(webDefaultProfilePath))
                yield break;

            // The display name is fixed; only the path depends on where the assembly was loaded
            // from.
            yield return new NestingProfileInfo(webDefaultProfilePath, "PHP Web");
        }

        private string GetDefaultProfilePath()
        {
            // Location can be empty, for example for an assembly loaded from bytes; the empty
            // string returned then makes File.Exists in GetProfiles false, so no profile is
            // offered.
            var path = typeof(PhpWebNestingProfileProvider).Assembly.Location;
            return string.IsNullOrEmpty(path) 
                ? string.Empty 
                : Path.Combine(Path.GetDirectoryName(path), SettingsFileName);
        }
    }
}
