/*
 * Tests that a project over a temporary folder picks up composer packages: one checks that a
 * framework shows up only once the composer-node indexing has finished, the other that an
 * installed.json that no longer parses does not drop the nodes read before. Both write their files
 * under a fresh temp directory and build the nested ComposerProject over it. Both dispose the
 * project and delete the directory in finally, so a failed assertion still leaves no files behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using PHP.VisualStudio.Language.Nodes.Composer.References;
using PHP.VisualStudio.Language.Nodes.Project.Containers;
using Renvilia.PHP.Nodes.Providers;
using Xunit;

namespace Renvilia.Tests.CodeModel
{
    public class ComposerFrameworkTests
    {
        /// <summary>
        /// A project over a folder with composer nodes on and the composer references, as the language server's workspace project wires them.
        /// </summary>
        sealed class ComposerProject : ProjectContainer
        {
            /// <summary>
            /// The folder is fixed at construction and ProjectDir only hands it back.
            /// </summary>
            public ComposerProject(string dir) => ProjectDir = dir;

            public override string ProjectName => "composer";
            public override string ProjectDir { get; }
            protected override bool ContentServiceCanWatch => false;
            protected override bool EnableComposerNodes => true;
            /// <summary>
            /// The references come only from the composer provider, asked for this project.
            /// </summary>
            protected override IEnumerable<IProjectReferences> ResolveReferences() => new[] { new ComposerReferencesProvider().GetReferences(this) };

            /// <summary>
            /// Makes the protected composer indexing task public so a test can await it.
            /// </summary>
            public ValueTask IndexingCompleted() => ComposerNodesIndexingTask();
        }

        [Fact]
        public async Task PestIsRecognisedFromTheComposerPackagesInVendor()
        {
            // A GUID in "N" form, 32 hex digits with no dashes, gives each run a folder of its
            // own.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cf-" + Guid.NewGuid().ToString("N"))).FullName;
            var files = new Dictionary<string, string>
            {
                ["composer.json"] = @"{ ""name"": ""demo/app"", ""require-dev"": { ""pestphp/pest"": ""dev-main"" } }",
                // a "dev" version is never looked up in a package cache, so the package is read from its files
                ["vendor/composer/installed.json"] = @"{""packages"":[{""name"":""pestphp/pest"",""version"":""dev-main"",""type"":""library"",""install-path"":""../pestphp/pest"",""autoload"":{""psr-4"":{""Pest\\"":""src/""}}}],""dev"":true,""dev-package-names"":[""pestphp/pest""]}",
                ["vendor/pestphp/pest/src/TestSuite.php"] = "<?php\nnamespace Pest;\nfinal class TestSuite { }\n",
            };
            // Keys are paths relative to the folder. Their parent directories are created first,
            // because File.WriteAllText does not create them.
            foreach (var file in files)
            {
                var path = Path.Combine(dir, file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.Value);
            }

            var project = new ComposerProject(dir);
            try
            {
                // nothing of the vendor package is read yet
                Assert.DoesNotContain(project.Frameworks, f => f.Name == "PestFramework");

                Assert.NotEmpty(project.References);    // the installed.json package becomes a reference
                // The wait is bounded at 60 seconds. WaitAsync throws a TimeoutException if
                // indexing takes longer, so the test fails instead of hanging.
                await project.IndexingCompleted().AsTask().WaitAsync(TimeSpan.FromSeconds(60));

                Assert.Contains(project.Frameworks, f => f.Name == "PestFramework");
            }
            finally
            {
                project.Dispose();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void AnInstalledJsonThatNoLongerParsesKeepsThePackagesReadBefore()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cf-" + Guid.NewGuid().ToString("N"))).FullName;
            var installed = Path.Combine(dir, "vendor", "composer", "installed.json");
            Directory.CreateDirectory(Path.GetDirectoryName(installed));
            File.WriteAllText(Path.Combine(dir, "composer.json"), @"{ ""name"": ""demo/app"" }");
            File.WriteAllText(installed, @"{""packages"":[]}");

            var project = new ComposerProject(dir);
            try
            {
                // Drives the composer nodes collection by hand through TryHandle on the
                // installed.json path. The test expects one node even though the packages list is
                // empty.
                var nodes = project.ComposerNodesCollection;
                nodes.TryHandle(installed, true);
                Assert.Equal(1, nodes.Nodes.Length);

                File.WriteAllText(installed, "{");  // a half-written file
                // The write time is moved a minute ahead so the rewritten file counts as newer
                // than the first read, even if both writes land on the same timestamp.
                File.SetLastWriteTimeUtc(installed, DateTime.UtcNow.AddMinutes(1));
                nodes.TryHandle(installed, true);
                // The count stays at one, so the unparsable content has not replaced what was read
                // before.
                Assert.Equal(1, nodes.Nodes.Length);
            }
            finally
            {
                project.Dispose();
                Directory.Delete(dir, true);
            }
        }
    }
}
