/*
 * Creates project objects when PHP project files are opened, and upgrades old project files.
 * CreateProject checks the file first. SDK-style files are handed to the CPS project factory,
 * which is loaded lazily through reflection. Other files go through the base MPF path, which calls
 * ProjectTypeGuids and the parameterless CreateProject to choose PhalangerProject or
 * PHPProjectNode from the loaded MSBuild project. The upgrade methods ask PhpProjectUpgrader
 * whether a file needs rewriting. When it does, the file is backed up and rewritten from a
 * template, and referenced projects are upgraded recursively. A per-instance set of in-progress
 * files stops that recursion from looping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using EnvDTE;
using Microsoft;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudioTools.Project;
using VSConstants = Microsoft.VisualStudio.VSConstants;
using EnvDTE80;
using Renvilia.VisualStudio.Shell;
using PHP.Project.Phalanger;
using PHP.Project.ProjectHierarchy.ProjectUpgrade;
using System.Linq;

namespace PHP.Project
{
    /// <summary>
    /// This is the abstract factory class. It implements basic MPF functionality.
    /// For project type specific information, this class calls abstract methods
    /// which needs to be implemented by subclasses.
    /// </summary>

    [Guid("A0786B88-2ADB-4C21-ABE8-AA2D79766269")]
    public class PHPProjectFactory : ProjectFactory, IVsProjectUpgradeViaFactory
    {
        internal const string cpsProjectPackageGuid = "3347BEE8-D7A1-4082-95E4-38A439553CC2";
        internal const string cpsProjectFactoryGuid = "13b669be-bb05-4ddf-9536-439f39a36129";

        private const string phpProjectFactoryGuid = "A0786B88-2ADB-4C21-ABE8-AA2D79766269";
        private const string phalangerProjectFactoryGuid = "7FB7D0AD-ABC6-4BF8-BB4D-B2C68B00F984";
        private const string pwaWindowsConsoleGuid = "73520F3B-57D4-4D7D-8280-D81F0A3C992B";

        /// <summary>
        /// Returned when an upgrade is refused, either because it is already running for the same
        /// file or because the file could not be made editable.
        /// </summary>
        private const int UpgradeCancelledHResult = unchecked((int)0x80041FE5);

        /// <summary>
        /// Created on first upgrade. It holds the files currently being upgraded, compared
        /// case-insensitively, so a reference cycle between projects ends instead of recursing
        /// forever.
        /// </summary>
        private HashSet<string> upgradeInProgress;

        /// <summary>
        /// The CPS factory is resolved at most once per process. LazyThreadSafetyMode.None does no
        /// locking, and a factory that throws has its exception cached and rethrown on later reads
        /// of Value.
        /// </summary>
        private static readonly Lazy<IVsProjectFactory> s_cpsProjectFactory = new(() =>
        {
            Guid cpsPackageGuid = new(cpsProjectPackageGuid);
            // If the CPS package cannot be loaded, the lazy value is null. CreateProject turns
            // that into a NotSupportedException.
            if (ErrorHandler.Failed(Renvilia.VisualStudio.Shell.Services.IVsShell.LoadPackage(ref cpsPackageGuid, out var package)) || package is null)
            {
                return null!;
            }

            // ProjectFactories is a non-public instance property, so it is read by reflection. Its
            // dictionary is keyed by factory Guid.
            var prop = package.GetType().GetProperty("ProjectFactories", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (prop == null)
            {
                throw new InvalidOperationException("Microsoft.VisualStudio.ProjectSystem.VS.Implementation.Package.ProjectPackage is expected to have `ProjectFactories` property.");
            }

            // The as-cast yields null when the entry is absent or of another type. That also
            // reaches the NotSupportedException path in CreateProject.
            return ((System.Collections.IDictionary)prop.GetValue(package))[new Guid(cpsProjectFactoryGuid)] as IVsProjectFactory;
        }, LazyThreadSafetyMode.None);

        #region ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="PHPProjectFactory"/> class.
        /// </summary>
        /// <param name="package">The package.</param>
        public PHPProjectFactory(IServiceProvider package)
            : base(package)
        {
        }

        #endregion

        private static bool IsCpsProjectFile(string fileName)
        {
            // A file that does not exist yet is treated as a non-SDK project and so goes to the
            // base factory.
            if (!File.Exists(fileName)) return false; // creating new file?
            int lineCount = 64;
            // Blank lines are skipped and not counted. Each non-blank line is checked for the
            // markers before the counter, so 66 non-blank lines are examined at most before the
            // scan gives up.
            foreach (var line in File.ReadLines(fileName))
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    // <Project Sdk="Microsoft.NET.Sdk">
                    // <Import Sdk="Renvilia.Php.Sdk" ...
                    if (line.IndexOf("Sdk=\"", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        (line.IndexOf("<Project") >= 0 || line.IndexOf("<Import") >= 0))
                    {
                        return true;
                    }
                    // <PackageReference Include="Renvilia.Php.Sdk" ...
                    if (line.IndexOf("Renvilia.Php.Sdk", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                    // Post-decrement: values 64 down to 0 pass, and the first failing check sees
                    // -1 on the 66th non-blank line.
                    if (lineCount-- < 0)
                    {
                        break;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Called by the project manager to create the project object. The method creates
        /// a new instance of ProjectNode.
        /// </summary>
        /// <param name="fileName">Name of the project file</param>
        /// <param name="location">Location where the project is to be created</param>
        /// <param name="name">If projecty is not to be created in a strusture base directory then this represents the name of the project file else null</param>
        /// <param name="flags">Falgs</param>
        /// <param name="projectGuid">Guid of the project</param>
        /// <param name="project">Project that is created</param>
        /// <param name="canceled">Flag that specifies if user cancled creation of project</param>
        protected override void CreateProject(string fileName, string location, string name, uint flags, ref Guid projectGuid, out nint project, out int canceled)
        {
            try
            {
                // The file is read before either factory runs. This choice decides whether the
                // rest of this class is involved at all.
                if (IsCpsProjectFile(fileName))
                {
                    var cpsProjectFactory = s_cpsProjectFactory.Value;
                    if (cpsProjectFactory == null)
                    {
                        throw new NotSupportedException("CPS project type is not supported by your version of Visual Studio.");
                    }

                    cpsProjectFactory.CreateProject(fileName, location, name, flags, ref projectGuid, out project, out canceled);
                }
                else
                {
                    base.CreateProject(fileName, location, name, flags, ref projectGuid, out project, out canceled);
                }
            }
            catch (Exception ex)
            {
                // The exception is reported and then rethrown with its original stack.
                Renvilia.VisualStudio.Shell.TrackHelpers.TrackException(ex);
                throw;
            }
        }

        internal override ProjectNode CreateProject()
        {
            PHPProjectNode project;
            // BuildProject is the MSBuild project already loaded by the base factory for the file
            // being opened.
            if (IsPhalangerProject(this.BuildProject))
                project = new PhalangerProject(this.Site);
            else
                project = new PHPProjectNode(this.Site);

            // The new node is sited with the OLE service provider taken from this factory's site.
            project.SetSite((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)Site.GetService(typeof(Microsoft.VisualStudio.OLE.Interop.IServiceProvider)));

            return project;
        }

        /// <summary>
        /// Returns the project type guid from project file.
        /// Called from ProjectFactory.CreateProject().
        /// </summary>
        protected override string ProjectTypeGuids(string file)
        {
            // The base value is the project's type-Guid string, and it may list several Guids.
            string typeGuid = base.ProjectTypeGuids(file);

            if (this.BuildProject != null)
            {
                if (PHPProjectFactory.IsPhalangerProject(this.BuildProject))
                {
                    Renvilia.VisualStudio.Shell.ShellUtils.IsPackageInstalled("712C84E3-B447-4283-ABF3-D00B161E63FE");

                    // The Phalanger factory Guid is replaced in place, so its braces and any other
                    // Guids in the list stay as they were. If the Guid is not in the list, the
                    // whole value becomes just the PHP factory Guid in braces.
                    int pos = typeGuid.IndexOf(phalangerProjectFactoryGuid, StringComparison.OrdinalIgnoreCase);
                    if (pos >= 0)
                        typeGuid = typeGuid.Remove(pos) + phpProjectFactoryGuid + typeGuid.Substring(pos + phalangerProjectFactoryGuid.Length);
                    else
                        typeGuid = "{" + phpProjectFactoryGuid + "}";
                }
                else
                {
                    if (IsPWAProject(this.BuildProject))
                    {
                        // The console Guid is prepended only once. If it is already present
                        // anywhere in the list, the string is left unchanged.
                        if (typeGuid.IndexOf(pwaWindowsConsoleGuid, StringComparison.OrdinalIgnoreCase) == -1)
                            typeGuid = "{" + pwaWindowsConsoleGuid + "};" + typeGuid;
                    }
                }
            }

            return typeGuid;
        }
        #region IVsProjectUpgradeViaFactory methods

        public int GetSccInfo(string bstrProjectFileName, out string pbstrSccProjectName, out string pbstrSccAuxPath, out string pbstrSccLocalPath, out string pbstrProvider)
        {
            // No source-control information is provided: all outputs are null and the call reports
            // E_NOTIMPL.
            pbstrSccProjectName = pbstrSccAuxPath = pbstrSccLocalPath = pbstrProvider = null;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// A backup is made only when the shell asks for a side-by-side or copy backup.
        /// </summary>
        private static void BackupProjectFile(string bstrFileName, uint fUpgradeFlag)
        {
            if ((fUpgradeFlag & (uint)(__VSPPROJECTUPGRADEVIAFACTORYFLAGS.PUVFF_SXSBACKUP | __VSPPROJECTUPGRADEVIAFACTORYFLAGS.PUVFF_COPYBACKUP)) != 0)
            {
                string backupName = bstrFileName + ".old";
                string backupNameOld = backupName;
                // Example: for "a.phpproj", "a.phpproj.old" is tried first, then "a.phpproj.old1",
                // "a.phpproj.old2" and so on, until a free name is found. No existing backup is
                // overwritten.
                for (int i = 0; File.Exists(backupNameOld); i++)
                {
                    backupNameOld = backupName + (i + 1).ToString();
                }

                File.Copy(bstrFileName, backupNameOld);
            }
        }

        public int UpgradeProject(
            string bstrFileName,
            uint fUpgradeFlag,
            string? bstrCopyLocation,
            out string pbstrUpgradedFullyQualifiedFileName,
            IVsUpgradeLogger pLogger,
            out int pUpgradeRequired,
            out Guid pguidNewProjectFactory)
        {
            pbstrUpgradedFullyQualifiedFileName = null;
            pguidNewProjectFactory = Guid.Empty;
            pUpgradeRequired = 0;

            // TryUpgrade returns null when the file needs no upgrade. In that case the method
            // returns S_OK with pUpgradeRequired left at 0 and the file untouched.
            PhpProjectUpgrader projectUpgrader = PhpProjectUpgrader.TryUpgrade(bstrFileName: bstrFileName, upgradeLog: pLogger);
            if (projectUpgrader != null)
            {
                // We are going to upgrade the project. Indicate that to the shell.
                pUpgradeRequired = 1;

                if (upgradeInProgress == null)
                {
                    upgradeInProgress = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                }

                // A file that is already in the set is being upgraded further up the call stack,
                // reached again through a project reference, so this call gives up.
                if (!upgradeInProgress.Add(bstrFileName))
                {
                    return UpgradeCancelledHResult;
                }

                try
                {
                    // The file must be editable, for example checked out from source control,
                    // before it is backed up or rewritten.
                    if (!Utilities.QueryEditFile(this.Site, bstrFileName, true))
                    {
                        // The user cancelled upgrade by not letting us edit the project file
                        return UpgradeCancelledHResult;
                    }

                    BackupProjectFile(bstrFileName, fUpgradeFlag);

                    // The template is found relative to this assembly's folder. The new project is
                    // named after the original file name without its extension.
                    var projectFile = Path.Combine(Path.GetDirectoryName(typeof(PHPProjectFactory).Assembly.Location), "Templates\\PHP\\Projects\\ImportProject\\ImportPhpWeb.phpproj");
                    projectUpgrader
                        .CreateProjectDocument(projectFile, Path.GetFileNameWithoutExtension(bstrFileName), null, referencedProject =>
                        {
                            // Each referenced project path is resolved against this project's
                            // directory and upgraded with the same flags and logger. The callback
                            // reports whether that nested upgrade returned a success HRESULT.
                            return ErrorHandler.Succeeded(this.UpgradeProject(Path.Combine(Path.GetDirectoryName(bstrFileName), referencedProject), fUpgradeFlag, null, out var unused1, pLogger, out var unused2, out var unused3));
                        })
                        .Save(bstrFileName);
                }
                finally
                {
                    // The entry is removed even if the upgrade throws, so a later attempt on the
                    // same file is not refused.
                    upgradeInProgress.Remove(bstrFileName);
                }
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Determins whether the project file can be upraded. 
        /// </summary>
        /// <param name="bstrFileName"></param>
        /// <param name="pLogger"></param>
        /// <param name="pUpgradeRequired"></param>
        /// <param name="pguidNewProjectFactory"></param>
        /// <param name="pUpgradeProjectCapabilityFlags"></param>
        /// <returns></returns>
        public int UpgradeProject_CheckOnly(string bstrFileName, IVsUpgradeLogger pLogger, out int pUpgradeRequired, out Guid pguidNewProjectFactory, out uint pUpgradeProjectCapabilityFlags)
        {
            pguidNewProjectFactory = Guid.Empty;
            // The capability flags are set to the same fixed value whether or not an upgrade is
            // needed.
            pUpgradeProjectCapabilityFlags = 32u;

            PhpProjectUpgrader projectUpgrader = PhpProjectUpgrader.TryUpgrade(bstrFileName: bstrFileName, upgradeLog: pLogger);
            pUpgradeRequired = projectUpgrader != null ? 1 : 0;
            // S_FALSE means no upgrade is needed, and S_OK goes with pUpgradeRequired = 1.
            return projectUpgrader == null ? VSConstants.S_FALSE : VSConstants.S_OK;
        }


        #endregion

        /// <summary>
        /// Is the given project a Phalanger-compatible project?
        /// </summary>
        private static bool IsPhalangerProject(Microsoft.Build.Evaluation.Project project)
        {
            bool result = false;
            if (project != null)
            {
                string compileMode = project.GetPropertyValue(GeneralPropertyPageTag.CompilationMode.ToString());
                string capabilities = project.GetPropertyValue(ProjectFileConstants.ProjectTypeGuids);
                // Without type Guids, any non-empty CompilationMode property marks the project.
                // When type Guids exist, only the presence of the Phalanger factory Guid decides.
                if (string.IsNullOrEmpty(capabilities))
                    result = !string.IsNullOrEmpty(compileMode);
                else
                    result = capabilities.IndexOf(phalangerProjectFactoryGuid, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            return result;
        }

        /// <summary>
        /// Is the given project a console application project with Web capabilities enabled?
        /// Exceptionally case for PWA projects.
        /// </summary>
        internal static bool IsPWAProject(Microsoft.Build.Evaluation.Project project)
        {
            bool result = false;
            if (project != null)
            {
                string outputType = project.GetPropertyValue("OutputType");
                string capabilities = project.GetPropertyValue(ProjectFileConstants.ProjectTypeGuids);

                // Either test alone sets the result to true.
                if (!string.IsNullOrEmpty(capabilities) && capabilities.IndexOf(pwaWindowsConsoleGuid, StringComparison.OrdinalIgnoreCase) != -1)
                    result = true;
                // An OutputType other than Console or Exe, compared case-insensitively, also
                // yields true. That includes an empty OutputType.
                if (!("Console".Equals(outputType, StringComparison.OrdinalIgnoreCase) || "Exe".Equals(outputType, StringComparison.OrdinalIgnoreCase)))
                    result = true;
            }
            return result;
        }

    }
}
