/*
 * Wraps a COM IIISVersion object that describes one installed IIS product. Every property read and
 * action is marshaled to the UI thread through ShellUtils.GetUIThread().Invoke. Disposal follows
 * the standard pattern with a finalizer: only an explicit Dispose releases the COM object. After
 * disposal _version is null, so later member calls throw a NullReferenceException.
 */
using System;
using System.Runtime.InteropServices;
using IIS.AdministrationSlim.Version;
using Renvilia.VisualStudio.Shell;

#nullable enable

namespace Renvilia.PHP.Nodes.Environments.IIS.VersionManager
{
#pragma warning disable IDE1006, IDE0044
    internal class IisVersion : IDisposable
    {
        internal IIISVersion? _version;
        internal bool _disposed;

        public Version Version
        {
            get
            {
                // The COM string is parsed by System.Version, so "10.0" becomes major 10, minor 0;
                // a string it cannot parse throws.
                return new Version(ShellUtils.GetUIThread().Invoke(() => (string)_version!.GetPropertyValue("version")));
            }
        }

        public int ProductType
        {
            get
            {
                // The boxed value must hold an int for the unboxing cast to succeed.
                return ShellUtils.GetUIThread().Invoke(() => (int)_version!.GetPropertyValue("productType"));
            }
        }

        public string? InstallPath
        {
            get
            {
                return ShellUtils.GetUIThread().Invoke(() => (string)_version!.GetPropertyValue("installPath"));
            }
        }

        public string? DefaultConfigurationPath
        {
            get
            {
                return ShellUtils.GetUIThread().Invoke(() => (string)_version!.GetPropertyValue("defaultConfigurationPath"));
            }
        }

        public string? DefaultSchemaPath
        {
            get
            {
                return ShellUtils.GetUIThread().Invoke(() => (string)_version!.GetPropertyValue("defaultSchemaPath"));
            }
        }

        internal IisVersion(IIISVersion version)
        {
            _version = version;
        }

        /// <summary>
        /// Passes false so the finalizer thread never touches the COM object.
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

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Nulling after FinalReleaseComObject keeps a second Dispose(true) from
                    // releasing again.
                    if (_version != null)
                    {
                        Marshal.FinalReleaseComObject(_version);
                        _version = null;
                    }
                }
            }

            // Set on every path, including calls from the finalizer, so derived overrides that
            // check _disposed skip all later work.
            _disposed = true;
        }

        /// <summary>
        /// General accessor for properties without a typed wrapper, such as the user-data helpers
        /// read by IisExpressVersion.
        /// </summary>
        public object GetPropertyValue(string name)
        {
            return ShellUtils.GetUIThread().Invoke(() => _version!.GetPropertyValue(name));
        }

        /// <summary>
        /// Apply and Clear come in pairs for environment variables and for the manifest context;
        /// each call runs on the UI thread.
        /// </summary>
        public void ApplyEnvironmentVariables()
        {
            ShellUtils.GetUIThread().Invoke(delegate ()
            {
                _version!.ApplyIISEnvironmentVariables();
            });
        }

        public void ClearEnvironmentVariables()
        {
            ShellUtils.GetUIThread().Invoke(delegate ()
            {
                _version!.ClearIISEnvironmentVariables();
            });
        }

        public void ApplyManifestContext()
        {
            ShellUtils.GetUIThread().Invoke(delegate ()
            {
                _version!.ApplyManifestContext();
            });
        }

        public void ClearManifestContext()
        {
            ShellUtils.GetUIThread().Invoke(delegate ()
            {
                _version!.ClearManifestContext();
            });
        }
    }
}
