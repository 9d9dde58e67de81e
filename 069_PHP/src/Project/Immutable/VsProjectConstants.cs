using System;

namespace PHP.Project.Immutable
{
    /// <summary>
    /// Project constants.
    /// </summary>
    public static class VsProjectConstants
    {
        /// <summary>
        /// Virtual document in project.
        /// </summary>
        public static readonly Guid VirtualScriptDocument_Guid = new Guid("ee771d92-d541-4447-a1a6-cbbb6151561a");
    }
}
