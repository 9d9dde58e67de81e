using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Environments.Config;
using Renvilia.PHP.WebPiFeed;

namespace Renvilia.PHP.Nodes.Environments
{
    /// <summary>
    /// A PHP package of the Renvilia WebPI feed: where it installs and whether it is there yet.
    /// </summary>
    public sealed class WebPIIConfiguration
    {
        const string PhpExe = "php.exe";

        readonly ProductIdFlags _product;

        /// <param name="product">A PHP package of <see cref="ProductIds"/>.</param>
        public WebPIIConfiguration(ProductIdFlags product)
        {
            _product = product;
        }

        /// <summary>
        /// The PHP packages of the feed for the given server: for <see cref="ProductIdFlags.IISExpress"/>
        /// only the IIS Express ones, otherwise all of them.
        /// </summary>
        public static IEnumerable<ProductIdFlags> GetSupportedProductVersions(ProductIdFlags server)
            => Enum.GetValues(typeof(ProductIds)).Cast<ProductIds>()
                .Select(id => (ProductIdFlags)id)
                .Where(f => f.GetProduct() == ProductIdFlags.PHP && (!server.IsForIISExpress() || f.IsForIISExpress()));

        /// <summary>
        /// Expected path of php-cgi.exe; the file may not exist yet.
        /// </summary>
        public string PhpCgiExePath => WebPIRenviliaFeed.GetProductInstalledPath(_product);

        /// <summary>
        /// Expected path of php.exe, next to php-cgi.exe.
        /// </summary>
        public string PhpExePath => Path.Combine(Path.GetDirectoryName(PhpCgiExePath), PhpExe);

        public bool IsPhpInstalled => File.Exists(PhpCgiExePath);

        public Version RequestedVersion => _product.GetPhpVersion();

        public bool Is64Bit => _product.Is64Bit();

        public bool IsDevelopment => _product.IsDevelopment();

        /// <summary>
        /// Feed checks: the package must be installed.
        /// </summary>
        public IEnumerable<IEnvironmentIssue> Validate()
        {
            if (!IsPhpInstalled)
            {
                yield return new FeedIssue(
                    $"PHP {RequestedVersion}{(Is64Bit ? " x64" : "")} is not installed.",
                    $"Install it with the Web Platform Installer; it is expected in '{Path.GetDirectoryName(PhpCgiExePath)}'.",
                    IssueFlags.None,
                    null);
            }
        }

        /// <summary>
        /// Whether the web server (IIS) is installed on this machine.
        /// </summary>
        public static bool IsIISInstalled
        {
            get
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp"))
                {
                    return key?.GetValue("MajorVersion") != null;
                }
            }
        }

        /// <summary>
        /// The issue of a missing web server; IIS is fixed by turning its Windows feature on, IIS
        /// Express has to be installed by the user.
        /// </summary>
        public IEnvironmentIssue InstallIIS(bool iisExpress)
            => iisExpress
                ? new FeedIssue("IIS Express is not installed.", "Install IIS Express to run the project with it.", IssueFlags.None, null)
                : new FeedIssue("IIS is not installed.", "The Windows feature Internet Information Services is turned on.", IssueFlags.None, host => EnableWindowsFeatureAsync(host, "IIS-WebServerRole"));

        /// <summary>
        /// The issue of the missing CGI (FastCGI) feature of IIS, fixed by turning it on.
        /// </summary>
        public IEnvironmentIssue InstallCGI()
            => new FeedIssue("The CGI feature of IIS is not installed.", "IIS runs PHP through FastCGI; the Windows feature IIS-CGI is turned on.", IssueFlags.None, host => EnableWindowsFeatureAsync(host, "IIS-CGI"));

        static async Task EnableWindowsFeatureAsync(IElevatedHost host, string feature)
        {
            var exitCode = await host.ExecuteCommandAsync(Environment.SystemDirectory, "dism.exe", new[] { "/online", "/enable-feature", "/featurename:" + feature, "/all", "/norestart" });
            if (exitCode != 0)
                throw new InvalidOperationException($"Turning the Windows feature {feature} on failed ({exitCode}).");
        }

        sealed class FeedIssue : BaseSimpleEnvironmentIssue
        {
            public FeedIssue(string text, string description, IssueFlags flags, Func<IElevatedHost, Task> fixAsync)
                : base(text, description, flags, fixAsync)
            {
            }
        }
    }
}
