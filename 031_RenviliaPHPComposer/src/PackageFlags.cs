using System;

namespace Renvilia.PHP.Composer
{
    /// <summary>
    /// State of a package within a project.
    /// </summary>
    [Flags]
    public enum PackageFlags
    {
        None = 0,
    }
}
