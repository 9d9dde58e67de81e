using System;

namespace Renvilia.VisualStudio.ProjectEvents.ProjectEvents
{
    /// <summary>
    /// Rebuild 0x410000 includes the Build bit 0x10000, so a test for Build also matches Rebuild.
    /// </summary>
    [Flags]
    public enum ProjectBuildActionEnum : uint
    {
        /// <summary>
        /// Solution/project was built.
        /// </summary>
        Operation_Build = 0x10000,

        /// <summary>
        /// Solution/project was cleaned up.
        /// </summary>
        Operation_Clean = 0x100000,

        /// <summary>
        /// Solution/project was rebuilt.
        /// </summary>
        Operation_Rebuild = 0x410000
    }
}
