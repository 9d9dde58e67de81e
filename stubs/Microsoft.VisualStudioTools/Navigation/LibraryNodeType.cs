// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools.Navigation), which no
// registry serves: the kinds of nodes of the object library, written from the PHP project package's declarations.
using System;

namespace Microsoft.VisualStudioTools.Navigation
{
    [Flags]
    public enum LibraryNodeType
    {
        None = 0,
        Hierarchy = 1,
        Namespaces = 2,
        Classes = 4,
        Members = 8,
        Package = 16,
    }
}
