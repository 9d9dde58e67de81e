using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Environments.CLI;
using Renvilia.PHP.Nodes.Project;
using Renvilia.Tests.Frameworks;
using Xunit;

namespace Renvilia.Tests.Environments
{
    /// <summary>
    /// Runs alone: PHPRC, which the environment reads php.ini through, is set for the whole process.
    /// </summary>
    [CollectionDefinition(nameof(BuiltinServerTests), DisableParallelization = true)]
    [Collection(nameof(BuiltinServerTests))]
    public class BuiltinServerTests
    {
        static async Task<string> TryGet(HttpClient http, string url)
        {
            try { return await http.GetStringAsync(url); }
            catch (HttpRequestException) { return null; }
            finally { await Task.Delay(100); }
        }

        /// <summary>
        /// Debian's php linked as php.exe in a temp folder, with its php.ini found through PHPRC as on
        /// a user's machine; the built-in server of the CLI environment serves the project's site folder.
        /// </summary>
        [Fact]
        public async Task ServesTheWebRootAndCloseServerStopsIt()
        {
            var dir = Directory.CreateTempSubdirectory("renvilia-phpdev").FullName;
            var phpDir = Directory.CreateDirectory(Path.Combine(dir, "php")).FullName;
            Directory.CreateDirectory(Path.Combine(dir, "site"));
            File.CreateSymbolicLink(Path.Combine(phpDir, "php.exe"), "/usr/bin/php");
            File.WriteAllText(Path.Combine(phpDir, "php.ini"), $"error_log = \"{Path.Combine(dir, "php_errors.log")}\"\n");
            File.WriteAllText(Path.Combine(dir, "site", "index.php"), "<?php echo 'served by ', PHP_SAPI;");

            var settings = FrameworksTests.Fake<IProjectSettingsStorage>.Create(new Dictionary<string, Func<object[], object>>
            {
                ["GetProperty"] = a => ((IPropertyKey)a[0]).Key switch
                {
                    "WebRoot" => "site",
                    "PHPDevHostName" => "127.0.0.1",
                    _ => a[0].GetType().GetProperty("DefaultValue").GetValue(a[0]),
                },
            });
            var project = FrameworksTests.Fake<IProjectFolder>.Create(new Dictionary<string, Func<object[], object>>
            {
                ["get_ProjectDir"] = _ => dir,
                ["get_Settings"] = _ => settings,
            });

            var phprc = Environment.GetEnvironmentVariable("PHPRC");
            Environment.SetEnvironmentVariable("PHPRC", phpDir);
            var launcher = (IWebEnvironmentLauncher)new PhpDevEnvironment(new CliEnvironment(project, Path.Combine(phpDir, "php.exe"))).Launcher;
            using var http = new HttpClient(new HttpClientHandler { UseProxy = false });
            try
            {
                // The tray helper started after the server is a Windows Forms program, which does not load here.
                try { launcher.LaunchServer(); } catch (FileNotFoundException e) when (e.Message.Contains("System.Windows.Forms")) { }
                var url = launcher.RemoteUrl;

                string body = null;
                for (int i = 0; body == null && i < 50; i++) body = await TryGet(http, url);
                Assert.Equal("served by cli-server", body);

                launcher.CloseServer();
                for (int i = 0; body != null && i < 50; i++) body = await TryGet(http, url);
                Assert.Null(body);
            }
            finally
            {
                launcher.CloseServer();
                Environment.SetEnvironmentVariable("PHPRC", phprc);
                Directory.Delete(dir, true);
            }
        }
    }
}
