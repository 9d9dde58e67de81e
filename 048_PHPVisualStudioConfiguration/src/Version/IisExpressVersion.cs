/*
 * Adds IIS Express user-directory operations to IisVersion through two COM helper objects fetched
 * from the version's properties; disposal releases them before the base version object.
 */
using System;
using System.Runtime.InteropServices;
using IIS.AdministrationSlim.Version;

namespace PHP.VisualStudio.Configuration.Version
{
    public class IisExpressVersion
        : IisVersion
    {
        internal IIISUserData _userData;
        internal IIISUserData2 _userData2;

        /// <summary>
        /// The getter always reads through _userData; the private setter stores nothing.
        /// </summary>
        public string IisDirectory
        {
            get { return _userData.IISDirectory; }
            private set {}
        }

        /// <summary>
        /// Each helper is fetched in its own try block, so a failure or null value leaves only that
        /// field null, and the methods using that field then throw NullReferenceException when
        /// called.
        /// </summary>
        internal IisExpressVersion(IIISVersion version)
            : base(version)
        {
            try
            {
                object valData = version.GetPropertyValue("userInstanceHelper");
                if (valData != null)
                {
                    _userData = (IIISUserData)valData;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                object valData = version.GetPropertyValue("userInstanceHelper2");
                if (valData != null)
                {
                    _userData2 = (IIISUserData2)valData;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Releases each helper with FinalReleaseComObject and nulls it, then lets the base release
        /// the version object and set _disposed; the _disposed check makes repeated calls do
        /// nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if(_userData != null)
            {
                Marshal.FinalReleaseComObject(_userData);
            }
            _userData = null;

            if (_userData2 != null)
            {
                Marshal.FinalReleaseComObject(_userData2);
            }
            _userData2 = null;

            base.Dispose(disposing);
        }

        public void ClearIisDirectory()
        {
            _userData.ClearIISDirectory();
        }

        public void SetupIisDirectory(bool overrideExisting)
        {
            // The flag is passed to COM as 1 or 0.
            _userData.SetupIISDirectory(overrideExisting ? 1 : 0);
        }

        public void SetIisCustomUserHome(string path)
        {
            _userData2.SetIISCustomHomePath(path);
            IisDirectory = _userData2.IISDirectory;
        }
    
        public void ClearIisCustomUserHome()
        {
            _userData2.ClearIISCustomHomePath();
            IisDirectory =_userData2.IISDirectory;
        }
    }


}
