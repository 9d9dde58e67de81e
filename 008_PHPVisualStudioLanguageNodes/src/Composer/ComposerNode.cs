using System;
using System.Text.Json;
using PHP.VisualStudio.Language.Nodes.Composer.Model;

namespace PHP.VisualStudio.Language.Nodes.Composer
{
    /// <summary>
    /// Holds the information about the composer.json and installed.json file.
    /// </summary>
    public class ComposerNode : IDisposable
    {
        /// <summary>
        /// The path to the installed.json file.
        /// </summary>
        public string InstalledJsonPath
        {
            get;
        }

        /// <summary>
        /// Full path to the directory where composer will install all resources.
        /// File installed.json is located in this directory
        /// </summary>
        public string VendorPath
        {
            get;
        }

        /// <summary>
        /// Last write time of file installed.json (in UTC)
        /// </summary>
        public DateTime LastWriteTime
        {
            get;
        }

        /// <summary>
        /// Parsed model of <see cref="InstalledJsonPath"/>, or <c>null</c> if parsing wasn't successful.
        /// </summary>
        public ComposerJsonModel InstalledModel
        {
            get;
        }

        /// <summary>
        /// Built only from an installed.json that parsed successfully, so InstalledModel is never
        /// null here; a failed parse produces no node at all.
        /// </summary>
        internal
        ComposerNode(string installedJsonPath, string vendorpath,
            DateTime locktime, ComposerJsonModel installed)
        {
            this.InstalledJsonPath = installedJsonPath;
            this.VendorPath = vendorpath ?? throw new ArgumentNullException(nameof(vendorpath));
            this.LastWriteTime = locktime;
            // Throws rather than storing null, which keeps the documented "null if parsing wasn't
            // successful" case from ever reaching a constructed node.
            this.InstalledModel = installed ?? throw new ArgumentNullException(nameof(installed));
        }

        internal bool IsDisposed
        {
            get;
            private set;
        }
        
        /// <summary>
        /// Dispose all resources
        /// </summary>
        public void Dispose()
        {
            // Dispose only sets the flag, so calling it twice is harmless and nothing else is
            // released.
            if (!this.IsDisposed)
            {
                this.IsDisposed = true;
            }
        }
    }
}
