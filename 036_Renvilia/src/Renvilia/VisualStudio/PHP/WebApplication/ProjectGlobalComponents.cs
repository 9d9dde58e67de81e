/*
 * Shared enums and string constants for the web project: start-action, server and publish-event
 * choices, the tag names whose ToString() becomes the property key the start-options page writes,
 * build result values, and MSBuild target and generated item type names used by build code.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.VisualStudio.Configuration;
using System.ComponentModel.Design;
using Constants = Microsoft.VisualStudioTools.Project.Constants;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    /// <summary>
    /// Values are fixed explicitly, though Apply saves StartActionEnum by name rather than by
    /// number.
    /// </summary>
    public enum StartActionEnum
    {
        CurrentPage = 0,
        SpecificPage = 1,
        StartUrl = 2,
        DontOpenPage = 3,
    }

    /// <summary>
    /// PHPDev is 0, so an uninitialized ServerEnum means PHPDev.
    /// </summary>
    public enum ServerEnum
    {
        PHPDev = 0,
        IISExpress = 1,
        Custom = 2,
    }

    public enum PublishEventEnum
    {
        None = 0,
        BeforeRun = 1,
        AfterSave = 2,
    }


    /// <summary>
    /// Member names are the persisted keys: Apply writes PHPDevPort under "PHPDevPort", so renaming
    /// a member changes the stored property name.
    /// </summary>
    enum StartOptionsPropertyPageTag
    {
        StartAction,
        SpecificPageValue,
        StartUrlValue,
        SaveServerSettingsInUserFile,
        CustomServerUrl,
        PublishEvent,
        PublishBeforeDebugProfile,
        Server,
        PHPDevPort,
        PHPDevAutoPort,
        PHPDevRouting,
        PHPDevHostName,
        IISProjectUrl,
        PHPDebugging,
        JsDebugging,
        SilverlightDebugging
    }

    /// <summary>
    /// Result of a build/clean/deploy operation.
    /// </summary>
    public enum MSBuildResult
    {
        /// <summary>
        /// The build has been suspended.
        /// </summary>
        Suspended,

        /// <summary>
        /// The build has been resumed.
        /// </summary>
        Resumed,

        /// <summary>
        /// The build failed.
        /// </summary>
        Failed,

        /// <summary>
        /// The build was successful.
        /// </summary>
        Successful
    }

    public static class MsBuildTarget
    {
        public const string ResolveProjectReferences = "ResolveProjectReferences";
        public const string ResolveAssemblyReferences = "ResolveAssemblyReferences";
        public const string ResolveComReferences = "ResolveComReferences";

        public const string Build = "Build";
        /// <summary>
        /// The text is "ReBuild" with a capital B; NotifyBuildEnd compares against this constant
        /// with ordinary string equality.
        /// </summary>
        public const string Rebuild = "ReBuild";
        public const string Clean = "Clean";
    }

    public static class MsBuildGeneratedItemType
    {
        public const string ReferenceCopyLocalPaths = "ReferenceCopyLocalPaths";
        public const string ComReferenceWrappers = "ComReferenceWrappers";
    }
}
