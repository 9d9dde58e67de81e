namespace PHP.Project.Immutable
{
    /// <summary>
    /// Provides info about the well known environment.
    /// </summary>
    public interface IWellKnownPhpEnvironment
    {
        /// <remarks>
        /// Use <see cref="IPhpEnvironment.Directory"/> to obtain the installation directory.
        /// </remarks>
        bool IsWellKnown { get; }

        /// <summary>
        /// Indicates whether the php.exe in environment directory is 64-bit or 32-bit.
        /// </summary>
        bool? Is64Bit { get; }

        /// <summary>
        /// Indicates whether the php.exe in environment directory is a development build.
        /// </summary>
        bool? IsDevelopment { get; }
    }
}
