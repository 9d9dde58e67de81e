using Renvilia.PHP.Nodes.Environments;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Runtime.InteropServices;

namespace PHP.Project
{
    /// <summary>
    /// Custom COM defined interface exposing PHP project specific properties.
    /// </summary>
    [Guid("12C2E8E2-0EBD-466D-B631-62B607FC1A3D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport]
    public interface IPhpProject
    {
        /// <summary>
        /// Returns the holder object rather than the project itself, because this is a COM
        /// interface.
        /// </summary>
        object GetPhpProjectHolder();

        /// <summary>
        /// Passing false for resetCache may return a cached value instead of a fresh read.
        /// </summary>
        string GetProjectProperty(string name, bool resetCache = true);

        string GetUserProjectProperty(string name);

        /// <summary>
        /// Project properties and user properties are separate stores with separate getters and
        /// setters.
        /// </summary>
        void SetProjectProperty(string name, string value);

        void SetUserProjectProperty(string name, string value);

        /// <summary>
        /// Receives both the current and the new environment id, so the switch can be shown and
        /// confirmed.
        /// </summary>
        void UpdateTargetRuntimeWithUI(PhpEnvironmentId currentId, PhpEnvironmentId newId);

        /// <summary>
        /// Returns the effective/working directory of the PHP project, if specified, otherwise the project's directory.
        /// </summary>
        string GetWorkingDirectory();

        /// <summary>
        /// ProjectHome can differ from ProjectFolder, which is the folder of the project file.
        /// </summary>
        string ProjectHome { get; }

        string GetUnevaluatedProperty(string name);

        // the folder of *.phpproj, husk (aka php project host)
        string ProjectFolder { get; }
    }
}
