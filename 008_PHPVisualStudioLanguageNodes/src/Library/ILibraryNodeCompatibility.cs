/*
 * Gives a library node's availability as a version range and the version prefix from which it is
 * deprecated.
 */
using Renvilia.PHP.Nodes;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    internal interface ILibraryNodeCompatibility
    {
        LibraryNodeCompatibility.VersionRange Availability { get; }

        LibraryNodeCompatibility.VersionPrefix DeprecatedFrom { get; }
    }
}
