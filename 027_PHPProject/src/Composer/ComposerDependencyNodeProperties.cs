/*
 * Presents one Composer dependency node's package data as a read-only, COM-visible object for the
 * Visual Studio property grid. Every public property reads through the node to its IPackage and
 * turns it into display text or a flag. When the node has no package, the properties give null,
 * false or a fallback string instead of failing. The resource-keyed attributes supply the
 * category, display name and description shown for each row.
 */
#region Imports

using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Renvilia.PHP.Composer;
using Microsoft.VisualStudioTools.Project;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Flavor;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using System.Text;
using Microsoft.VisualStudio.Imaging;

#endregion

namespace PHP.Project.Composer {
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("9299F8E8-3BBD-4F4D-80E3-C007A26FD297")]
    public class ComposerDependencyNodeProperties : NodeProperties {
        internal ComposerDependencyNodeProperties(ComposerDependencyNode node)
            : base(node) {
        }

        /// <summary>
        /// Gives null when the node is not a ComposerDependencyNode; IsSubPackage relies on that
        /// through its null-conditional access.
        /// </summary>
        private ComposerDependencyNode DependencyNode {
            get { return this.Node as ComposerDependencyNode; }
        }

        private IPackage Package {
            get { return DependencyNode.Package; }
        }

        [Browsable(false)]
        public string FullPath => this.Path ?? string.Empty;

        public override string GetClassName() {
            // A package counts as a sub-package when its parent node is itself a dependency, for
            // example a package pulled in by another package rather than by the project.
            return IsSubPackage
                ? Project.Composer.Resources.PropertiesClassLocalSubPackage
                : Project.Composer.Resources.PropertiesClassLocalPackage;
        }

        [SRCategory(SR.General)]
        [PHPSRDisplayName("ComposerPackageName")]
        [PHPSRDescription("ComposerPackageNameDescription")]
        public string PackageName => Package?.Name;

        [PHPSRCategory("CategoryVersion")]
        [PHPSRDisplayName("ComposerPackageVersion")]
        [PHPSRDescription("ComposerPackageVersionDescription")]
        public string PackageVersion => Package?.Version.ToString();

        [PHPSRCategory("CategoryVersion")]
        [PHPSRDisplayName("ComposerPackageRequestedVersionRange")]
        [PHPSRDescription("ComposerPackageRequestedVersionRangeDescription")]
        public string RequestedVersionRange => Package?.RequestedVersionRange ?? Project.Composer.Resources.RequestedVersionRangeNone;

        [SRCategory(SR.General)]
        [PHPSRDisplayName("ComposerPackageDescription")]
        [PHPSRDescription("ComposerPackageDescriptionDescription")]
        public string Description => Package?.Description;

        [SRCategory(SR.General)]
        [PHPSRDisplayName("ComposerPackageKeywords")]
        [PHPSRDescription("ComposerPackageKeywordsDescription")]
        public string Keywords {
            get {
                // Returns null with no package; a package whose keyword list is empty gives an
                // empty string.
                if (Package == null) return null;
                StringBuilder result = new StringBuilder();
                foreach (var s in Package.Keywords) {
                    // The separator goes before every item but the first, so ["http", "psr-7"]
                    // becomes "http, psr-7" with no trailing comma.
                    if (result.Length > 0)
                        result.Append(", ");
                    result.Append(s);
                }
                return result.ToString();
            }
        }

        [SRCategory(SR.General)]
        [PHPSRDisplayName("ComposerPackageAuthors")]
        [PHPSRDescription("ComposerPackageAuthorsDescription")]
        public string Authors {
            get {
                // Unlike Keywords, a null author list is also checked here, and it gives null.
                if (Package == null || Package.Authors == null) return null;
                StringBuilder result = new StringBuilder();
                foreach (var s in Package.Authors) {
                    if (result.Length > 0)
                        result.Append(", ");
                    // Each author is appended through its own string form, joined with ", " as in
                    // Keywords.
                    result.Append(s);
                }
                return result.ToString();
            }
        }

        [SRCategory(SR.General)]
        [PHPSRDisplayName("ComposerPackagePath")]
        [PHPSRDescription("ComposerPackagePathDescription")]
        public string Path => Package?.TargetPath;

        internal bool IsGlobalInstall {
            // Hard-coded: no package is reported as a global install.
            get { return false; }
        }

        internal bool IsSubPackage {
            get { return DependencyNode?.Parent is ComposerDependencyNode; }
        }

        [PHPSRCategory("CategoryStatus")]
        [PHPSRDisplayName("ComposerPackageIsListedInParentPackageJson")]
        [PHPSRDescription("ComposerPackageIsListedInParentPackageJsonDescription")]
        public bool IsListedInParentPackageJson {
            // This and the following status flags read false when there is no package, so a row
            // never fails for lack of data.
            get { return Package != null && Package.IsListedInParentPackageJson; }
        }

        [PHPSRCategory("CategoryStatus")]
        [PHPSRDisplayName("ComposerPackageIsMissing")]
        [PHPSRDescription("ComposerPackageIsMissingDescription")]
        public bool IsMissing {
            get { return Package != null && Package.IsMissing; }
        }

        [PHPSRCategory("CategoryStatus")]
        [PHPSRDisplayName("ComposerPackageIsDevDependency")]
        [PHPSRDescription("ComposerPackageIsDevDependencyDescription")]
        public bool IsDevDependency {
            get { return Package != null && Package.IsDevDependency; }
        }

        [PHPSRCategory("CategoryStatus")]
        [PHPSRDisplayName("ComposerPackageIsSuggestedDependency")]
        [PHPSRDescription("ComposerPackageIsSuggestedDependencyDescription")]
        public bool IsSuggestedDependency {
            get { return Package != null && Package.IsSuggestedDependency; }
        }

        [PHPSRCategory("CategoryStatus")]
        [PHPSRDisplayName("ComposerPackageIsReplaced")]
        [PHPSRDescription("ComposerPackageIsReplacedDescription")]
        public bool IsReplaced {
            get { return Package != null && Package.IsReplaced; }
        }
    }
}
