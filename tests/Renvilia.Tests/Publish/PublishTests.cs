/*
 * Tests for the publishing tools, each set up in TempDir folders that are deleted afterwards. The
 * IIS tests write a small applicationHost.config and build PHP folders holding php-cgi.exe, an ext
 * folder and a php.ini template. They check registration and handler selection by reading the file
 * back from disk through fresh helpers. The publisher tests build PublishFolder trees in memory,
 * push them to a folder target or download a folder into a local one, and check the resulting
 * files and callbacks. The remote explorer tests compare a local tree with a remote folder to find
 * pending changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Web.Administration;
using PHP.Publish;
using PHP.Publish.RemoteExplorer;
using Renvilia.PHP.Config.IISExpress;
using Xunit;

namespace Renvilia.Tests.Publish
{
    /// <summary>
    /// A temporary folder, deleted with its content.
    /// </summary>
    sealed class TempDir : IDisposable
    {
        /// <summary>
        /// Each instance gets a unique folder under the temp path from a GUID in "N" format.
        /// </summary>
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "publish-tests-" + Guid.NewGuid().ToString("N"));

        public TempDir() => Directory.CreateDirectory(Path);

        /// <summary>
        /// Creates any missing parent folders and writes the text, empty by default, overwriting an
        /// existing file. It returns the full path so callers can pass it on as a file path.
        /// </summary>
        public string File(string name, string text = "")
        {
            var path = System.IO.Path.Combine(Path, name);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            // Files still in use make deletion fail with IOException, which is ignored so cleanup
            // never fails a test.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// 029: PHP registration in a web server's applicationHost.config through the IIS config helper.
    /// </summary>
    public class IISConfigHelperTests
    {
        /// <summary>
        /// One site named Web with id 1 at the root, and one catch-all StaticFile handler. A
        /// handler added for PHP must land ahead of it to be found first.
        /// </summary>
        const string HostConfig = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <system.applicationHost>
    <sites>
      <site name=""Web"" id=""1"">
        <application path=""/""><virtualDirectory path=""/"" physicalPath=""C:\web"" /></application>
        <bindings><binding protocol=""http"" bindingInformation=""*:8080:localhost"" /></bindings>
      </site>
    </sites>
  </system.applicationHost>
  <system.webServer>
    <handlers>
      <add name=""StaticFile"" path=""*"" verb=""*"" modules=""StaticFileModule"" resourceType=""Either"" />
    </handlers>
  </system.webServer>
</configuration>";

        /// <summary>
        /// A PHP folder with php-cgi.exe, the ext folder and the php.ini template.
        /// </summary>
        static string MakePhp(TempDir dir, string name)
        {
            // Registration checks for the ext folder; a folder without it is rejected with
            // DirectoryNotFoundException.
            Directory.CreateDirectory(Path.Combine(dir.Path, name, "ext"));
            dir.File(Path.Combine(name, "php.ini-development"), "[PHP]\nmemory_limit = 128M\n");
            // php-cgi.exe is an empty file; only its name and location matter here.
            return dir.File(Path.Combine(name, "php-cgi.exe"));
        }

        static (IISConfigHelper Helper, string ConfigPath) MakeHelper(TempDir dir, string site = null, string path = null)
        {
            var configPath = dir.File("applicationHost.config", HostConfig);
            // Each call writes a fresh config file. With null site and path the helper works at
            // server level, while a site name and path target that site.
            return (new IISConfigHelper(new ServerManagerWrapper(new ServerManager(configPath), true, site, path)), configPath);
        }

        [Fact]
        public void RegisteredPhpRunsAsFastCgiWithItsDirectoryAsPhprc()
        {
            using var dir = new TempDir();
            var phpExe = MakePhp(dir, "php82");
            var (helper, configPath) = MakeHelper(dir);

            // The handler name chosen by registration comes back through handlerName and is
            // checked against the saved config below.
            helper.RegisterPHPWithIIS(null, phpExe, false, out var handlerName);

            var info = helper.GetPHPConfigInfo();
            Assert.Equal(PHPRegistrationType.FastCgi, info.RegistrationType);
            Assert.Equal(phpExe, info.Executable);
            Assert.Equal(handlerName, info.HandlerName);
            // php.ini was made from the template next to php-cgi.exe
            Assert.True(File.Exists(Path.Combine(dir.Path, "php82", "php.ini")));

            // The file is read back from disk, so these checks see only what registration saved.
            var config = XDocument.Load(configPath);
            var handlers = config.Root.Element("system.webServer").Element("handlers").Elements("add").ToList();
            // The PHP handler is first in the list, ahead of StaticFile, and matches *.php.
            Assert.Equal(handlerName, (string)handlers[0].Attribute("name"));
            Assert.Equal("*.php", (string)handlers[0].Attribute("path"));
            var application = config.Root.Element("system.webServer").Element("fastCgi").Element("application");
            Assert.Equal(phpExe, (string)application.Attribute("fullPath"));
            // PHPRC names the folder of php-cgi.exe, where php.ini was just created.
            var phprc = application.Element("environmentVariables").Elements("environmentVariable").Single(v => (string)v.Attribute("name") == "PHPRC");
            Assert.Equal(Path.GetDirectoryName(phpExe), (string)phprc.Attribute("value"));
        }

        [Fact]
        public void RegistrationRejectsOtherExecutablesAndPhpWithoutExtensions()
        {
            using var dir = new TempDir();
            var (helper, _) = MakeHelper(dir);

            // A php.exe is refused with ArgumentException even though the file exists.
            var php = dir.File(Path.Combine("cli", "php.exe"));
            Assert.Throws<ArgumentException>(() => helper.RegisterPHPWithIIS(null, php, false, out _));

            // The right file name in a folder without ext fails with DirectoryNotFoundException
            // instead.
            var noExt = dir.File(Path.Combine("noext", "php-cgi.exe"));
            Assert.Throws<DirectoryNotFoundException>(() => helper.RegisterPHPWithIIS(null, noExt, false, out _));
        }

        [Fact]
        public void NothingIsRegisteredUntilPhpIs()
        {
            using var dir = new TempDir();
            var (helper, _) = MakeHelper(dir);

            // The base config has no PHP handler, so asking for its info throws and no executable
            // is known.
            Assert.Throws<InvalidOperationException>(() => helper.GetPHPConfigInfo());
            Assert.Null(helper.PhpExecutable);
        }

        [Fact]
        public void SelectingAnExecutablePutsItsHandlerFirst()
        {
            using var dir = new TempDir();
            var php1 = MakePhp(dir, "php1");
            dir.File(Path.Combine("php1", "php.ini"), "[PHP]\n");
            var php2 = MakePhp(dir, "php2");
            // php1 is registered already
            var configPath = dir.File("applicationHost.config", HostConfig
                .Replace("<handlers>", $"<handlers><add name=\"php-7.4\" path=\"*.php\" verb=\"GET,HEAD,POST\" modules=\"FastCgiModule\" scriptProcessor=\"{php1}\" resourceType=\"Either\" />")
                .Replace("</system.webServer>", $"<fastCgi><application fullPath=\"{php1}\"><environmentVariables><environmentVariable name=\"PHPRC\" value=\"{Path.GetDirectoryName(php1)}\" /></environmentVariables></application></fastCgi></system.webServer>"));

            var helper = MakeHelperOver(configPath);
            Assert.Equal(php1, helper.GetPHPConfigInfo().Executable);

            // a newly registered PHP goes first ...
            helper.RegisterPHPWithIIS(null, php2, false, out _);
            Assert.Equal(php2, helper.GetPHPConfigInfo().Executable);
            // Both registrations stay in the config; registering php2 adds one rather than
            // replacing php1.
            Assert.Equal(2, helper.GetAllPHPVersions().Count);

            // ... until the first one is selected again
            helper.SelectPHPHandler(php1);
            // A new helper reads the saved file, which shows the selection was written to disk and
            // php1's handler is first again.
            Assert.Equal("php-7.4", MakeHelperOver(configPath).GetPHPConfigInfo().HandlerName);

            // An unknown value throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => helper.SelectPHPHandler("no-such-handler"));
        }

        /// <summary>
        /// A server-level helper over an existing config, used to read the file as it is on disk.
        /// </summary>
        static IISConfigHelper MakeHelperOver(string configPath) => new IISConfigHelper(new ServerManagerWrapper(new ServerManager(configPath), true, null, null));

        [Fact]
        public void SiteHandlersComeBeforeTheServerOnes()
        {
            using var dir = new TempDir();
            var php1 = MakePhp(dir, "php1");
            var php2 = MakePhp(dir, "php2");
            var (server, configPath) = MakeHelper(dir);
            server.RegisterPHPWithIIS(null, php1, false, out _);

            // the site's registration is written to its location and wins there only
            var site = new IISConfigHelper(new ServerManagerWrapper(new ServerManager(configPath), true, "Web", "/"));
            site.RegisterPHPWithIIS(null, php2, false, out _);

            // Read at site level, the site's php2 wins, while at server level php1 is still found.
            Assert.Equal(php2, new IISConfigHelper(new ServerManagerWrapper(new ServerManager(configPath), true, "Web", "/")).GetPHPConfigInfo().Executable);
            Assert.Equal(php1, MakeHelperOver(configPath).GetPHPConfigInfo().Executable);
            // The site registration lives in a location element at the config root with path Web.
            Assert.Contains(XDocument.Load(configPath).Root.Elements("location"), l => (string)l.Attribute("path") == "Web");
        }
    }

    /// <summary>
    /// 059: the publishing engine over a folder target.
    /// </summary>
    public class PublisherTests
    {
        /// <summary>
        /// For a folder target, PublishUrl is the path of the destination folder.
        /// </summary>
        static FileSystemPublisher FolderPublisher(string target) => new FileSystemPublisher(new FileSystemPublishProfile { PublishUrl = target });

        [Fact]
        public void FilterKeepsTheFoldersOfAcceptedFiles()
        {
            var root = new PublishFolder("", "");
            root.AddFile(new PublishFileInfo("/p/index.php", "index.php", false));
            root.AddFile(new PublishFileInfo("/p/readme.md", "readme.md", false));
            root.AddFolder("src").AddFile(new PublishFileInfo("/p/src/a.php", "a.php", false));

            // Only paths ending in .php pass, so readme.md is dropped, while src is kept because
            // its a.php passes.
            var filtered = Publisher.Filter(root, new PublishFolder("", ""), path => path.EndsWith(".php"));

            Assert.Equal(new[] { "index.php" }, filtered.Files.Select(f => f.Name));
            var src = Assert.Single(filtered.Folders);
            Assert.Equal("src", src.RelativePath);
            Assert.Equal("/p/src/a.php", Assert.Single(src.Files).FullPath);
        }

        [Fact]
        public async Task PublishingUploadsEveryFolderAndCountsTheFiles()
        {
            using var local = new TempDir();
            using var target = new TempDir();
            var root = new PublishFolder("", "");
            root.AddFile(new PublishFileInfo(local.File("index.php", "<?php echo 1;"), "index.php", false));
            root.AddFolder("src").AddFile(new PublishFileInfo(local.File(Path.Combine("src", "a.php"), "<?php"), "a.php", false));

            var publisher = FolderPublisher(target.Path);
            // The target is opened before anything is put.
            await publisher.OpenAsync(CancellationToken.None);
            var count = await Publisher.PutFolderAsync(publisher, root, CancellationToken.None);

            // Two files were written; folders are not part of the count.
            Assert.Equal(2, count);
            Assert.Equal("<?php echo 1;", File.ReadAllText(Path.Combine(target.Path, "index.php")));
            Assert.True(File.Exists(Path.Combine(target.Path, "src", "a.php")));
            // Listing the target root "" shows src as a folder, so PutFolderAsync created the
            // subfolder.
            var listed = await publisher.ListFilesAsync("", CancellationToken.None);
            Assert.Contains(listed, f => f.IsFolder && f.Name == "src");
        }

        [Fact]
        public async Task AMissingTargetFolderCannotBeOpened()
        {
            using var dir = new TempDir();
            var publisher = FolderPublisher(Path.Combine(dir.Path, "missing"));

            // Opening does not create a missing target folder; it throws
            // DirectoryNotFoundException instead.
            await Assert.ThrowsAsync<DirectoryNotFoundException>(() => publisher.OpenAsync(CancellationToken.None));
        }

        [Fact]
        public void TheSelectionTreeFollowsTheRelativeUrlsAndSkipsUnpublishableFiles()
        {
            var tree = FileSetPublisher.BuildPublishItemsTree(new[]
            {
                new PublishItemInfo { DiskPath = "/p/index.php", RelativeUrl = "index.php" },
                new PublishItemInfo { DiskPath = "/p/src/lib/a.php", RelativeUrl = "src/lib/a.php" },
                new PublishItemInfo { DiskPath = "/p/obj/x.tmp", RelativeUrl = "obj/x.tmp", DontPublish = true },
            });

            // The DontPublish item adds neither its file nor its obj folder, so src is the single
            // root folder.
            Assert.Equal("index.php", Assert.Single(tree.Files).Name);
            var lib = Assert.Single(Assert.Single(tree.Folders).Folders);
            // Nested relative URLs become nested folders whose RelativePath uses forward slashes,
            // e.g. src/lib/a.php gives src, then src/lib.
            Assert.Equal("src/lib", lib.RelativePath);
            Assert.Equal("/p/src/lib/a.php", Assert.Single(lib.Files).FullPath);
        }

        sealed class Callback : IPublishStatusCallback
        {
            /// <summary>
            /// Folder paths in the order OnFolderBegin reports them.
            /// </summary>
            public List<string> Folders { get; } = new List<string>();
            /// <summary>
            /// Remote paths of downloaded files, in the order they finish.
            /// </summary>
            public List<string> Files { get; } = new List<string>();

            public void OnFileDownloaded(IPublishService service, string remotePath, string localPath) => Files.Add(remotePath);

            public void OnFolderBegin(IPublishService service, string relativePath) => Folders.Add(relativePath);
        }

        [Fact]
        public async Task DownloadingAFolderCopiesItsTreeAndReportsEachStep()
        {
            using var remote = new TempDir();
            using var local = new TempDir();
            remote.File("index.php", "<?php");
            remote.File(Path.Combine("src", "a.php"), "a");

            var callback = new Callback();
            // The remote root is given as the empty relative path.
            var ok = await new PhpPublishService().DownloadFolderAsync(FolderPublisher(remote.Path), local.Path, "", CancellationToken.None, callback);

            Assert.True(ok);
            Assert.Equal("a", File.ReadAllText(Path.Combine(local.Path, "src", "a.php")));
            // Folders come in order, the root first as the empty path and then src. File order is
            // not fixed, so files are sorted before comparing; their remote paths use forward
            // slashes.
            Assert.Equal(new[] { "", "src" }, callback.Folders);
            Assert.Equal(new[] { "index.php", "src/a.php" }, callback.Files.OrderBy(f => f));
        }

        [Theory]
        [InlineData(500, "500 B")]
        [InlineData(1536, "1.5 KB")]
        [InlineData(3 * 1024 * 1024, "3 MB")]
        public void FileSizesUseTheLargestFittingUnit(double size, string text)
        {
            // 500 is below 1024 and stays in bytes; 1536 / 1024 = 1.5 gives "1.5 KB"; 3 * 1024 *
            // 1024 = 3145728 gives "3 MB".
            Assert.Equal(text, FileUtils.ToFileSize(size));
        }
    }

    /// <summary>
    /// 059: the remote explorer's remote tree and pending changes, against a folder profile.
    /// </summary>
    public class RemoteExplorerTests
    {
        [Fact]
        public async Task TheRemoteTreeListsEveryFileAndFolder()
        {
            using var remote = new TempDir();
            remote.File("index.php");
            remote.File(Path.Combine("src", "a.php"));
            // The empty folder is made directly, since TempDir.File only creates the parents of
            // files.
            Directory.CreateDirectory(Path.Combine(remote.Path, "empty"));

            var tree = await PendingChangesModel.ListRemoteTreeAsync(new FileSystemPublisher(new FileSystemPublishProfile { PublishUrl = remote.Path }), "", CancellationToken.None);

            // The listing is recursive, includes empty folders and names each entry by its path
            // from the root, e.g. src/a.php. The trailing / only tells folders apart here, and
            // ordinal sorting fixes the order.
            Assert.Equal(new[] { "empty/", "index.php", "src/", "src/a.php" }, tree.Select(f => f.Name + (f.IsFolder ? "/" : "")).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public async Task PendingChangesAreTheAddedChangedAndRemoteOnlyFiles()
        {
            using var remote = new TempDir();
            using var local = new TempDir();
            remote.File("same.php", "<?php");
            remote.File("changed.php", "<?php // old");
            remote.File(Path.Combine("src", "old.php"), "<?php");
            var root = new PublishFolder("", "");
            root.AddFile(new PublishFileInfo(local.File("same.php", "<?php"), "same.php", false));
            root.AddFile(new PublishFileInfo(local.File("changed.php", "<?php // new"), "changed.php", false));
            root.AddFolder("src").AddFile(new PublishFileInfo(local.File(Path.Combine("src", "new.php"), "<?php"), "new.php", false));

            var changes = await PendingChangesModel.GetChangesAsync(new FileSystemPublisher(new FileSystemPublishProfile { PublishUrl = remote.Path }), root, local.Path, CancellationToken.None);

            // same.php matches the remote and is not listed. changed.php differs in content and
            // src/new.php exists only locally. src/old.php exists only remotely, so it is marked
            // deleted.
            Assert.Equal(new[] { "changed.php", "src/new.php", "src/old.php (deleted)" }, changes.Select(c => c.RelativeUri + (c.IsDeleted ? " (deleted)" : "")).OrderBy(n => n, StringComparer.Ordinal));
            var old = changes.Single(c => c.IsDeleted).AsRemoteFileNode(null);
            // The deleted entry's relative URI src/old.php splits into its folder src and its name
            // old.php.
            Assert.Equal(("src", "old.php"), (old.RelativeDir, old.Name));
        }
    }
}
