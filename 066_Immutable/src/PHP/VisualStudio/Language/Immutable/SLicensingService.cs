/*
 * Defines an empty public class whose only content is a fixed COM GUID.
 */
using System;
namespace PHP.VisualStudio.Language.Immutable
{
    [System.Runtime.InteropServices.Guid("50857D32-3CB2-47F9-B205-7BDCFFE46692")]
    public class SLicensingService
    {
        public SLicensingService() { }
    }
}
