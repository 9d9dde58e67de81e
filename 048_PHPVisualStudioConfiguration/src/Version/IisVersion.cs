/*
 * Wraps a COM version object and reads each property from it on every access; the standard dispose
 * pattern, with a finalizer, releases it once.
 */
using System;
using System.Runtime.InteropServices;
using IIS.AdministrationSlim.Version;

namespace PHP.VisualStudio.Configuration.Version
{
    public class IisVersion: IDisposable
    {
        internal IIISVersion _version;
        internal bool _disposed;

        /// <summary>
        /// The version string is parsed by System.Version, which throws if it is not in dotted
        /// numeric form.
        /// </summary>
        public System.Version Version { get { return new System.Version((string)_version.GetPropertyValue("version")); } }

        public int ProductType { get { return (int)_version.GetPropertyValue("productType"); } }

        public string InstallPath { get { return (string)_version.GetPropertyValue("installPath"); } }

        public string DefaultConfigurationPath { get { return (string)_version.GetPropertyValue("defaultConfigurationPath"); } }

        public string DefaultSchemaPath { get { return (string)_version.GetPropertyValue("defaultSchemaPath"); } }

        internal IisVersion(IIISVersion version)
        {
            _version = version;
        }

        /// <summary>
        /// Runs only if Dispose was never called, and still releases the COM object.
        /// </summary>
        ~IisVersion()
        {
            Dispose(false);

        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Guarded by _disposed so the release happens once; afterwards _version is null, so the
        /// property getters and forwarding methods throw NullReferenceException.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            Marshal.FinalReleaseComObject(_version);

            _version = null;
            _disposed = true;
        }

        public object GetPropertyValue(string name)
        {
            return _version.GetPropertyValue(name);
        }

        public void ApplyEnvironmentVariables()
        {
            _version.ApplyIISEnvironmentVariables();
        }

        public void ClearEnvironmentVariables()
        {
            _version.ClearIISEnvironmentVariables();
        }

        public void ApplyManifestContext()
        {
            _version.ApplyManifestContext();
        }

        public void ClearManifestContext()
        {
            _version.ClearManifestContext();
        }
    }
}
