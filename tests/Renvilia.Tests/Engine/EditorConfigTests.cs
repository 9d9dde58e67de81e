/*
 * Builds real temporary directory trees holding .editorconfig files and checks the settings a
 * ConventionProvider resolves for a file path. This covers nearest-file precedence with
 * inheritance from the parent, glob forms, paths outside the root, and rereading a changed file
 * after explicit invalidation. Each test uses its own fresh directory. The provider is given a
 * reader delegate that opens a file only if it exists and returns null otherwise.
 */
using System.IO;
using Renvilia.Utils.EditorConfig;
using Xunit;

namespace Renvilia.Tests.Engine
{
    public class EditorConfigTests
    {
        [Fact]
        public void NestedFilesResolveNearestFirstAndMatchGlobs()
        {
            // A new temporary subdirectory per test keeps config files of different tests from
            // affecting each other.
            var root = Directory.CreateTempSubdirectory("editorconfig").FullName;
            var src = Directory.CreateDirectory(Path.Combine(root, "src")).FullName;
            File.WriteAllText(Path.Combine(root, ".editorconfig"),
                "root = true\n[*]\nindent_style = tab\nend_of_line = lf\n[*.md]\nindent_size = 8\n");
            File.WriteAllText(Path.Combine(src, ".editorconfig"), "[*.php]\nindent_style = space\nindent_size = 4\n");

            using var provider = new ConventionProviderFactory(null, path => File.Exists(path) ? new StreamReader(path) : null)
                .CreateConventionProvider(root);

            // The nearer src file sets indent_style to space, overriding the root's tab.
            // end_of_line still comes from the root's [*] section, and charset is set nowhere, so
            // it is not found.
            var php = provider.GetContext(Path.Combine(src, "index.php"));
            Assert.True(php.TryGetConvention("indent_style", out var style));
            Assert.Equal("space", style);
            Assert.True(php.TryGetConvention("end_of_line", out var eol));
            Assert.Equal("lf", eol);
            Assert.False(php.TryGetConvention("charset", out _));

            var md = provider.GetContext(Path.Combine(root, "README.md"));
            Assert.True(md.TryGetConvention("indent_size", out var size));
            Assert.Equal("8", size);

            // A file outside the provider's root directory gets an empty context.
            var outside = provider.GetContext(Path.Combine(Path.GetTempPath(), "elsewhere.php"));
            Assert.True(outside.IsEmpty);
        }

        [Fact]
        public void BraceAndQuestionMarkGlobsMatchWholeNames()
        {
            var root = Directory.CreateTempSubdirectory("editorconfig").FullName;
            // The braces list alternative extensions and "?" stands for exactly one character.
            File.WriteAllText(Path.Combine(root, ".editorconfig"),
                "root = true\n[*.{php,phtml}]\nindent_size = 4\n[v?.txt]\nindent_size = 3\n");

            using var provider = new ConventionProviderFactory(null, path => File.Exists(path) ? new StreamReader(path) : null)
                .CreateConventionProvider(root);

            Assert.True(provider.GetContext(Path.Combine(root, "index.php")).TryGetConvention("indent_size", out var php));
            Assert.Equal("4", php);
            Assert.True(provider.GetContext(Path.Combine(root, "v1.txt")).TryGetConvention("indent_size", out var txt));
            Assert.Equal("3", txt);
            // "index.phpx" is not matched because the pattern must cover the whole file name, not
            // a prefix.
            Assert.True(provider.GetContext(Path.Combine(root, "index.phpx")).IsEmpty);
        }

        [Fact]
        public void InvalidatingAFileRereadsIt()
        {
            var root = Directory.CreateTempSubdirectory("editorconfig").FullName;
            var config = Path.Combine(root, ".editorconfig");
            File.WriteAllText(config, "[*.php]\nindent_size = 2\n");

            using var provider = new ConventionProviderFactory(null, path => File.Exists(path) ? new StreamReader(path) : null)
                .CreateConventionProvider(root);
            // The context is taken before the file changes and reused afterwards, which shows it
            // reads settings through the provider rather than holding a copy.
            var context = provider.GetContext(Path.Combine(root, "a.php"));
            Assert.True(context.TryGetConvention("indent_size", out var before));
            Assert.Equal("2", before);

            // Rewriting the file alone changes nothing; the new value is seen only after
            // InvalidateEditorConfigFile.
            File.WriteAllText(config, "[*.php]\nindent_size = 6\n");
            var changed = 0;
            provider.OnChange += (s, e) => changed++;
            // Invalidating a loaded config file returns true and raises OnChange once. A path that
            // is not a loaded config file returns false.
            Assert.True(provider.InvalidateEditorConfigFile(config, false));
            Assert.True(context.TryGetConvention("indent_size", out var after));
            Assert.Equal("6", after);
            Assert.Equal(1, changed);
            Assert.False(provider.InvalidateEditorConfigFile(Path.Combine(root, "other.txt"), false));
        }
    }
}
