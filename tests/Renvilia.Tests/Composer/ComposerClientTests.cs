/*
 * Runs the Composer controller end to end: real php processes run Composer on projects written to
 * temporary folders, with path repositories and packagist.org turned off so nothing goes to the
 * network. Package search instead reads canned JSON from a loopback HTTP server. Log subscribes to
 * the controller's events so the tests can count started commands and check output text,
 * exceptions and exit codes. Each test creates the controller, attaches the Log, then creates a
 * commander from the controller; a command the commander runs reports its completion both to the
 * controller's subscribers and to the commander's own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Renvilia.PHP.Composer;
using Renvilia.PHP.Composer.Repositories;
using Xunit;

namespace Renvilia.Tests.Composer
{
    /// <summary>
    /// The Composer client runs Debian's composer (php-cli, composer) on projects the tests write,
    /// and the package search reads a loopback server.
    /// </summary>
    public class ComposerClientTests
    {
        /// <summary>
        /// Exe is a mutable field read on each GetConfigurationAsync call, so a test can set it to
        /// null halfway through and the next command starts without an executable.
        /// </summary>
        sealed class Php : IComposerLaunchConfigurationProvider
        {
            public string Exe = "php";
            public Task<ComposerLaunchConfiguration> GetConfigurationAsync() => Task.FromResult(new ComposerLaunchConfiguration { PathToPhpExecutable = Exe });
        }

        /// <summary>
        /// The lock keeps appends from the output and error handlers from interleaving inside one
        /// builder. Completed keeps each exit code in order, so the last element belongs to the
        /// most recent command.
        /// </summary>
        sealed class Log
        {
            public readonly StringBuilder Text = new StringBuilder();
            public readonly List<Exception> Exceptions = new List<Exception>();
            public readonly List<int> Completed = new List<int>();
            public int Started;

            public Log(IComposerController c)
            {
                c.CommandStarted += (s, e) => Started++;
                c.OutputLogged += (s, e) => { lock (Text) Text.Append(e.LogText); };
                c.ErrorLogged += (s, e) => { lock (Text) Text.Append(e.LogText); };
                c.ExceptionLogged += (s, e) => Exceptions.Add(e.Exception);
                c.CommandCompleted += (s, e) => Completed.Add(e.ExitCode);
            }
        }

        static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "composer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public async Task InstallFromPathRepositoryStreamsOutputAndCompletes()
        {
            var dir = TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "lib"));
            Directory.CreateDirectory(Path.Combine(dir, "app"));
            // The explicit version is what the path repository offers, which makes "1.2.0"
            // resolvable without any registry.
            File.WriteAllText(Path.Combine(dir, "lib", "composer.json"), "{\"name\":\"acme/lib\",\"version\":\"1.2.0\"}");
            // The app's repository list has ../lib as a path repository copied instead of linked
            // ("symlink": false) and packagist.org switched off, so acme/lib can only come from
            // the neighbouring folder.
            File.WriteAllText(Path.Combine(dir, "app", "composer.json"),
                "{\"name\":\"acme/app\",\"repositories\":[{\"type\":\"path\",\"url\":\"../lib\",\"options\":{\"symlink\":false}},{\"packagist.org\":false}]}");

            // The arguments are the project folder, a cache folder inside the temporary tree,
            // false, and the launch provider.
            using var controller = ComposerControllerFactory.Create(Path.Combine(dir, "app"), Path.Combine(dir, "cache"), false, new Php());
            var log = new Log(controller);
            using var commander = controller.CreateComposerCommander();
            var own = new List<int>();
            commander.CommandCompleted += (s, e) => own.Add(e.ExitCode);

            // InstallPackageByVersionAsync returns true when the command succeeds. The checks
            // below then show one start, exit code 0 seen by both subscribers, and a real copy
            // under vendor (because symlink is off). The exact version is added to composer.json's
            // require section and the controller has loaded the root package.
            Assert.True(await commander.InstallPackageByVersionAsync("acme/lib", "1.2.0", false));

            Assert.Equal(new[] { 0 }, log.Completed);
            Assert.Equal(new[] { 0 }, own);
            Assert.Equal(1, log.Started);
            Assert.Contains("acme/lib", log.Text.ToString());
            Assert.True(File.Exists(Path.Combine(dir, "app", "vendor", "acme", "lib", "composer.json")));
            Assert.Contains("\"acme/lib\": \"1.2.0\"", File.ReadAllText(Path.Combine(dir, "app", "composer.json")));
            Assert.NotNull(controller.RootPackage);
        }

        /// <summary>
        /// A new project from a Composer package, with the arguments the new-project session passes; the
        /// package comes from a path repository that Composer's home configuration lists (no network).
        /// </summary>
        [Fact]
        public async Task CreateProjectFromAPackage()
        {
            var dir = TempDir();
            var skeleton = Path.Combine(dir, "skeleton");
            Directory.CreateDirectory(Path.Combine(skeleton, "public"));
            File.WriteAllText(Path.Combine(skeleton, "composer.json"), "{\"name\":\"acme/skeleton\",\"version\":\"1.0.0\"}");
            File.WriteAllText(Path.Combine(skeleton, "public", "index.php"), "<?php");
            Directory.CreateDirectory(Path.Combine(dir, "home"));
            // Composer reads this config.json from COMPOSER_HOME, so the skeleton path repository
            // and the disabled packagist.org apply to create-project, which has no project
            // composer.json yet.
            File.WriteAllText(Path.Combine(dir, "home", "config.json"),
                "{\"repositories\":[{\"type\":\"path\",\"url\":\"" + skeleton + "\",\"options\":{\"symlink\":false}},{\"packagist.org\":false}]}");
            var project = Directory.CreateDirectory(Path.Combine(dir, "Demo")).FullName; // the wizard makes the folder first

            // The environment is shared by the whole process, so the old value is saved here and
            // restored in finally even when an assertion fails.
            var home = Environment.GetEnvironmentVariable("COMPOSER_HOME");
            Environment.SetEnvironmentVariable("COMPOSER_HOME", Path.Combine(dir, "home"));
            try
            {
                using var controller = ComposerControllerFactory.Create(project, Path.Combine(dir, "cache"), false, new Php());
                var log = new Log(controller);
                using var commander = controller.CreateComposerCommander();
                // The second argument to Assert.True is the failure message, so a failed
                // create-project shows Composer's own log.
                Assert.True(await commander.ExecuteComposerCommandAsync(
                    Renvilia.PHP.Composer.Commands.ComposerArgumentBuilder.GetCreateProjectArguments("acme/skeleton", null, project, "--prefer-dist --no-interaction")), log.Text.ToString());
                Assert.Equal(new[] { 0 }, log.Completed);
            }
            finally
            {
                Environment.SetEnvironmentVariable("COMPOSER_HOME", home);
            }
            // This check runs after COMPOSER_HOME is restored; only the files that create-project
            // wrote into the project folder are looked at.
            Assert.True(File.Exists(Path.Combine(project, "public", "index.php")));
        }

        [Fact]
        public async Task FailuresCompleteWithFalse()
        {
            var dir = TempDir();
            // Invalid JSON makes validate fail inside Composer itself, with a non-zero exit code
            // and a message that names the file.
            File.WriteAllText(Path.Combine(dir, "composer.json"), "{ broken");
            var php = new Php();
            using var controller = ComposerControllerFactory.Create(dir, Path.Combine(dir, "cache"), false, php);
            var log = new Log(controller);
            using var commander = controller.CreateComposerCommander();

            // Composer's own error: its message and exit code come through the events
            Assert.False(await commander.ExecuteComposerCommandAsync("validate"));
            Assert.NotEqual(0, log.Completed.Single());
            Assert.Contains("composer.json", log.Text.ToString());
            Assert.Empty(log.Exceptions);

            // no PHP: the exception is logged, not thrown, and the command still completes
            php.Exe = null;
            Assert.False(await commander.ExecuteComposerCommandAsync("validate"));
            Assert.IsType<ComposerCouldNotExecuteException>(log.Exceptions.Single());
            Assert.Equal(-1, log.Completed.Last());
            await Assert.ThrowsAsync<ComposerCouldNotExecuteException>(() => commander.GetRepositoryAsync());
        }

        [Fact]
        public async Task SearchAndPackageComeFromTheRepository()
        {
            // Binding a listener to port 0 makes the system pick a free port; the port is read,
            // the listener is stopped, and the HttpListener takes that port over.
            var port = ((Func<int>)(() => { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }))();
            using var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            var requests = new List<string>();
            // The server loop runs in the background and is not awaited. Each request path is
            // recorded, the path and query pick a canned body, and any other path gets 404 with
            // "{}".
            _ = Task.Run(async () =>
            {
                while (http.IsListening)
                {
                    var context = await http.GetContextAsync();
                    var url = context.Request.Url.PathAndQuery;
                    lock (requests) requests.Add(url);
                    string body =
                        url == "/search.json?q=acme%20x&page=1" ? "{\"results\":[{\"name\":\"acme/a\",\"favers\":5,\"downloads\":10},{\"name\":\"acme/b\"}],\"total\":3}" :
                        url == "/search.json?q=acme%20x&page=2" ? "{\"results\":[{\"name\":\"acme/c\",\"description\":\"third\"}],\"total\":3}" :
                        url == "/packages/acme/a.json" ? "{\"package\":{\"name\":\"acme/a\",\"favers\":5,\"downloads\":{\"total\":10},\"versions\":{" +
                            "\"dev-main\":{\"version\":\"dev-main\"}," +
                            "\"v2.0.0-beta1\":{\"version\":\"v2.0.0-beta1\"}," +
                            "\"v1.10.0\":{\"version\":\"v1.10.0\",\"homepage\":\"https://acme.test\",\"license\":[\"MIT\"],\"type\":\"project\",\"authors\":[{\"name\":\"Ann\"}],\"require\":{\"php\":\">=8.1\",\"ext-mbstring\":\"*\"}}," +
                            "\"v1.9.2\":{\"version\":\"v1.9.2\"}}}}" :
                        null;
                    context.Response.StatusCode = body == null ? 404 : 200;
                    var bytes = Encoding.UTF8.GetBytes(body ?? "{}");
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });

            // RepositoryUrl is static and must be set before CreateDefault so that the new
            // repository uses the loopback server.
            ComposerRepositoryFactory.RepositoryUrl = new Uri($"http://127.0.0.1:{port}/");
            var repository = ComposerRepositoryFactory.CreateDefault();

            // The query "acme x" is sent as q=acme%20x&page=1. The first page holds two results,
            // which becomes PageSize, and total 3 becomes the collection's Count.
            var found = await repository.GetPackageInfosAsync("acme x");
            Assert.Equal(2, found.PageSize);
            // Reading index 2 lies past the first page, which has indices 0 and 1, so the
            // collection fetches page=2 on demand and finds acme/c with the description "third".
            var list = new PackageViewModelVirtualizingCollection(found, null);
            Assert.Equal(3, list.Count);
            Assert.Equal("third", list[2].Description); // the second page is fetched when read
            Assert.Equal(new[] { "acme/a", "acme/b", "acme/c" }, list.Select(p => p.Name));
            Assert.Equal(5, ((IPackageMetadata)(await found.GetPackagesAsync(0, 1)).Single()).Favers);

            var package = await repository.GetPackageAsync("acme/a");
            var metadata = (IPackageMetadata)package;
            // v1.10.0 beats v1.9.2 because the parts are compared as numbers (10 > 9), where
            // string order would pick 1.9.2. The beta and dev-main are passed over as the current
            // version. Versions still lists the beta, newest first, and leaves out the branch.
            Assert.Equal("v1.10.0", package.Version); // the newest release, not the pre-release or the branch
            Assert.Equal(new[] { "v2.0.0-beta1", "v1.10.0", "v1.9.2" }, metadata.Versions.Select(v => v.ToString()));
            // Homepage, license, type, authors and dependencies come from the entry of the chosen
            // version, v1.10.0; dependencies keep the order of its require map.
            Assert.Equal(("https://acme.test", "MIT", "project"), (metadata.Homepage, metadata.License, metadata.Type));
            Assert.Equal(new[] { "Ann" }, package.Authors);
            Assert.Equal(new[] { "php", "ext-mbstring" }, ((IComposerJson)package).Dependencies.Select(d => d.Name));
            // A 404 for the package document yields null rather than an exception.
            Assert.Null(await repository.GetPackageAsync("acme/none"));
            http.Stop();
        }
    }
}
