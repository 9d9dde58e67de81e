/*
 * Exposes a Composer dependency node to Visual Studio automation as a COM-visible project
 * reference. Name, identity, path and version are all read from the node's package, and an empty
 * string is returned when the node has no package (path is null in that case). The reference
 * always reports itself as an assembly type with no culture.
 */
using Microsoft.VisualStudioTools.Project.Automation;
using System;
using System.Runtime.InteropServices;
using VSLangProj;

using IComposerPackageProvider = Renvilia.PHP.Composer.IComposerPackageProvider;

namespace PHP.Project.Composer.Automation
{
    [ComVisible(true)]
    public class OAComposerReference : OAReferenceBase, IComposerPackageProvider
    {
        internal OAComposerReference(ComposerDependencyNode composerNode)
            : base(composerNode)
        {
        }

        internal new ComposerDependencyNode BaseReferenceNode => (ComposerDependencyNode)base.BaseReferenceNode;

        public override string Culture => string.Empty;

        public override string Name => BaseReferenceNode.Package?.Name ?? string.Empty;

        public override string Identity => Name;

        public override string Path => BaseReferenceNode.Package?.Path;

        public override prjReferenceType Type => prjReferenceType.prjReferenceTypeAssembly;

        public override string Version => BaseReferenceNode.Package?.Version.ToString() ?? string.Empty;

        public Renvilia.PHP.Composer.IPackage GetPackage() => BaseReferenceNode.Package;
    }
}
