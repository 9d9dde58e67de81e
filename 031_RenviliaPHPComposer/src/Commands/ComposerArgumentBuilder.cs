using System.Text;

namespace Renvilia.PHP.Composer.Commands
{
    /// <summary>
    /// Builds Composer command lines.
    /// </summary>
    public static class ComposerArgumentBuilder
    {
        /// <summary>
        /// <c>create-project name [version] "targetPath" options</c>; an empty version takes the latest.
        /// </summary>
        public static string GetCreateProjectArguments(string packageName, string version, string targetPath, string options)
        {
            var str = new StringBuilder("create-project ").Append(packageName);
            if (!string.IsNullOrEmpty(version))
            {
                str.Append(' ').Append(Quote(version));
            }
            str.Append(' ').Append(Quote(targetPath));
            if (!string.IsNullOrWhiteSpace(options))
            {
                str.Append(' ').Append(options.Trim());
            }
            return str.ToString();
        }

        /// <summary>
        /// <c>[global ]require name[:version][ --dev]</c>; a global install is never a development one.
        /// </summary>
        public static string GetInstallPackageArguments(string name, string version, bool isDevelopment, bool isGlobal)
        {
            var str = new StringBuilder(isGlobal ? "global require " : "require ");
            str.Append(string.IsNullOrEmpty(version) ? name : Quote(name + ":" + version));
            if (isDevelopment && !isGlobal)
            {
                str.Append(" --dev");
            }
            return str.ToString();
        }

        /// <summary>Quotes an argument that holds a space or a character the shell would read.</summary>
        internal static string Quote(string arg)
        {
            return arg.IndexOfAny(new[] { ' ', '\t', '"', '<', '>', '|', '^' }) < 0 ? arg : "\"" + arg.Replace("\"", "\\\"") + "\"";
        }
    }
}
