/*
 * Declares a member-less class whose only content is a fixed GUID attribute for COM identity.
 */
using System;
using System.Runtime.InteropServices;

namespace PHP.VisualStudio.Language.Immutable
{
    [Guid("16692279-B695-45CA-B488-BB4AF6773BB1")]
    public class SDocDataProvider
    {
    }
}
