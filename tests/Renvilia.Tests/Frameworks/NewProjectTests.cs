/*
 * Writes the "Empty Web Site" framework template into a new temporary folder, then builds a legacy
 * project file from that folder and checks the file's items and settings. The framework is found
 * by composing the frameworks assembly with MEF. The fake host that the template writes through
 * answers only the project directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using PHP.Project;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Xunit;

namespace Renvilia.Tests.Frameworks
{
    /// <summary>
    /// A framework's template written into a folder, and the project file the project creator writes of it.
    /// </summary>
    public class NewProjectTests
    {
        [Fact]
        public async Task TemplateIntoFolderGivesProjectFileOfItsFiles()
        {
            var dir = Path.Combine(Path.GetTempPath(), "renvilia-newproject-" + Guid.NewGuid().ToString("N"), "Demo");
            Directory.CreateDirectory(dir);
            // A stray text file, which the "*.txt" exclusion passed to CreateProjectFromFolder
            // must keep out of the Compile items.
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "left out");

            var settings = new System.Collections.Generic.Dictionary<string, object>();
            // The fake host answers only the ProjectDir getter, so the template's files land in
            // dir.
            var host = FrameworksTests.Fake<INewPhpProjectHost>.Create(new System.Collections.Generic.Dictionary<string, Func<object[], object>> { ["get_ProjectDir"] = _ => dir });
            await FrameworksTests_Framework("Empty Web Site").CreateNewProjectAsync(host, CancellationToken.None);
            settings["WebRoot"] = "public";

            IProjectCreatorService creator = new ProjectCreatorService(null);
            Assert.True(creator.IsValidProjectName("Demo"));
            Assert.False(creator.IsValidProjectName("a:b"));
            var doc = creator.CreateProjectFromFolder(PhpProjectTemplateFile.Legacy, dir, "Demo", settings, new[] { "*.txt" });

            var items = doc.GetElementsByTagName("Compile").Cast<XmlElement>().Select(e => e.GetAttribute("Include")).ToArray();
            // Only index.php remains: it is what the template wrote, and notes.txt is dropped by
            // the *.txt pattern.
            Assert.Equal(new[] { "index.php" }, items);
            Assert.Equal("Demo", doc.GetElementsByTagName("Name")[0].InnerText);
            Assert.Equal("public", doc.GetElementsByTagName("WebRoot")[0].InnerText);
            // The settings carry no runtime version, and the project file has no RuntimeVersion
            // element.
            Assert.Empty(doc.GetElementsByTagName("RuntimeVersion"));
        }

        /// <summary>
        /// Loads the frameworks assembly into a composition container and collects the frameworks
        /// of every exported provider. Returns the first one with the given name, and First throws
        /// if no name matches.
        /// </summary>
        static IPhpFramework FrameworksTests_Framework(string name)
            => new System.ComponentModel.Composition.Hosting.CompositionContainer(new System.ComponentModel.Composition.Hosting.AssemblyCatalog(System.Reflection.Assembly.Load("Renvilia.PHP.Frameworks")))
                .GetExportedValues<IPhpFrameworkProvider>().SelectMany(p => p.GetFrameworks()).First(f => f.Name == name);
    }
}
