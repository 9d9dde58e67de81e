/*
 * Exported through MEF as an Application Insights provider for one project type, this class adds
 * or updates the PHP Application Insights package through Composer. Each operation first resolves
 * the hierarchy to a Composer-enabled PHP project on the UI thread via GetComposerProject. Adding
 * installs the package and, if the file is absent, writes a PHP configuration class holding the
 * instrumentation key into the project home and adds it to the project. CanAddToProject and
 * CanUpdateProject split the same eligible projects by whether the package is already installed,
 * so at most one of them is true.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ApplicationInsights.Extensibility;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.Project;
using Renvilia.VisualStudio.Shell;
using PHP.Project.Immutable;
using PHP.Publish;

namespace Renvilia.VisualStudio.AppInsights
{
    [Export(typeof(IAddApplicationInsightsProvider))]
    [ExportMetadata("ProjectTypeGuids", "{A0786B88-2ADB-4C21-ABE8-AA2D79766269}")]
    internal class PhpAppInsightsProvider : IAddApplicationInsightsProvider
    {
        public const string AppInsightPackageName = "microsoft/application-insights";
        public const string AppInsightVersionRange = "*";
        /// <summary>
        /// Braces are doubled because the text is a string.Format template: {{ and }} emit literal
        /// braces while {0} receives the instrumentation key.
        /// </summary>
        private const string AppInsightConfigFile =
            "<?php \n" +
            "/**\n" +
            " * ApplicationInsights Configuration\n" +
            " *\n" +
            " * This is the configuration file for ApplicationInsights.\n" +
            " *\n" +
            " */\n" +
            "\n" +
            "class ApplicationInsightsConfiguration\n" +
            "{{\n" +
            "    const INSTRUMENTATION_KEY = '{0}';\n" +
            "}}\n";

        /// <summary>
        /// Treats a project as eligible unless it reports OutputType Console, and a console project
        /// still qualifies if its aggregate types include the PWA GUID. A hierarchy that is not a
        /// build property storage counts as non-console, so it qualifies.
        /// </summary>
        Func<IVsHierarchy, bool> IsPWA = (x) => !ProjectTypeUtils.IsPhpConsole(x as IVsBuildPropertyStorage) || ProjectTypeUtils.IsPWA(x);

        public ResourceType ResourceType => ResourceType.HostWebProject;

        public async Task AddToProject(IAddApplicationInsightsInfo info)
        {
            var project = this.GetComposerProject(info.Hierarchy);
            if (project != null)
            {
                await project.InstallModuleAsync(AppInsightPackageName, AppInsightVersionRange, false);
                var phpConfigPath = Path.Combine(((IPhpProject)project).ProjectHome, "applicationInsightsConfig.php");
                // An existing config file is left untouched, so running the add again keeps any
                // edited key.
                if (!File.Exists(phpConfigPath))
                {
                    using (StreamWriter outputFile = File.CreateText(phpConfigPath))
                    {
                        outputFile.Write(string.Format(AppInsightConfigFile, info.InstrumentationKey));
                    }
                    ShellUtils.GetProject(info.Hierarchy).ProjectItems.AddFromFile(phpConfigPath);
                }
            }
            else
            {
                throw new InvalidOperationException("Calling composer methods on project without composer support.");
            }
        }

        public bool CanAddToProject(IVsHierarchy vsHierarchy)
        {
            return this.IsPWA(vsHierarchy) && !this.IsApplicationInsightsForPhpInstalled(vsHierarchy);
        }

        public bool CanUpdateProject(IVsHierarchy vsHierarchy)
        {
            return this.IsPWA(vsHierarchy) && this.IsApplicationInsightsForPhpInstalled(vsHierarchy);
        }

        public async Task UpdateProject(IAddApplicationInsightsInfo info)
        {
            var project = this.GetComposerProject(info.Hierarchy);
            if (project != null)
            {
                await project.UpdateModuleAsync(AppInsightPackageName);
            }
            else
            {
                throw new InvalidOperationException("Calling composer methods on project without composer support.");
            }
        }

        bool IsApplicationInsightsForPhpInstalled(IVsHierarchy vsHierarchy)
        {
            var project = this.GetComposerProject(vsHierarchy);
            bool isInstalled = false;

            if (project != null)
            {
                isInstalled = project.IsModuleInstalled(AppInsightPackageName);
            }

            return isInstalled;
        }
        public IComposerEnabledProject GetComposerProject(IVsHierarchy vsHierarchy)
        {
            // Get reference to Composer enabled Project
            IPhpProject proj = ShellUtils.GetUIThread().Invoke<IPhpProject>(() => ShellUtils.GetPhpProject(vsHierarchy));
            // Returns null when the hierarchy has no PHP project or the project lacks Composer
            // support, and callers then either throw or treat the package as not installed.
            if (proj != null)
            {
                var composerProject = proj as IComposerEnabledProject;
                if (composerProject != null)
                {
                    return composerProject;
                }
            }

            return null;
        }
    }
}
