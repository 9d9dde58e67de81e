using System;

namespace Renvilia.PHP.Nodes.Project
{
    /// <summary>
    /// A Cache used for every Phar version for specific <see cref="Project"/>. 
    /// </summary>
    /// <remarks>A strong reference to Phar Is hold as long as somewher references this Cached Entry.</remarks>
    public sealed class CachedPharEntry
    {
        /// <summary>
        /// Time that was used to Cache this instance.
        /// </summary>
        /// <remarks>New data is loaded if the cached time is earlier then the phar file.</remarks>
        public DateTime LastWriteTime { get; set; }

        /// <summary>
        /// A flag used to specify if this entry should be used to check if Cache should be removed.
        /// <para>For example if the Info does not have any references it may check if any caches have references.</para>
        /// </summary>
        public bool KeepAlive { get; set; }

        /// <summary>
        /// A full path that should uniquely identify given Phar on system.
        /// </summary>
        public string FullPath { get; set; }
    }
}
