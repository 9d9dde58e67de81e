using System;

namespace PHP.VisualStudio.Debugger
{
    #region EventArgs classes

    /// <summary>
    /// Arguments for module load event.
    /// </summary>
    class ModuleLoadedEventArgs : EventArgs
    {
        /// <summary>
        /// The module is stored as given.
        /// </summary>
        private readonly PhpModule _module;

        /// <summary>
        /// Initialize arguments for module load event.
        /// </summary>
        public ModuleLoadedEventArgs(PhpModule module)
        {
            // No null check is made here.
            _module = module;
        }

        /// <summary>
        /// Gets an information about loaded module.
        /// </summary>
        public PhpModule Module { get { return _module; } }
    }

    #endregion
}
