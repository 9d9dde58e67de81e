namespace Renvilia.PHP.Nodes
{
    /// <summary>
    /// Result of <see cref="INodePlatform.CheckTargetPlatform"/>: whether a declaration can be used
    /// with the current PHP environment, and if not, why.
    /// </summary>
    public enum TargetPlatformResult
    {
        /// <summary>
        /// Defined in every platform and version; nothing to report.
        /// </summary>
        DefinedInAnyPlatform = 0,

        /// <summary>
        /// Defined in the current platform from the reported version.
        /// </summary>
        DefinedInCurrentPlatform,

        /// <summary>
        /// Defined in the current platform, and in the others from the reported version.
        /// </summary>
        DefinedInCurrentPlatformOtherwiseDefinedInAnyPlatform,

        /// <summary>
        /// Not defined in the current platform; in others from the reported version.
        /// </summary>
        OtherwiseNotDefined,

        /// <summary>
        /// Defined in other platforms from the reported version.
        /// </summary>
        OtherwiseDefinedInAnyPlatform,

        /// <summary>
        /// Not defined in the current platform or version.
        /// </summary>
        NotDefined,

        /// <summary>
        /// The requirement of the declaration is not met by the current environment.
        /// </summary>
        NotSatisfied,

        /// <summary>
        /// The check could not be made.
        /// </summary>
        Failed,

        /// <summary>
        /// Needs a newer version than the current one.
        /// </summary>
        NotSupportedYet,

        /// <summary>
        /// The current version is above the highest version that has the declaration.
        /// </summary>
        VersionPlatformIsHigherThanMin,

        /// <summary>
        /// The current version is below the lowest version that has the declaration.
        /// </summary>
        VersionPlatformIsLowerThanMax,

        Deprecated,

        /// <summary>
        /// Deprecated from the reported version.
        /// </summary>
        DeprecatedInVersion,

        DeprecatedInPlatform,

        DeprecatedInPartner,

        DeprecatedInCustomLibrary,

        RemovedInPartner,

        RemovedInCustomLibrary,

        Ok = DefinedInAnyPlatform,
        OK = DefinedInAnyPlatform,
        NoProblem = DefinedInAnyPlatform,
        Supported = DefinedInAnyPlatform,
    }
}
