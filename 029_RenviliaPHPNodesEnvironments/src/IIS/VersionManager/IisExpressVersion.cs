/*
 * Extends IisVersion with IIS Express per-user data. The constructor reads two optional COM
 * interfaces, and later calls use them on the UI thread to set up or clear the user IIS directory
 * and a custom home path. Each method checks its interface first and does nothing when that
 * interface is missing, so callers need no feature checks.
 */
using System.Runtime.InteropServices;
using IIS.AdministrationSlim.Version;
using Renvilia.VisualStudio.Shell;

#nullable enable

namespace Renvilia.PHP.Nodes.Environments.IIS.VersionManager
{
#pragma warning disable IDE1006, IDE0044
    internal class IisExpressVersion : IisVersion
    {
        /// <summary>
        /// Used for IisDirectory and for directory setup and clearing; null when the property was
        /// missing or the cast failed.
        /// </summary>
        internal IIISUserData? _userData;
        /// <summary>
        /// Used only for the custom home path methods.
        /// </summary>
        internal IIISUserData2? _userData2;

        public string? IisDirectory
        {
            get { return _userData?.IISDirectory; }
            private set { }
        }

        internal IisExpressVersion(IIISVersion version)
            : base(version)
        {
            // Failures while reading or casting the property are ignored, so the field stays null
            // and the matching methods become no-ops.
            try
            {
                var userData = version.GetPropertyValue("userInstanceHelper");
                if (userData != null)
                {
                    _userData = (IIISUserData)userData;
                }
            }
            catch { }

            try
            {
                var userData2 = version.GetPropertyValue("userInstanceHelper2");
                if (userData2 != null)
                {
                    _userData2 = (IIISUserData2)userData2;
                }
            }
            catch { }
        }

        /// <summary>
        /// Releases both user-data interfaces first, then lets the base release _version and set
        /// _disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_userData != null)
                    {
                        // FinalReleaseComObject drops all runtime-callable wrapper references at
                        // once; nulling the field stops a second release.
                        Marshal.FinalReleaseComObject(_userData);
                        _userData = null;
                    }

                    if (_userData2 != null)
                    {
                        Marshal.FinalReleaseComObject(_userData2);
                        _userData2 = null;
                    }
                }
                base.Dispose(disposing);
            }
        }

        public void ClearIisDirectory()
        {
            if (_userData != null)
            {
                ShellUtils.GetUIThread().Invoke(() =>
                {
                    _userData!.ClearIISDirectory();
                });
            }
        }

        public void SetupIisDirectory(bool overrideExisting)
        {
            if (_userData != null)
            {
                ShellUtils.GetUIThread().Invoke(() =>
                {
                    // The COM method takes an integer flag: 1 overwrites an existing directory, 0
                    // keeps it.
                    _userData.SetupIISDirectory(overrideExisting ? 1 : 0);
                });
            }
        }

        public void SetIisCustomUserHome(string path)
        {
            if (_userData2 != null)
            {
                ShellUtils.GetUIThread().Invoke(() =>
                {
                    _userData2!.SetIISCustomHomePath(path);
                    IisDirectory = _userData2.IISDirectory;
                });
            }
        }

        public void ClearIisCustomUserHome()
        {
            if (_userData2 != null)
            {
                ShellUtils.GetUIThread().Invoke(() =>
                {
                    _userData2!.ClearIISCustomHomePath();
                    IisDirectory = _userData2.IISDirectory;
                });
            }
        }
    }
}
