using System;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudioTools.Project;
using PHP.Project.Composer.Automation;
using Renvilia.PHP.Composer;

namespace PHP.Project.Composer
{
    /// <summary>
    /// A Composer package the project depends on, shown as a reference; the packages it depends
    /// on in turn are its children.
    /// </summary>
    internal class ComposerDependencyNode : ReferenceNode
    {
        private OAComposerReference _automationObject;

        public ComposerDependencyNode(ProjectNode root, IPackage package)
            : base(root, new ProjectElement(root, package?.Name ?? throw new ArgumentNullException(nameof(package)), null))
        {
            Package = package;
        }

        /// <summary>The package of the node.</summary>
        public IPackage Package { get; }

        public override string Url => Package.TargetPath ?? Package.Name;

        /// <summary>The package name, with the installed version when there is one.</summary>
        public override string Caption
            => string.IsNullOrEmpty(Package.Version) ? Package.Name : Package.Name + " (" + Package.Version + ")";

        protected override NodeProperties CreatePropertiesObject() => new ComposerDependencyNodeProperties(this);

        public override object GetAutomationObject() => _automationObject ?? (_automationObject = new OAComposerReference(this));

        protected override ImageMoniker GetIconMoniker(bool open)
            => Package.IsMissing ? KnownMonikers.ReferenceWarning : KnownMonikers.Reference;
    }
}
