/*
 * Offers a minimal PHP web project template that is exported as a framework provider and reports
 * itself as the only framework it provides. Creating a project writes one hello-world index.php
 * into the host's project directory. Hooking an existing project does nothing, and the template
 * declares no requirements or project properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Frameworks;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Frameworks
{
    /// <summary>
    /// Allows user to create empty PHP web project.
    /// </summary>
    [Export(typeof(IPhpFrameworkProvider))]
    internal sealed class EmptyPhpProject : IPhpFramework, IEquatable<IPhpFramework>, IPhpFrameworkProvider
    {
        #region IPhpFramework

        public string Name => "Empty Web Site";
        public string Vendor => "RENVILIA s.r.o.";
        public string Url => null;
        public string Description => "An empty project template for creating PHP Web applications. This template does not have any content in it.";

        public object IconImage => @"pack://application:,,,/Renvilia.PHP.Frameworks;component/Resources/PhpWebProject.png";
        public string[] PhpFileExtensions => null;

        /// <summary>
        /// An empty shared array, so this template imposes no PHP version or extension requirement.
        /// </summary>
        IPhpFrameworkRequirement[] IPhpFramework.Requirements => EmptyArray<IPhpFrameworkRequirement>.Instance;

        public IEnumerable<IPropertyKey> UsedProjectProperties => Enumerable.Empty<IPropertyKey>();
        /// <summary>
        /// Only the default environment is listed as supported.
        /// </summary>
        public IEnumerable<PhpEnvironmentId> SupportedEnvironments => new[] { PhpEnvironmentId.Default };

        #endregion

        #region Required Project properties

        private static string DefaultFileName => "index.php";

        /// <summary>
        /// Uses CRLF line endings, so the generated file has three lines: the opening tag, a blank
        /// line and the echo statement.
        /// </summary>
        private static string FileContent => "<?php\r\n\r\necho 'Hello World!';\r\n";

        #endregion

        #region Implementation of IPhpFrameworkProvider

        /// <summary>
        /// Empty project can be created using this provider.
        /// </summary>
        public bool CanCreateNewProject => true;

        public async Task CreateNewProjectAsync(INewPhpProjectHost host, CancellationToken cancellationToken)
        {
            // append: false truncates any existing index.php, and Encoding.UTF8 makes the writer
            // emit a UTF-8 byte order mark first; disposing the writer flushes the text to disk.
            using (var fs = new StreamWriter(Path.Combine(host.ProjectDir, DefaultFileName), append: false, Encoding.UTF8))
            {
                await fs.WriteAsync(FileContent);
            }
        }

        #endregion

        #region Implementation of IEquatable<IPhpFramework>

        /// <summary>
        /// Equality is by type alone, so any two instances of this template compare equal.
        /// </summary>
        public bool Equals(IPhpFramework other) => other is EmptyPhpProject;

        #endregion

        #region Implementation of IPhpFrameworkProvider

        public void HookProject(IPhpFrameworkProjectSession session)
        {
        }

        IEnumerable<IPhpFramework> IPhpFrameworkProvider.GetFrameworks() { yield return this; }

        #endregion
    }
}
