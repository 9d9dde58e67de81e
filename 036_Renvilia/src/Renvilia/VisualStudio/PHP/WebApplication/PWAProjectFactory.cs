/*
 * A flavored project factory that creates a PWAProject, initialises it with the owning package and
 * this factory, and hands it to Visual Studio for aggregation.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Flavor;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    [Guid("73520F3B-57D4-4D7D-8280-D81F0A3C992B")]
    internal class PWAProjectFactory : FlavoredProjectFactoryBase
    {
        private PWAPackage _package;

        //Already upgraded WAPs for which the message must be shown only once
        private List<string> _wapsUpgraded = new List<string>();

        public PWAProjectFactory(PWAPackage package)
        {
            this._package = package;
        }

        /// <summary>
        /// Visual Studio calls this before creating the outer project; Init runs first, so the
        /// flavor it receives is already initialised.
        /// </summary>
        protected override object PreCreateForOuter(IntPtr outerProjectIUnknown)
        {
            PWAProject project = new PWAProject();
            project.Init(_package, this);

            return project;
        }
    }
}
