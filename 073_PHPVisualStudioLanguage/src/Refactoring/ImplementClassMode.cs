using System;

namespace PHP.VisualStudio.Language.Refactoring
{
    /// <summary>
    /// What <see cref="ImplementClassCommand"/> generates, and how.
    /// </summary>
    [Flags]
    public enum ImplementClassMode
    {
        /// <summary>The abstract methods of the base types.</summary>
        ImplementAbstractMembers = 1,
        /// <summary>All methods of the given interface.</summary>
        ImplementInterface = 2,
        /// <summary>Any overridable method of the base types; also the mask of the mode bits.</summary>
        OverrideMembers = ImplementAbstractMembers | ImplementInterface,
        /// <summary>Walks the base types of the base types too.</summary>
        Recursive = 4,
        /// <summary>Reformats the inserted code.</summary>
        DoReformat = 8,
    }
}
