using Microsoft.VisualStudio.Imaging.Interop;

namespace Renvilia.VisualStudio.Imaging
{
    /// <summary>
    /// Constants used to reference icons, embedded in compiled VSIX images, such as
    /// in the "Property Page" or the "Solution Explorer" item. 
    /// </summary>
    public static class PHPToolsMonikers
    {
        //============================================================
        // All icons in the IDE have their unique GUID. This ID indentifies the product
        // in this project, and has to be the same across all projects/icons
        //------------------------------------------------------------
        public static readonly System.Guid ManifestGuid = new System.Guid(ManifestGuidStr);
        /// <summary>
        /// ManifestGuid is parsed from this string when the class is first used, so it must stay a
        /// valid GUID text or the type initializer throws.
        /// </summary>
        public const string ManifestGuidStr = "89320D42-7831-4F47-839A-C227D3A60919";
        //============================================================

        //============================================================
        // unique, sequential Ids, assigned to each icon in the project
        //------------------------------------------------------------
        public const int ProjectIcon = 0;
        public const int FileIcon = 1;
        /// <summary>
        /// Dependency, DependencyNotListed, DependencyMissing and DependencyReplaced are four
        /// states of one node and each needs its own Id.
        /// </summary>
        public const int Dependency = 2;
        public const int DependencyNotListed = 3;
        public const int DependencyMissing = 4;
        public const int DependencyReplaced = 5;
        public const int SmartyTemplate = 6;
        public const int TwigTemplate = 7;
        /// <summary>
        /// WebProjectIcon takes the next free Id, 8, even though its property sits next to the
        /// project node; every Id must stay unique under ManifestGuid.
        /// </summary>
        public const int WebProjectIcon = 8;
        //============================================================

        //============================================================
        // Helper functions, used to obtain the "ImageMoniker" struct
        //------------------------------------------------------------

        public static ImageMoniker PhpProjectNode { get { return new ImageMoniker { Guid = ManifestGuid, Id = ProjectIcon }; } }

        /// <summary>
        /// Each getter builds a fresh ImageMoniker pairing ManifestGuid with one Id, so changing a
        /// constant above changes the icon shown here.
        /// </summary>
        public static ImageMoniker PhpWebProjectNode { get { return new ImageMoniker { Guid = ManifestGuid, Id = WebProjectIcon }; } }

        public static ImageMoniker PhpFileNode { get { return new ImageMoniker { Guid = ManifestGuid, Id = FileIcon }; } }
        /// <summary>
        /// An Id with no matching image under ManifestGuid gives a moniker that points at nothing.
        /// </summary>
        public static ImageMoniker DependencyNode { get { return new ImageMoniker { Guid = ManifestGuid, Id = Dependency}; } }
        public static ImageMoniker DependencyNotListedNode { get { return new ImageMoniker { Guid = ManifestGuid, Id = DependencyNotListed }; } }
        public static ImageMoniker DependencyMissingNode { get { return new ImageMoniker { Guid = ManifestGuid, Id = DependencyMissing }; } }
        public static ImageMoniker DependencyReplacedNode { get { return new ImageMoniker { Guid = ManifestGuid, Id = DependencyReplaced }; } }
        public static ImageMoniker SmartyNode { get { return new ImageMoniker { Guid = ManifestGuid , Id = SmartyTemplate }; } }
        public static ImageMoniker TwigNode { get { return new ImageMoniker { Guid = ManifestGuid, Id = TwigTemplate }; } }
        //============================================================
    }
    //End of class

}//End of namespace
