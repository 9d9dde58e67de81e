/*
 * Offers a Pico flat-file CMS template, which is created by unpacking a zip archive shipped beside
 * this assembly into the new project directory. It requires PHP 5.4 with the dom and mbstring
 * extensions and lists itself as its only framework. Hooking an existing project does nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Frameworks;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Frameworks;

namespace Renvilia.PHP.Frameworks
{
    /// <summary>
    /// Provides <c>Pico</c> flat file CMS project template.
    /// </summary>
    [Export(typeof(IPhpFrameworkProvider))]
    internal class SimpleCMSProject : IPhpFramework, IEquatable<IPhpFramework>, IPhpFrameworkProvider
    {
        #region IPhpFramework

        public string Name => "Simple CMS Project";
        public string Vendor => "The Pico Community";
        public string Url => "https://picocms.org/";
        public string Description => "A project template for simple & flat file CMS called Pico. No database, Markdown content and Twig templates";

        public object IconImage => @"pack://application:,,,/Renvilia.PHP.Frameworks;component/Resources/PhpWebProject.png";
        public string[] PhpFileExtensions => null;

        /// <summary>
        /// A new requirements array is built on each read.
        /// </summary>
        IPhpFrameworkRequirement[] IPhpFramework.Requirements => new IPhpFrameworkRequirement[]
        {
            new PhpVersionRequirement() { MinVersion = new Version(5,4) },
            new PhpExtensionRequirement() { Extensions = new[] { "dom", "mbstring" }, },
        };

        public IEnumerable<IPropertyKey> UsedProjectProperties => Enumerable.Empty<IPropertyKey>();

        #endregion

        #region Required Project properties

        private static string DefaultFileName => "index.php";

        #endregion

        #region IPhpFrameworkProvider

        public bool CanCreateNewProject => true;

        /// <summary>
        /// Resolved relative to the folder holding this assembly; for an assembly in C:\Ext\bin
        /// this gives C:\Ext\bin\Resources/Pico.zip, because Path.Combine keeps the forward slash
        /// as written.
        /// </summary>
        private static string TemplateLocation => Path.Combine(Path.GetDirectoryName(typeof(SimpleCMSProject).Assembly.Location), "Resources/Pico.zip");

        public async Task CreateNewProjectAsync(INewPhpProjectHost host, CancellationToken cancellationToken)
        {
            // The status is reported before extraction starts, because the extraction itself
            // reports no progress.
            host.UpdateStatus("Extracting files to '" + host.ProjectDir + "' ...");

			// Extraction runs on a thread-pool thread so the caller is not blocked; this
			// ExtractToDirectory overload throws if a file from the archive already exists in the
			// project directory.
			await Task.Run(() => { ZipFile.ExtractToDirectory(TemplateLocation, host.ProjectDir); });
        }

        #endregion

        #region IEquatable<IPhpFramework>

        /// <summary>
        /// Equality is by type alone.
        /// </summary>
        public bool Equals(IPhpFramework other) => other is SimpleCMSProject;

        #endregion

        #region IPhpFrameworkProvider Members

        public void HookProject(IPhpFrameworkProjectSession session)
        {
        }

        IEnumerable<IPhpFramework> IPhpFrameworkProvider.GetFrameworks() { yield return this; }

        #endregion
    }
}
