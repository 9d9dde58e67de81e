using System;
using System.Runtime.InteropServices;

namespace PHP.VisualStudio.Language.Immutable
{
    /// <summary>
    /// A library service acts as a host for information that is global to a particular
    /// language service.
    /// </summary>
    [Guid("8925166e-a743-a9e2-9224-dde206545104")]
    public class SLibraryService
    {
    }
}
