/*
 * Offers one Composer package as a framework the new-project wizard can create. The constructor
 * starts loading the package from the repository without awaiting it. The descriptive properties
 * therefore start null, are filled later and are announced through PropertyChanged for bound UI.
 * Extension requirements come from the package's "ext-" dependencies. Creating a project runs
 * composer create-project through the host's session and then points the web root at the first
 * conventional folder that exists.
 */
using Renvilia.PHP.Composer;
using Renvilia.PHP.Composer.Repositories;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PHP.Project.GUI.CreateProjectWizard
{
    class NewProjectFromComposerFramework : IPhpFramework, IEquatable<IPhpFramework>, INotifyPropertyChanged
    {
        public NewProjectFromComposerFramework(IRepository repository, string vendor, string name)
        {
            Vendor = vendor;
            Name = name;

            // Fire-and-forget: the constructor returns before the package has loaded.
            _ = LoadPackageAsync(repository);
        }

        /// <summary>
        /// Fills the description of the package from the repository. A package the repository does
        /// not know keeps it empty; a failed request is shown as the status.
        /// </summary>
        async Task LoadPackageAsync(IRepository repository)
        {
            IPackage package;
            try
            {
                package = await repository.GetPackageAsync(Vendor + "/" + Name);
            }
            catch (Exception ex)
            {
                UpdateStatus(ex.Message);
                return;
            }

            if (package == null)
            {
                return;
            }

            var metadata = package as IPackageMetadata;
            Description = package.Description;
            Version = package.Version;
            Keywords = package.Keywords != null ? string.Join(", ", package.Keywords) : null;
            Authors = package.Authors != null ? string.Join(", ", package.Authors) : null;
            Type = metadata?.Type;
            Homepage = metadata?.Homepage;
            License = metadata?.License;
            Released = metadata?.Released;
            // An empty property name tells WPF bindings that every property changed, so all the
            // fields set above refresh at once.
            FirePropertyChanged(string.Empty);

            // Requirements are only computed when the package also exposes composer.json data.
            UpdateRequirements(package as IComposerJson);
        }

        public string Name { get; }

        public string Vendor { get; }

        public string Keywords { get; private set; }

        public string Authors { get; private set; }

        public string Type { get; private set; }

        public string Homepage { get; private set; }

        public string License { get; private set; }

        public string Version { get; private set; }

        public string Released { get; private set; }

        public string Url => Homepage;

        public string Status { get; private set; }

        /// <summary>
        /// Also used by the package load to show the message of a failed request.
        /// </summary>
        public void UpdateStatus(string status)
        {
            Status = status;
            FirePropertyChanged(nameof(Status));
        }

        /// <summary>
        /// Collects each dependency whose name starts with "ext-", ignoring case, without that
        /// prefix: "ext-mbstring", "EXT-json" and "acme/lib" give mbstring and json. Requirements
        /// is then replaced by a single PhpExtensionRequirement, whose list may be empty.
        /// </summary>
        public void UpdateRequirements(IComposerJson composer)
        {
            if (composer == null || composer.Dependencies == null)
            {
                return;
            }

            var extensions = new List<string>();
            foreach (var d in composer.Dependencies)
            {
                if (d != null && d.Name != "php" && d.Name.StartsWith("ext-", StringComparison.InvariantCultureIgnoreCase))
                {
                    extensions.Add(d.Name.Substring("ext-".Length));
                }
            }

            Requirements = new IPhpFrameworkRequirement[]
            {
                new VisualStudio.Language.Nodes.Frameworks.PhpExtensionRequirement
                {
                    Extensions = extensions.ToArray(),
                }
            };

            FirePropertyChanged(nameof(Requirements));
        }

        public string Description { get; private set; }

        public object IconImage => null;

        public string[] PhpFileExtensions { get; private set; }

        public IPhpFrameworkRequirement[] Requirements { get; private set; }

        public IEnumerable<IPropertyKey> UsedProjectProperties => Enumerable.Empty<IPropertyKey>();

        /// <summary>
        /// <c>true</c> if the project supports Create New Project option.
        /// </summary>
        public bool CanCreateNewProject => true;

        public event PropertyChangedEventHandler PropertyChanged;

        void FirePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public async Task CreateNewProjectAsync(INewPhpProjectHost host, CancellationToken cancellationToken = default)
        {
            // The session is disposed before the project directory is scanned.
            using (var session = host.CreateComposerSession())
            {
                await session.CreateProjectAsync(Vendor, Name, cancellationToken);
            }

            // Update web-root
            foreach (var root in new[] { "public", "www", "web", "webroot" })
            {
                if (System.IO.Directory.Exists(System.IO.Path.Combine(host.ProjectDir, root)))
                {
                    host.Settings.SetProperty(ProjectProperties.WebRoot, root);
                    break;
                }
            }
        }

        /// <summary>
        /// Two entries are equal only when both are of this type and have the same vendor and name,
        /// compared case-sensitively.
        /// </summary>
        public bool Equals(IPhpFramework other)
        {
            return other is NewProjectFromComposerFramework framework && framework.Name == Name && framework.Vendor == Vendor;
        }

        public void HookProject(IPhpFrameworkProjectSession session)
        {
        }
    }
}
