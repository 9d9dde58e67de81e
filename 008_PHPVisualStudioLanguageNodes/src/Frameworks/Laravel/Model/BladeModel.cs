using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model
{
    /// <summary>
    /// Blade section of the IDE settings JSON. Any list here may be null when its key is absent.
    /// </summary>
    internal sealed class BladeModel
    {
        /// <summary>
        /// Directives inside blade of two arguments functions.
        /// </summary>
        public List<BladeDirectiveModel> directives { get; set; }
        /// <summary>
        /// Directives inside blade of one argument functions.
        /// </summary>
        public List<BladeDirectiveModel> ifDirectives { get; set; }
        /// <summary>
        /// Resolved component names with PSR classes.
        /// </summary>
        public BladeComponentsModel components { get; set; }
    }
}
