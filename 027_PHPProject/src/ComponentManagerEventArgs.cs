using System;
using Microsoft.VisualStudio.OLE.Interop;

namespace PHP.Project
{
    /// <summary>
    /// The arguments of <see cref="BasePackage.OnIdle"/>: the component manager that gave the idle time.
    /// </summary>
    internal class ComponentManagerEventArgs : EventArgs
    {
        public ComponentManagerEventArgs(IOleComponentManager componentManager)
        {
            ComponentManager = componentManager;
        }

        public IOleComponentManager ComponentManager { get; }
    }
}
