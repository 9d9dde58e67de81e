using Microsoft.VisualStudioTools.Project;
using PHP.VisualStudio.Configuration;
using System;
using System.Timers;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    /// <summary>
    /// IProjectServer interface exposes functions to plugins which wishes to inter-operate with the development fabric.
    /// </summary>
    /// <description>
    /// Close() would get called when the server should be closed.
    /// </description>
    internal interface IProjectServer
    {
        string RootUrl { get; }

        /// <summary>
        /// Flags value saying which processes are ended when the server stops.
        /// </summary>
        KillOnStop KillOnStop { get; }

        bool CanBeReused();

        void Close();

        int EnsureProcessID();

        DebuggerState EnsureDebug();
    }

    // Defines what processes should be killed by the ProjectServer automatically
    [Flags()]
    internal enum KillOnStop
    {
        None = 0x0,        // kill nothing
        Myself = 0x1,      // kill the server process
        MyChildren = 0x2,  // kill all the processes that server has created
        /// <summary>
        /// Combination of both flags: the server process and every process it started.
        /// </summary>
        MyselfAndMyChildren = Myself | MyChildren, // both
    }
}
