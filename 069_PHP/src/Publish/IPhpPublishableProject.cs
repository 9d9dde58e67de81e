using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;

namespace PHP.Publish
{
    /// <summary>
    /// The numeric values may be stored in project settings, so existing values must keep their
    /// numbers.
    /// </summary>
    public enum PublishEventEnum
    {
        /// <summary>
        /// Do not publish
        /// </summary>
        None = 0,

        /// <summary>
        /// Always publish before run.
        /// </summary>
        BeforeRun = 1,

        /// <summary>
        /// Always publish after save.
        /// </summary>
        AfterSave = 2,

        /// <summary>
        /// Always publish after change.
        /// </summary>
        AfterChange = 3,

        /// <summary>
        /// Only a staging copy is published to (a temporary project that downloads a remote folder).
        /// </summary>
        PublishToStaging = 4,
    }

    /// <summary>
    /// Interface for managed-COM communication related to the phalanger project.
    /// </summary>
    [ComVisible(true)]
    [Guid("D1BBFF4D-DACA-4957-98BA-4B8A350C3E79")]
    public interface IPhpPublishableProject
    {
        /// <summary>
        /// The project base folder (where all the folders and the csproj are).
        /// </summary>
        string ProjectFolder { get; }

        /// <summary>
        /// The project working directory.
        /// </summary>
        string ProjectHome { get; }

        /// <summary>
        /// The project hierarchy.
        /// </summary>
        IVsHierarchy VsHier { get; }

        /// <summary>
        /// The name of the last profile that was used.
        /// </summary>
        string LastUsedProfileName { get; set; }

        /// <summary>
        /// The profile the next build publishes with, once (the build clears it); null publishes
        /// with the project's publish-before-run profile.
        /// </summary>
        string ActiveProfileName { get; set; }

        /// <summary>
        /// One of the options in <see cref="PublishEventEnum"/> value.
        /// If the value is <see cref="PublishEventEnum.None"/> the code should NOT publish the project before run.
        /// If the value is <see cref="PublishEventEnum.AfterSave"/> and the file was just saved successfully automatic publishing should be made.
        /// If the value is <see cref="PublishEventEnum.AfterChange"/> and some file in the project was changed a message
        /// dialog should be shown asking whether the project should be automatically published.
        /// If the value is <see cref="PublishEventEnum.BeforeRun"/> the project should be automatically published before the run (no matter if there were changes
        /// or not).
        /// </summary>
        PublishEventEnum PublishEvent { get; }

        /// <summary>
        /// Is this project CPS project with possible publish-before launch
        /// </summary>
        string PublishBeforeDebug { get; }

        /// <summary>
        /// Display caption of the project.
        /// </summary>
        string Caption { get; }

        /// <summary>
        /// Gets enumeration of relative directory patterns (e.g. "/bin/Debug/") that are considered as non-publishable and shall not be downloaded.
        /// In correct <see cref="JsonPublishProfile.RemoteSubdirectory"/>, <see cref="JsonPublishProfile.LocalSubdirectory"/> are included in results.
        /// Excludes <see cref="Microsoft.CodeAnalysis.VisualStudio.Venus.IVsProjectBuildSystem.GetImplicitlyTouchedDirectories"/>.
        /// </summary>
        Task<string[]> GetExplicitDirectoriesAsync();
    }
}
