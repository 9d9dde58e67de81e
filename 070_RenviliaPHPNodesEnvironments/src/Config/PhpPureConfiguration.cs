using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Renvilia.PHP.Nodes.Environments.Config
{
    /// <summary>
    /// Configuration of a PHP executable alone, without a web server: its php.ini, found and checked
    /// by <see cref="PhpPureConfigHelper"/>.
    /// </summary>
    public sealed class PhpPureConfiguration : IPhpConfiguration
    {
        readonly PhpPureConfigHelper _configHelper;

        /// <param name="phpExe">Path of php.exe (or php-cgi.exe).</param>
        /// <param name="isFastCgi">Whether PHP runs as FastCGI, which prefers php-cgi-fcgi.ini.</param>
        public PhpPureConfiguration(string phpExe, bool isFastCgi = false)
        {
            _configHelper = new PhpPureConfigHelper(phpExe ?? throw new ArgumentNullException(nameof(phpExe)), isFastCgi);
        }

        /// <summary>
        /// Path of php.ini; empty if there is none.
        /// </summary>
        public string PhpIniFilePath => _configHelper.PhpIniFilePath;

        /// <summary>
        /// Path of php.ini, or <c>null</c> if there is none or PHP cannot be read.
        /// </summary>
        public string TryGetPhpIniPath()
        {
            try
            {
                var path = _configHelper.PhpIniFilePath;
                return string.IsNullOrEmpty(path) ? null : path;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public string ExtensionsDirFullPath => _configHelper.PhpExtensionDirectory;

        public string PhpVersion => _configHelper.PhpVersion;

        public void SetRequirements(IPhpConfigurationRequirements requirements) => _configHelper.Requirements = requirements;

        public IList<PHPConfigIssue> GetConfigIssues() => _configHelper.ValidateConfiguration();

        public void ApplyRecommendedSettings(IReadOnlyList<int> configIssueIndexes, IElevatedHost host) => _configHelper.ApplyRecommendedSettings(configIssueIndexes, host);

        public PHPIniFile GetPHPIniSettings() => _configHelper.GetPHPIniFile();

        public void AddOrUpdateSettings(IList<PHPIniSetting> settings, IElevatedHost host) => _configHelper.AddOrUpdatePHPIniSettings(settings, host);

        public void RemovePHPIniSetting(PHPIniSetting setting, IElevatedHost host) => _configHelper.RemovePHPIniSetting(setting, host);

        public string AddExtension(string extensionPath, IElevatedHost host) => _configHelper.AddExtension(extensionPath, host);

        public void UpdateExtensions(IList<PHPIniExtension> extensions, IElevatedHost host) => _configHelper.UpdateExtensions(extensions, host);

        /// <summary>
        /// The php.ini issues as environment issues; each one with a recommended value is fixed by
        /// applying it. A php.ini that cannot be read gives one issue without a fix.
        /// </summary>
        /// <summary>
        /// Prepares a php.ini for command line tasks (Composer): a copy of the loaded php.ini in the temporary
        /// folder, without its <c>zend_extension</c> lines (debuggers and profilers slow such tasks down).
        /// The copy is written where no elevation is needed, so <paramref name="host"/> is not used.
        /// </summary>
        /// <returns>Path of the prepared file, or <c>null</c> when PHP loads no php.ini.</returns>
        public string PreparePHPIniForCliTasks(IElevatedHost host = null)
        {
            var source = TryGetPhpIniPath();
            if (source == null || !File.Exists(source))
            {
                return null;
            }

            var lines = File.ReadAllLines(source)
                .Where(line => !line.TrimStart().StartsWith("zend_extension", StringComparison.OrdinalIgnoreCase));

            var dir = Path.Combine(Path.GetTempPath(), "php-cli-tasks", ((uint)source.ToLowerInvariant().GetHashCode()).ToString("x8"));
            Directory.CreateDirectory(dir);
            var target = Path.Combine(dir, "php.ini");
            File.WriteAllLines(target, lines);
            return target;
        }

        public IEnumerable<IEnvironmentIssue> Validate()
        {
            IList<PHPConfigIssue> issues;
            try
            {
                issues = GetConfigIssues();
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is UnauthorizedAccessException)
            {
                return new IEnvironmentIssue[] { new ConfigIssue(Resources.ErrorFailedToGetConfiguration ?? "The PHP configuration cannot be read.", ex.Message, IssueFlags.None, null) };
            }

            return issues.Select(issue => (IEnvironmentIssue)new ConfigIssue(
                issue.IssueDescription,
                issue.Recommendation,
                PHPConfigIssue.Indexes.IsXdebug(issue.IssueIndex) ? IssueFlags.DebuggerOnly : IssueFlags.None,
                issue.RecommendedValue != null
                    ? host => Task.Run(() => ApplyRecommendedSettings(new[] { issue.IssueIndex }, host))
                    : (Func<IElevatedHost, Task>)null)).ToList();
        }

        sealed class ConfigIssue : BaseSimpleEnvironmentIssue
        {
            public ConfigIssue(string text, string description, IssueFlags flags, Func<IElevatedHost, Task> fixAsync)
                : base(text, description, flags, fixAsync)
            {
            }
        }
    }

    /// <summary>
    /// <see cref="PhpBaseConfigHelper"/> of a PHP executable alone: no server sets its php.ini
    /// directory, and PHP counts as registered when the executable exists.
    /// </summary>
    public sealed class PhpPureConfigHelper : PhpBaseConfigHelper
    {
        readonly string _phpExe;
        readonly bool _isFastCgi;

        public PhpPureConfigHelper(string phpExe, bool isFastCgi = false)
        {
            _phpExe = phpExe;
            _isFastCgi = isFastCgi;
        }

        public override string PhpExecutable => _phpExe;

        public override bool IsFastCgi => _isFastCgi;

        /// <summary>
        /// <c>php</c> and the major and minor version (<c>php82</c>), or <c>php</c> when the version cannot be read.
        /// </summary>
        public override string PhpName
        {
            get
            {
                Version version = null;
                try
                {
                    version = Utils.ExtractVersion(PhpVersion);
                }
                catch (IOException)
                {
                }

                return version != null ? "php" + version.Major + version.Minor : "php";
            }
        }

        protected override string GetServerSetPHPDirectory() => null;

        protected override bool IsPHPRegistered() => File.Exists(Environment.ExpandEnvironmentVariables(_phpExe));
    }
}
